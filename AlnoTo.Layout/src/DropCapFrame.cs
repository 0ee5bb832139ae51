using AlnoTo.Fonts;
using AlnoTo.Text;

namespace AlnoTo.Layout;

/// <summary>
/// Ein Textrahmen mit Initialbuchstaben. Die ersten
/// <see cref="DropCap.CharacterCount"/> Zeichen werden groß über
/// <see cref="DropCap.LineCount"/> Zeilen gesetzt; der übrige Text läuft in
/// diesen Zeilen rechts daneben und darunter über die volle Breite.
///
/// Bei weniger als zwei Zeilen oder leerem Text fällt der Rahmen auf einen
/// gewöhnlichen, durch <see cref="Style"/> gesteuerten Textrahmen zurück.
/// </summary>
public sealed class DropCapFrame : LayoutObject
{
    /// <summary>
    /// Ersatzmaß, falls die Schriftprogramme die optische Obergrenze nicht
    /// hergeben.
    /// </summary>
    private const double FallbackCapTopFraction = 0.7;

    /// <summary>
    /// Serves as an effectively unbounded height, so measuring the natural height never stops for
    /// lack of room.
    /// </summary>
    private const double UnlimitedHeight = 0x000F4240;

    private double _contentWidth;

    private double _contentHeight;

    private bool _degradedToTextFrame;

    private TextFrame? _textFrame;

    private string _firstLines = string.Empty;

    private string _restText = string.Empty;

    private double _capFontSize;

    private double _initialWidth;

    private double _capBaseline;

    public DropCapFrame(
        string text,
        DropCap cap,
        TextStyle? style = null,
        System.Collections.Generic.IReadOnlyList<double>? initialColor = null)
    {
        Text = text ?? throw new System.ArgumentNullException(nameof(text));
        Cap = cap;
        Style = style ?? new TextStyle(StandardFont.Helvetica, 12.0);
        InitialColor = initialColor;
    }

    public string Text { get; }

    public DropCap Cap { get; }

    public TextStyle Style { get; }

    /// <summary>
    /// Farbe des Initialbuchstabens, <c>null</c> nimmt
    /// <see cref="TextStyle.Color"/>. Der Buchstabe kann so eine Zierfarbe
    /// bekommen, ohne den übrigen Absatz mitzunehmen.
    /// </summary>
    public System.Collections.Generic.IReadOnlyList<double>? InitialColor { get; }

    /// <summary>
    /// Schriftbibliothek für Arten und eingebettete Schriften; gesetzt vor
    /// dem Layout.
    /// </summary>
    public FontLibrary? Fonts { get; set; }

    /// <summary>
    /// A non-positive LineHeight falls back to 1.2 × font size, for example 14.4 at 12 pt.
    /// </summary>
    private double ContentLineHeight =>
        Style.LineHeight > 0
            ? Style.LineHeight
            : Style.FontSize * 1.2;

    public override LayoutObject Clone()
    {
        // Layout results are not copied. The clone needs its own Layout before Draw, or Draw uses
        // FrameSize.
        var clone = new DropCapFrame(this.Text, Cap, Style, InitialColor)
        { Fonts = this.Fonts };
        CopyBaseTo(clone);
        return clone;
    }

    public override LayoutResult Layout(Size available)
    {
        FontLibrary fonts = Fonts ?? new FontLibrary();

        // This also guarantees that Text is non-empty, which the later _firstLines[0] relies on.
        if (Cap.LineCount < 2 || Text.Length == 0)
        {
            // Ohne mehrzeilige Initiale ist es ein gewöhnlicher Textrahmen.
            _degradedToTextFrame = true;
            _textFrame = new TextFrame(Text, Style)
            {
                Fonts = Fonts,
                X = X,
                Y = Y,
                FrameSize = FrameSize,
                Sizing = Sizing,
            };
            LayoutResult degraded = _textFrame.Layout(available);
            _contentWidth = (FrameSize.Width > 0)
                ? System.Math.Min(available.Width, FrameSize.Width)
                : available.Width;
            _contentHeight = degraded.PlacedSize.Height;
            return degraded;
        }

        // A count below 1 becomes 1, and one past the text length takes the whole text, leaving
        // _restText empty. "Hello" with 3 gives "Hel" and "lo".
        int initialLength = System.Math.Clamp(Cap.CharacterCount, 1, Text.Length);
        _degradedToTextFrame = false;
        _firstLines = Text[..initialLength];
        _restText = Text[initialLength..];

        double width = (FrameSize.Width > 0)
            ? System.Math.Min(available.Width, FrameSize.Width)
            : available.Width;

        double restFont = Style.FontSize;
        double lineHeight = ContentLineHeight;
        int lines = Cap.LineCount;

        // Die Initiale reicht von der Versalhöhe der ersten Zeile bis zur
        // Grundlinie der letzten Zeile neben ihr.
        double capTopFraction = MeasureCapHeight(fonts);
        // With font size 12, line height 14.4, 3 lines and fraction 0.7: span = 8.4 + 28.8 = 37.2,
        // and cap font size = 37.2 / 0.7 ≈ 53.1. At that size the cap height is exactly the span.
        double capSpan = restFont * capTopFraction + (lines - 1) * lineHeight;
        _capFontSize = capTopFraction > 0 ? capSpan / capTopFraction : capSpan;
        // The baseline of the last line beside the initial, measured down from the top: 12 + 2 ×
        // 14.4 = 40.8.
        _capBaseline = restFont + (lines - 1) * lineHeight;
        // Space between the initial and the text, 10% of the body size (1.2 at 12 pt), added to
        // the indent.
        double gap = restFont * 0.1;
        _initialWidth = MeasureInitialWidth(fonts, _firstLines, _capFontSize) + gap;
        System.Func<string, double> measure = StyleFontResolver.MeasureFor(Style, fonts);

        // Ohne Höhenbegrenzung gemessen ergibt sich die natürliche Höhe.
        TextLayoutResult natural = width > _initialWidth
            ? TextLayout.Layout(_restText, 0, 0, width, UnlimitedHeight, Style, measure, CreateBandProvider(UnlimitedHeight, 0, width))
            : new TextLayoutResult(System.Array.Empty<PositionedWord>(), _restText, 0, 0);
        double capDescent = _capFontSize * ComputeDescentFraction(fonts);
        // Even a short paragraph reserves the initial's full extent, down to its descent below its
        // baseline.
        double naturalHeight = System.Math.Max(natural.ConsumedHeight, _capBaseline + capDescent);
        var naturalSize = new Size(width, naturalHeight);

        _contentWidth = width;

        // Auto sizing never splits the frame. _contentHeight is still set because Draw reads it.
        if (Sizing == FrameSizing.Auto)
        {
            _contentHeight = naturalHeight;
            return new LayoutResult(naturalSize, naturalSize, null);
        }

        double maxHeight = FrameSize.Height > 0
            ? System.Math.Min(available.Height, FrameSize.Height)
            : available.Height;
        // If the frame is no wider than the initial, no text fits beside it. All of the rest stays
        // unplaced with zero height.
        TextLayoutResult rest = (width > _initialWidth && maxHeight > 0)
            ? TextLayout.Layout(_restText, 0, 0, width, maxHeight, Style, measure, CreateBandProvider(maxHeight, 0, width))
            : new TextLayoutResult(System.Array.Empty<PositionedWord>(), _restText, 0, 0);
        // Draw uses this same box height, so the bands start at the same top as during layout.
        _contentHeight = maxHeight;

        LayoutObject? remainer = null;
        if (rest.RemainingText.Length > 0 && maxHeight > 0)
        {
            // Was nicht mehr passt, läuft als gewöhnlicher Textrahmen weiter.
            remainer = new TextFrame(rest.RemainingText, Style)
            {
                Fonts = Fonts,
                LinkUrl = LinkUrl,
                LinkTarget = LinkTarget,
            };
        }

        // The placed height covers the initial's extent unless the frame limit cuts it off.
        double placedHeight = System.Math.Max(
            rest.ConsumedHeight,
            System.Math.Min(_capBaseline + capDescent, maxHeight));

        return new LayoutResult(
            new Size(width, placedHeight),
            naturalSize,
            remainer);
    }

    public override void Draw(IZeichenflaeche canvas, double originX, double originY)
    {
        System.ArgumentNullException.ThrowIfNull(canvas);

        if (_degradedToTextFrame)
        {
            _textFrame?.Draw(canvas, originX, originY);
            return;
        }

        double left = originX + X;
        double bottom = originY + Y;
        // These fall back to FrameSize when Layout has not run. Non-finite or non-positive boxes
        // draw nothing.
        double width = _contentWidth > 0 ? _contentWidth : FrameSize.Width;
        double height = _contentHeight > 0 ? _contentHeight : FrameSize.Height;
        if (!double.IsFinite(left) || !double.IsFinite(bottom)
            || !double.IsFinite(width) || !double.IsFinite(height)
            || width <= 0 || height <= 0)
        {
            return;
        }

        double rotation = double.IsFinite(Rotation) ? Rotation : 0;
        double opacity = double.IsFinite(Opacity) ? Opacity : 1;
        // Save and Restore happen only when the state changes, and this pairs with the Restore
        // below.
        bool transformed = rotation != 0 || opacity != 1 || BlendMode != null || FlipH || FlipV;
        if (transformed)
        {
            canvas.Save();
            // Rotation and flips pivot on the centre of the box.
            ApplyObjectTransform(canvas, rotation, left + width / 2, bottom + height / 2);
            if (opacity != 1)
            {
                canvas.SetOpacity(opacity);
            }

            if (BlendMode != null)
            {
                canvas.SetBlendMode(BlendMode);
            }
        }

        double top = bottom + height;
        // The band provider gets the page-space top, so the indent covers the same first lines as
        // during Layout.
        canvas.DrawTextBlock(
            _restText,
            left,
            bottom,
            width,
            height,
            Style,
            CreateBandProvider(top, left, width));

        // Y grows upward, so the initial's baseline lies _capBaseline below the top edge.
        double capBaselineY = top - _capBaseline;
        DrawDropCapInitial(canvas, _firstLines, left, capBaselineY, _capFontSize, InitialColor ?? Style.Color);

        if (transformed)
        {
            canvas.Restore();
        }
    }

    /// <summary>
    /// Zeilenbänder für den Fließtext: in den Zeilen neben der Initiale
    /// rückt der Text um deren Breite ein, darunter läuft er über die volle
    /// Breite.
    /// </summary>
    private TextLineBandProvider CreateBandProvider(double top, double left, double width)
    {
        int lines = Cap.LineCount;
        double lineHeight = ContentLineHeight;
        // _initialWidth is captured when the provider is made, so it must already be measured at
        // that point.
        double indent = _initialWidth;
        return (_, lineY) =>
        {
            // Lines whose distance from the top is under lines × lineHeight are indented; with 3
            // lines of 14.4 that means less than 43.2. The 0.01 keeps rounding from indenting one
            // extra line.
            if (top - lineY < lines * lineHeight - 0.01)
            {
                return [new TextLineBand(left + indent, width - indent, false)];
            }

            return [new TextLineBand(left, width, false)];
        };
    }

    /// <summary>
    /// Glyph height above the baseline for the given cap text: what ink
    /// actually reaches its highest point, instead of a magic number that
    /// overshoots every font that does not happen to match it. Falls back
    /// to 0.7 (a typical cap height) when no physical font is available
    /// or the codepoint has no usable outline bounds.
    /// </summary>
    private double MeasureCapHeight(FontLibrary fonts)
    {
        PhysicalFont? physical = StyleFontResolver.PrimaryFontFor(Style, fonts);
        if (physical is null)
        {
            return FallbackCapTopFraction;
        }

        if (physical.Kind == PhysicalFontKind.TrueType && physical.Program is TrueTypeFont parsed && parsed.UnitsPerEm > 0)
        {
            // Only the first character of the initial sets the height fraction.
            int codepoint = _firstLines[0];
            int gid = parsed.GidForCodepoint(codepoint);
            // Glyph id 0 is the missing-glyph entry, so its bounds do not represent this
            // character.
            if (gid != 0)
            {
                var bounds = new GlyphBounds();
                GlyphBoundsReader reader = GlyphBoundsReader.Create(parsed);
                if (reader.TryGetBounds(gid, ref bounds) && bounds.YMax > 0)
                {
                    // For example, YMax 1456 with 2048 units per em gives about 0.711.
                    return bounds.YMax / (double)parsed.UnitsPerEm;
                }
            }
        }

        return physical.ExtentTopFraction > 0
            ? physical.ExtentTopFraction
            : FallbackCapTopFraction;
    }

    /// <summary>
    /// Unterlänge der Schrift als positiver Bruchteil der Schriftgröße;
    /// 0.2, wenn keine Schrift aufgelöst werden kann.
    /// </summary>
    private double ComputeDescentFraction(FontLibrary fonts)
    {
        PhysicalFont? physical = StyleFontResolver.PrimaryFontFor(Style, fonts);
        // Abs turns a descent stored as a negative value into a positive fraction.
        return physical is null ? 0.2 : System.Math.Abs(physical.DescentFraction);
    }

    private double MeasureInitialWidth(FontLibrary fonts, string text, double fontSize)
    {
        string? fontName = Style.FontName;
        if (fontName is not null)
        {
            return fonts.Resolve(fontName).Measure(text, fontSize);
        }

        PhysicalFont? embedded = Style.EmbeddedFont;
        return embedded is not null
            ? embedded.Measure(text, fontSize)
            : Standard14Fonts.Measure(Style.Font, text, fontSize);
    }

    private void DrawDropCapInitial(
        IZeichenflaeche canvas,
        string text,
        double x,
        double baselineY,
        double fontSize,
        System.Collections.Generic.IReadOnlyList<double>? color)
    {
        string? fontName = Style.FontName;
        if (fontName is not null)
        {
            canvas.DrawText(text, x, baselineY, fontName, fontSize, color);
            return;
        }

        PhysicalFont? embedded = Style.EmbeddedFont;
        if (embedded is not null)
        {
            canvas.DrawText(text, x, baselineY, embedded, fontSize, color);
            return;
        }

        canvas.DrawText(text, x, baselineY, Style.Font, fontSize, color);
    }
}
