using AlnoTo.Barcode;

namespace AlnoTo.Layout.Barcode;

/// <summary>
///     LayoutObject für Barcodes. Frames nehmen einen <see cref="BarcodeSource" /> oder ein bereits codiertes
///     <see cref="BarcodeSymbol" /> sowie <see cref="BarcodeRenderOptions" /> auf und berechnen ihre Natural Size
///     über <see cref="BarcodeLayout" />.
/// </summary>
public sealed class BarcodeFrame : LayoutObject
{
    private readonly BarcodeRenderOptions _options;

    private readonly Size _size;

    private readonly BarcodeSymbol _symbol;

    private BarcodeSource? _source;

    /// <summary>Erzeugt einen Frame aus einem bereits codierten Symbol und den Render-Optionen.</summary>
    public BarcodeFrame(BarcodeSymbol symbol, BarcodeRenderOptions options)
    {
        ArgumentNullException.ThrowIfNull(symbol);
        ArgumentNullException.ThrowIfNull(options);

        _symbol = symbol;
        _options = options;

        // The size is computed once here, and NaturalSize stays fixed for the lifetime of this
        // frame.
        var layout = BarcodeLayout.Compute(symbol, options);

        _size = new Size(layout.TotalWidth, layout.TotalHeight);

        // This must follow the _size assignment, because NaturalSize reads _size.
        FrameSize = NaturalSize;
    }

    /// <summary>
    ///     Erzeugt einen Frame, der <paramref name="source" /> mit der angegebenen Balkenhöhe in Modulen codiert; die
    ///     Quelle wird in <see cref="Source" /> festgehalten, damit <see cref="Clone" /> sie übernimmt.
    /// </summary>
    public BarcodeFrame(BarcodeSource source, BarcodeRenderOptions options, int barHeightModules = 40)
#pragma warning disable CA1062
        : this(Encode(source, barHeightModules, options), options)
#pragma warning restore CA1062
    {
        // Encode runs before this body, so the null checks for source and options have to live in
        // Encode. Source can only be set after the chained constructor returns.
        Source = source;
    }

    /// <summary>Das codierte Barcode-Symbol.</summary>
    public BarcodeSymbol Symbol => _symbol;

    /// <summary>Barcode-Quelle aus <see cref="BarcodeFrame(BarcodeSource,BarcodeRenderOptions,int)" />; null bei einem bereits codierten Symbol.</summary>
    public BarcodeSource? Source
    {
        get => _source;
        private set => _source = value;
    }

    private static BarcodeSymbol Encode(BarcodeSource source, int barHeightModules, BarcodeRenderOptions options)
    {
        ArgumentNullException.ThrowIfNull(source);
        ArgumentNullException.ThrowIfNull(options);

        // GuardBars from the options are fed into encoding, so they also shape the symbol that
        // BarcodeLayout measures.
        return source.Encode(barHeightModules, options.GuardBars);
    }

    /// <summary>Render-Optionen des Frames.</summary>
    public BarcodeRenderOptions Options => _options;

    /// <summary>Natural Size des Barcodes aus <see cref="BarcodeLayout" />.</summary>
    public Size NaturalSize => _size;

    /// <summary>
    ///     Unabhängige Kopie mit demselben <see cref="Symbol" />, denselben <see cref="Options" />, derselben
    ///     <see cref="Source" /> und den gemeinsamen LayoutObject-Eigenschaften.
    /// </summary>
    public override LayoutObject Clone()
    {
        // The symbol constructor avoids encoding again. Source is restored through the private
        // setter.
        var copy = new BarcodeFrame(Symbol, Options)
        {
            Source = Source
        };

        CopyBaseTo(copy);

        return copy;
    }

    /// <summary>
    ///     Passt der Barcode in <paramref name="available" />, belegt er seine Natural Size; sonst belegt er nichts
    ///     und gibt einen neuen Frame mit Symbol und Optionen als Rest zurück.
    /// </summary>
    public override LayoutResult Layout(Size available)
    {
        // A tolerance of 0.001 absorbs floating-point rounding, so a barcode exactly as large as
        // the available space still fits.
        if (NaturalSize.Width <= available.Width + 0.001 &&
            NaturalSize.Height <= available.Height + 0.001)
        {
            return new LayoutResult(NaturalSize, NaturalSize, null);
        }

        // Nothing is placed here, and the whole barcode moves on as the remainder. The remainder
        // keeps the same NaturalSize, so it fits only in an area at least that large.
        return new LayoutResult(new Size(0, 0), NaturalSize,
            new BarcodeFrame(Symbol, Options)
        );
    }

    /// <summary>
    ///     Zeichnet den Barcode über <see cref="BarcodeZeichner" /> an der Objektposition; Rotation, Spiegelung,
    ///     Deckkraft und Mischmodus wirken um die Objektmitte.
    /// </summary>
    public override void Draw(IZeichenflaeche canvas, double originX, double originY)
    {
        ArgumentNullException.ThrowIfNull(canvas);

        var absoluteX = originX + X;
        var absoluteY = originY + Y;

        // A non-finite position draws nothing.
        if (!double.IsFinite(absoluteX) || !double.IsFinite(absoluteY))
        {
            return;
        }

        // A non-finite rotation counts as no rotation, and a non-finite opacity counts as opaque.
        var rotation = double.IsFinite(Rotation) ? Rotation : 0.0;
        var opacity = double.IsFinite(Opacity) ? Opacity : 1.0;
        var transformed = rotation != 0.0 || opacity != 1.0 || BlendMode is not null || FlipH || FlipV;

        if (transformed)
        {
            // Save and Restore are guarded by the same flag, so they pair up.
            canvas.Save();
            // The pivot is the centre of NaturalSize, not of FrameSize.
            ApplyObjectTransform(canvas, rotation, absoluteX + NaturalSize.Width / 2.0, absoluteY + NaturalSize.Height / 2.0);
            if (opacity != 1.0)
            {
                canvas.SetOpacity(opacity);
            }

            if (BlendMode is not null)
            {
                canvas.SetBlendMode(BlendMode);
            }
        }

        BarcodeZeichner.Zeichne(canvas, Symbol, Options, absoluteX, absoluteY);

        if (transformed)
        {
            canvas.Restore();
        }
    }
}
