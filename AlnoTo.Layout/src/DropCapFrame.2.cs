using AlnoTo.Fonts;
using AlnoTo.Grafik;

namespace AlnoTo.Layout;

/// <summary>Tropffläche eines Absatzes mit Initial-Zierbuchstaben.</summary>
/// <remarks>
/// Der Initial-Block liegt links in der Fläche, sein Fuß auf der Grundlinie der letzten
/// umflossenen Zeile. In diesen Zeilen steht der Satz rechts neben dem Initial-Rechteck,
/// darunter wieder in voller Breite. Die Höhe des Initials folgt dem Versalanteil der
/// Schrift, ersatzweise dem nominellen Anteil <c>0.7</c>. Unter einem <see cref="DropCap"/>
/// mit <c>LineCount</c> unter 2 verhält sich das Objekt wie ein gewöhnlicher Textrahmen.
/// </remarks>
public sealed class DropCapFrame : LayoutObject
{
    private const double NominalCapFraction = 0.7;
    private const double UnboundedHeight = 1e6;

    private double _lastWrapWidth;
    private double _lastDrawHeight;
    private bool _plain;
    private TextFrame? _plainInner;

    // Die im Layout bestimmte Initial-Geometrie, von Zeichnen und Kind-Rest geteilt.
    private string _initial = string.Empty;
    private string _bodyText = string.Empty;
    private double _dropCapSize;
    private double _dropCapWidth;
    private double _capBaselineFromTop;

    /// <summary>Erzeugt ein Objekt aus Text, Zierbuchstaben-Muster und Umfließungsstil.</summary>
    /// <exception cref="ArgumentNullException"><paramref name="text"/> ist <see langword="null" />.</exception>
    public DropCapFrame(string text, DropCap cap, TextStyle? style = null,
        IReadOnlyList<double>? initialColor = null)
    {
        ArgumentNullException.ThrowIfNull(text);
        Text = text;
        Cap = cap;
        Style = style ?? new TextStyle();
        InitialColor = initialColor;
    }

    /// <summary>Der umfließende Text (voller Absatz).</summary>
    public string Text { get; }

    /// <summary>Zierbuchstaben-Muster: Zeilenzahl und Zeichenzahl des Initials.</summary>
    public DropCap Cap { get; }

    /// <summary>Absatzstil der Umfließung: Schrift, Größe, Farbe, Zeilenhöhe, Ausrichtung.</summary>
    public TextStyle Style { get; }

    /// <summary>Farbe des Initial-Glyphs; <see langword="null" /> folgt <see cref="TextStyle.Color"/>.</summary>
    public IReadOnlyList<double>? InitialColor { get; }

    /// <summary>Schriftbibliothek zum Auflösen benannter Schriften; ohne Angabe wird eine neue verwendet.</summary>
    public FontLibrary? Fonts { get; set; }

    /// <summary>
    /// Without an explicit line height it is 1.2 em, e.g. 12 at FontSize 10.
    /// </summary>
    private double LineHeight => Style.LineHeight > 0 ? Style.LineHeight : Style.FontSize * 1.2;

    /// <inheritdoc />
    public override LayoutObject Clone()
    {
        // Only constructor data and Fonts are copied, not the layout state. The clone needs its
        // own Layout before Draw uses its geometry.
        var copy = new DropCapFrame(Text, Cap, Style, InitialColor) { Fonts = Fonts };
        CopyBaseTo(copy);
        return copy;
    }

    /// <inheritdoc />
    public override LayoutResult Layout(Size available)
    {
        FontLibrary library = Fonts ?? new FontLibrary();
        // CharacterCount is clamped into 1..Text.Length, so the initial takes at least one
        // character and at most the whole text.
        int cap = Math.Clamp(Cap.CharacterCount, 1, Math.Max(1, Text.Length));

        // Unter einer Zeilenzahl von 2 ist das Initial nur ein größerer erster Buchstabe —
        // das Objekt verhält sich dann wie ein gewöhnlicher Textrahmen.
        if (Cap.LineCount < 2 || Text.Length == 0)
        {
            _plain = true;
            // Position, size and sizing are handed over, so the inner frame lays out and draws
            // where this one would.
            _plainInner = new TextFrame(Text, Style)
            {
                Fonts = Fonts,
                X = X,
                Y = Y,
                FrameSize = FrameSize,
                Sizing = Sizing,
            };
            LayoutResult plainResult = _plainInner.Layout(available);
            _lastWrapWidth = FrameSize.Width > 0 ? Math.Min(available.Width, FrameSize.Width) : available.Width;
            _lastDrawHeight = plainResult.PlacedSize.Height;
            return plainResult;
        }

        _plain = false;
        _initial = Text[..cap];
        _bodyText = Text[cap..];

        // Die Umfließungsbreite ist die der Fläche.
        double width = FrameSize.Width > 0 ? Math.Min(available.Width, FrameSize.Width) : available.Width;

        // Geometrie des Initials. Seine Versalhöhe reicht von der Versalhöhe der ersten Zeile
        // bis zur Grundlinie der letzten umflossenen Zeile.
        double fontSize = Style.FontSize;
        double lineHeight = LineHeight;
        int lineCount = Cap.LineCount;
        double fraction = InitialCapFraction(library);
        // Cap height the initial must span: the first line's cap height plus one line height per
        // further line. With FontSize 10, LineHeight 12, LineCount 3 and fraction 0.7 this is 7 +
        // 24 = 31.
        double lineSum = fontSize * fraction + (lineCount - 1) * lineHeight;
        // Scales the em size so that its cap height equals lineSum: 31 / 0.7 ≈ 44.3.
        double dropCapSize = fraction > 0 ? lineSum / fraction : lineSum;
        // Distance from the block top to the last wrapped baseline: 10 + 2 * 12 = 34 in that
        // example.
        double baselineFromTop = fontSize + (lineCount - 1) * lineHeight;
        // The gap of a tenth of the font size goes into _dropCapWidth, so the text keeps that
        // space to the right of the glyph.
        double gap = fontSize * 0.1;
        _dropCapSize = dropCapSize;
        _capBaselineFromTop = baselineFromTop;
        _dropCapWidth = MeasureInitial(library, _initial, dropCapSize) + gap;

        // Fließtext: die volle Fläche minus Initial-Loch in den Zeilen, die es erreicht.
        Func<string, double> measure = StyleFontResolver.MeasureFor(Style, library);
        // If the block is no wider than the initial, no line has room beside it, and the whole
        // body stays unplaced.
        TextLayoutResult bodyLayout = width > _dropCapWidth
            ? TextLayout.Layout(_bodyText, 0, 0, width, UnboundedHeight, Style, measure,
                DropCapBands(UnboundedHeight, blockLeftX: 0, width))
            : new TextLayoutResult(Array.Empty<PositionedWord>(), _bodyText, 0, 0);

        double descentFraction = InitialDescentFraction(library);
        // The initial's descender can reach below the body text, so the block height covers
        // whichever ends lower.
        double initialBottom = baselineFromTop + dropCapSize * descentFraction;
        double totalHeight = Math.Max(bodyLayout.ConsumedHeight, initialBottom);

        var block = new Size(width, totalHeight);
        _lastWrapWidth = width;

        if (Sizing == SizingMode.AutoSize)
        {
            // In auto sizing the block takes its natural height and never returns a remainder.
            _lastDrawHeight = totalHeight;
            return new LayoutResult(block, block);
        }

        double height = FrameSize.Height > 0 ? Math.Min(available.Height, FrameSize.Height) : available.Height;
        TextLayoutResult fitted = width > _dropCapWidth && height > 0
            ? TextLayout.Layout(_bodyText, 0, 0, width, height, Style, measure,
                DropCapBands(height, blockLeftX: 0, width))
            : new TextLayoutResult(Array.Empty<PositionedWord>(), _bodyText, 0, 0);
        _lastDrawHeight = height;

        LayoutObject? remainder = null;
        // A remainder is only returned if the frame has height to place the initial. With no
        // height, the result has no follow-up object.
        if (fitted.RemainingText.Length > 0 && height > 0)
        {
            // The follow-up is a plain TextFrame because the initial stays in this frame. It takes
            // style, fonts and link but no position or size.
            remainder = new TextFrame(fitted.RemainingText, Style)
            {
                Fonts = Fonts,
                LinkUrl = LinkUrl,
                LinkTarget = LinkTarget,
            };
        }

        // The initial's extent is capped at the frame height.
        double used = Math.Min(initialBottom, height);
        return new LayoutResult(new Size(width, Math.Max(fitted.ConsumedHeight, used)), block, remainder);
    }

    /// <inheritdoc />
    public override void Draw(IZeichenflaeche canvas, double originX, double originY)
    {
        ArgumentNullException.ThrowIfNull(canvas);
        if (_plain)
        {
            _plainInner?.Draw(canvas, originX, originY);
            return;
        }

        double left = originX + X;
        double top = originY + Y;
        // Before any Layout these fall back to FrameSize. Non-finite or non-positive extents draw
        // nothing.
        double wrapWidth = _lastWrapWidth > 0 ? _lastWrapWidth : FrameSize.Width;
        double drawHeight = _lastDrawHeight > 0 ? _lastDrawHeight : FrameSize.Height;
        if (!double.IsFinite(left) || !double.IsFinite(top) || !double.IsFinite(wrapWidth)
            || !double.IsFinite(drawHeight) || wrapWidth <= 0 || drawHeight <= 0)
        {
            return;
        }

        // Drehung, Spiegelung, Deckkraft und Mischmodus um die Rahmenmitte.
        double rotation = double.IsFinite(Rotation) ? Rotation : 0;
        double opacity = double.IsFinite(Opacity) ? Opacity : 1;
        // Save and Restore are only issued when some effect applies. Both run under the same flag,
        // so they stay paired.
        bool transformed = rotation != 0 || opacity != 1 || BlendMode is not null || FlipH || FlipV;
        if (transformed)
        {
            canvas.Save();
            // Rotation and flips pivot on the frame centre.
            ApplyObjectTransform(canvas, rotation, left + wrapWidth / 2, top + drawHeight / 2);
            if (opacity != 1)
            {
                canvas.SetOpacity(opacity);
            }

            if (BlendMode is not null)
            {
                canvas.SetBlendMode(BlendMode);
            }
        }

        // The cap baseline is measured down from this edge, so y grows upward here. Layout passes
        // its own height to the bands for the same role.
        double blockBottom = top + drawHeight;

        // Zuerst der Fließtext mit den Umfließungsbändern ...
        canvas.DrawTextBlock(_bodyText, left, top, wrapWidth, drawHeight, Style,
            DropCapBands(blockBottom, left, wrapWidth));

        // ... dann das Initial im Loch, der Fuß auf der Grundlinie der letzten umflossenen Zeile.
        double initialBaseline = blockBottom - _capBaselineFromTop;
        // The initial is drawn after the body so that it lies on top. Its left edge is the block
        // edge, and the gap stays on its right.
        DrawInitial(canvas, _initial, left, initialBaseline, _dropCapSize,
            InitialColor ?? Style.Color);

        if (transformed)
        {
            canvas.Restore();
        }
    }

    /// <summary>Die Umfließungsbänder: rechts vom Initial verkürzte Breite in den Zeilen, die
    /// innerhalb der Initialhöhe enden, darunter die volle Absatzbreite.</summary>
    private TextLineBandProvider DropCapBands(double topValue, double blockLeftX, double blockWidth)
    {
        int lineCount = Cap.LineCount;
        double lineHeight = LineHeight;
        double capWidth = _dropCapWidth;
        return (lineTop, lineBottom) =>
        {
            // A line is narrowed only when its bottom lies more than 0.01 above the limit
            // lineCount * lineHeight below topValue.
            if (topValue - lineBottom < lineCount * lineHeight - 0.01)
            {
                return [new TextLineBand(blockLeftX + capWidth, blockWidth - capWidth, false)];
            }

            return [new TextLineBand(blockLeftX, blockWidth, false)];
        };
    }

    /// <summary>Verhältnis Versalhöhe zu Emhöhe der Initial-Schrift: bei TrueType-Schriften aus
    /// der Glyphbox des Initials, sonst aus der Oberkante der Schrift, ersatzweise <c>0.7</c>.</summary>
    private double InitialCapFraction(FontLibrary library)
    {
        PhysicalFont? font = StyleFontResolver.PrimaryFontFor(Style, library);
        if (font is null)
        {
            return NominalCapFraction;
        }

        if (font.Kind == PhysicalFontKind.Embedded && font.Program is { UnitsPerEm: > 0 } face)
        {
            // Only the first character of the initial sets the cap height. Glyph 0 means the face
            // has no glyph for it.
            int glyph = face.GidForCodepoint(_initial[0]);
            if (glyph != 0 && GlyphBoundsReader.Create(face).TryGetBounds(glyph, out GlyphBounds bounds)
                && bounds.YMax > 0)
            {
                // E.g. YMax 1434 at 2048 units per em gives 0.7.
                return bounds.YMax / (double)face.UnitsPerEm;
            }
        }

        return font.ExtentTopFraction > 0 ? font.ExtentTopFraction : NominalCapFraction;
    }

    /// <summary>Unterlänge der Initial-Schrift, Anteil an der Emhöhe; ohne Schrift <c>0.2</c>.</summary>
    private double InitialDescentFraction(FontLibrary library)
        => StyleFontResolver.PrimaryFontFor(Style, library) is PhysicalFont font
            ? Math.Abs(font.DescentFraction)
            : 0.2;

    /// <summary>Breite des Initials in der Schrift des Absatzstils.</summary>
    private double MeasureInitial(FontLibrary library, string initial, double size)
    {
        // The font order must match DrawInitial so that the measured width fits the drawn glyph.
        if (Style.FontName is { } name)
        {
            return library.Resolve(name).Measure(initial, size);
        }

        if (Style.EmbeddedFont is { } embedded)
        {
            return embedded.Measure(initial, size);
        }

        return Standard14Fonts.Measure(Style.Font, initial, size);
    }

    /// <summary>Zeichnet das Initial mit der Schrift des Absatzstils auf der Grundlinie.</summary>
    private void DrawInitial(IZeichenflaeche canvas, string initial, double x, double baseline,
        double size, IReadOnlyList<double>? color)
    {
        if (Style.FontName is { } name)
        {
            canvas.DrawText(initial, x, baseline, name, size, color);
        }
        else if (Style.EmbeddedFont is { } embedded)
        {
            canvas.DrawText(initial, x, baseline, embedded, size, color);
        }
        else
        {
            canvas.DrawText(initial, x, baseline, Style.Font, size, color);
        }
    }
}
