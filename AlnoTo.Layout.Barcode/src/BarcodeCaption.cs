using AlnoTo.Barcode;
using AlnoTo.Fonts;

namespace AlnoTo.Layout.Barcode;

/// <summary>
///     Beschriftung eines Barcode-Frames: Klartext plus Platzierungs-, Schrift- und Farbsteuerung sowie optionale
///     <see cref="Segments">Caption-Segmente</see> für einzelne Ziffernblöcke.
/// </summary>
public sealed class BarcodeCaption
{
    private readonly string _text;

    private BarcodeCaptionPlacement _placement;

    private IReadOnlyList<AlnoTo.Barcode.BarcodeTextSegment>? _segments;

    private StandardFont? _font;

    /// <summary>
    /// Defaults match the constructor summary: 8 pt font size and 2 pt gap. The setters below store
    /// any value without range checks.
    /// </summary>
    private double _fontSize = 8.0;

    private double _gap = 2.0;

    private BarcodeColor? _color;

    /// <summary>Erzeugt eine Auflage mit dem Klartext; Schriftgröße 8 pt, Abstand 2 pt.</summary>
    public BarcodeCaption(string text)
    {
        // Null text throws. An empty string is accepted unchanged.
        ArgumentNullException.ThrowIfNull(text);

        _text = text;
    }

    /// <summary>Erkennbarer Text der Auflage.</summary>
    public string Text => _text;

    /// <summary>Schrift der Auflage.</summary>
    public StandardFont? Font
    {
        get => _font;
        set => _font = value;
    }

    /// <summary>Schriftgröße der Auflage in Punkt.</summary>
    public double FontSize
    {
        get => _fontSize;
        set => _fontSize = value;
    }

    /// <summary>Textfarbe der Auflage.</summary>
    public BarcodeColor? Color
    {
        get => _color;
        set => _color = value;
    }

    /// <summary>Platzierung der Auflage am Barcode-Körper.</summary>
    public BarcodeCaptionPlacement Placement
    {
        get => _placement;
        set => _placement = value;
    }

    /// <summary>Abstand zwischen Barcode-Körper und Auflage in Punkt.</summary>
    public double Gap
    {
        get => _gap;
        set => _gap = value;
    }

    /// <summary>Segmentierung des Textes in einzelne Blöcke; null zeichnet den Text als Ganzes.</summary>
    public IReadOnlyList<AlnoTo.Barcode.BarcodeTextSegment>? Segments
    {
        get => _segments;
        set => _segments = value;
    }

    /// <summary>
    ///     Erzeugt die Auflage eines <see cref="LinearBarcodeSymbol" />: Klartext und Segmente aus
    ///     <see cref="LinearBarcodeSymbol.Caption" />; meldet das Symbol Extended Bars, wird die Auflage entsprechend
    ///     platziert, sonst unter dem Körper.
    /// </summary>
    /// <param name="symbol">Linearsymbol mit Caption-Segmenten.</param>
    public static BarcodeCaption ForLinear(LinearBarcodeSymbol symbol)
    {
        // A null symbol throws before any of its members is read.
        ArgumentNullException.ThrowIfNull(symbol);

        // One extended bar is enough to set the caption into the strip beside the guard bars. An
        // empty ExtendedBars sequence yields false and keeps it at the bottom.
        var overlap = symbol.ExtendedBars.Any(extended => extended);

        return new BarcodeCaption(symbol.Text)
        {
            Segments = symbol.Caption, Placement = overlap ? BarcodeCaptionPlacement.InGuardBarStrip : BarcodeCaptionPlacement.Below
        };
    }
}
