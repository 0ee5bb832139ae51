using AlnoTo.Fonts;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml.Linq;

namespace AlnoTo.Layout.Office.DrawingMl;

/// <summary>
/// One drawing text body's runs plus the paragraph-level style, so a drawing element
/// (autoshape, chart title, axis label) renders its own <c>&lt;a:p&gt;</c> story.
/// </summary>
/// <param name="Runs">single-style runs; empty when the body has no readable text.</param>
/// <param name="ParagraphStyle">the paragraph style carrying the first paragraph's
/// <c>&lt;a:pPr algn&gt;</c> justification (left when missing).</param>
public sealed record DrawingMlText(IReadOnlyList<StyledRun> Runs, TextStyle ParagraphStyle);

/// <summary>
/// Reads a drawing object's own DrawingML <c>&lt;a:p&gt;</c>/<c>&lt;a:r&gt;</c>/<c>&lt;a:rPr&gt;</c>
/// runs into <see cref="StyledRun"/>/<see cref="TextStyle"/>. Line breaks become <c>'\n'</c>
/// runs, a new paragraph starts with a <c>'\n'</c> run, and a paragraph's bullet character is
/// emitted before its runs. The optional <c>sanitize</c> function is applied to every run text
/// and bullet (line breaks excepted).
/// </summary>
/// <remarks>
/// Font size (<c>sz</c>, hundredths of a point), bold and italic are read from the run, then
/// the paragraph's <c>&lt;a:defRPr&gt;</c>, then the list style's level default; the text colour
/// from the same chain and finally the shape's <c>&lt;a:fontRef&gt;</c>.
/// </remarks>
public static class DrawingMlTextReader {
    /// <summary>the font size when a run carries no usable <c>sz</c>.</summary>
    public const double DefaultFontSize = 18d;

    // a pathological block would otherwise balloon the content forest.
    private const int MaxRuns = 10000;

    /// <summary>
    /// Reads an <c>&lt;a:txBody&gt;</c> together with the host shape's own <c>&lt;p:style&gt;</c>.
    /// </summary>
    public static DrawingMlText ReadTextBody(
        XElement? txBody,
        XElement? style,
        DrawingMlTheme? theme,
        Func<string, string>? sanitize = null
    ) {
        // Without a theme, scheme colours resolve against a null scheme.
        var colors = theme?.Colors;
        // shape-level `<p:style><a:fontRef>` default text colour: the root of the colour
        // inheritance, reached when neither the run nor its defaults carry a solidFill
        var defaultHex = DrawingMlColors.ReadColor(Child(style, "fontRef"), colors);
        var runs = new List<StyledRun>();
        var paragraphAlignment = TextAlignment.Left;
        var isFirstParagraph = true;
        // Only direct a:p children are read, and they are matched by local name in any namespace.
        foreach (var paragraph in (txBody?.Elements() ?? []).Where(c => c.Name.LocalName == "p")) {
            // The cap is checked before each paragraph, so the last paragraph read may still add
            // runs past it.
            if (runs.Count >= MaxRuns) {
                break;
            }
            var paragraphProperties = Child(paragraph, "pPr");
            // A missing, unparsable or out-of-range lvl counts as level 0.
            var paragraphLevel = ParseInt(AttributeValue(paragraphProperties, "lvl")) is { } level
                && level is >= 0 and <= 8
                ? level
                : 0; // max OOXML paragraph-level is 8
            // For example, lvl="2" selects lvl3pPr.
            var lvlP = $"lvl{paragraphLevel + 1}pPr"; // 0..8 → lvl1pPr..lvl9pPr
            var listStyle = Child(Child(Child(txBody, "lstStyle"), lvlP), "defRPr");
            var paragraphDefRPr = Child(paragraphProperties, "defRPr");
            var paragraphDefault = Child(paragraph, "endParaRPr");
            var members = new List<(string RunText, XElement? Style)>();
            foreach (var element in paragraph.Elements()) {
                switch (element.Name.LocalName) {
                case "r":
                case "fld":
                    // a field's own `a:t` is the cached field result text
                    var text = Child(element, "t")?.Value;
                    if (text != null) {
                        members.Add((text, Child(element, "rPr")));
                    }
                    break;
                case "br":
                    members.Add(("\n", Child(element, "rPr")));
                    break;
                }
            }
            TextStyle StyledFrom(XElement? rPr) => RunStyle(rPr, paragraphDefRPr, listStyle,
                defaultHex, colors);
            // An empty paragraph yields a default tuple whose Style is null, so the a:p's own
            // endParaRPr is used.
            var defaultStyle = members.FirstOrDefault().Style ?? paragraphDefault;
            var defaultRunStyle = StyledFrom(defaultStyle);
            // Only the first paragraph's algn is read; later paragraphs cannot change the
            // alignment.
            if (isFirstParagraph) {
                var alignment = AttributeValue(paragraphProperties, "algn");
                paragraphAlignment =
                    alignment == "ctr"
                        ? TextAlignment.Center
                    : alignment == "r"
                    ? TextAlignment.Right
                : alignment is "just" or "justLow" or "dist" or "thaiDist"
                    ? TextAlignment.Justify : TextAlignment.Left;
            }
            else {
                // The paragraph-break run is styled like the incoming paragraph's first run.
                runs.Add(new StyledRun("\n", defaultRunStyle)); // a new paragraph starts
            }
            isFirstParagraph = false;
            // An empty paragraph still contributes its '\n' but gets no bullet.
            if (members.Count == 0) {
                continue;
            }
            var bullet = Bullet(paragraphProperties);
            if (bullet != null) {
                runs.Add(new StyledRun((sanitize is null ? bullet : sanitize(bullet)) + " ",
                    defaultRunStyle));
            }
            foreach (var (memberText, memberStyle) in members) {
                // Break runs bypass sanitize. Any text that sanitizes to empty is dropped.
                var cleansed = sanitize is null || memberText == "\n" ? memberText : sanitize(memberText);
                if (cleansed.Length > 0) {
                    runs.Add(new StyledRun(cleansed, StyledFrom(memberStyle)));
                }
            }
        }

        // a body holding nothing but whitespace yields no runs at all
        if (runs.All(r => string.IsNullOrWhiteSpace(r.Text))) {
            runs.Clear();
        }

        // The paragraph style is always Times Roman at 18 pt; only the alignment varies.
        return new DrawingMlText(runs, new TextStyle(StandardFont.TimesRoman, DefaultFontSize, null,
            paragraphAlignment));
    }

    private static TextStyle RunStyle(XElement? rPr, XElement? paragraphDefRPr, XElement? listStyle,
        string? defaultHex, DrawingMlColorScheme? colors) {
        // sz is in hundredths of a point, and only 1..4000 pt is accepted. For example, 2400 gives
        // 24 pt; anything else gives 18.
        var fontSize = ParseDouble(CascadedAttribute(rPr, paragraphDefRPr, listStyle, "sz"))
            is { } reportedSize and >= 100d and <= 400000d
            ? reportedSize / 100d
            : DefaultFontSize;
        // Each attribute cascades on its own, and the first level that carries it wins. A run's
        // b="0" therefore overrides b="1" further down the chain.
        var fontBold = CascadedAttribute(rPr, paragraphDefRPr, listStyle, "b") is "1" or "true";
        var fontItalic = CascadedAttribute(rPr, paragraphDefRPr, listStyle, "i") is "1" or "true";
        // Only the Times family is used; no typeface attribute is consulted.
        var font = (fontBold, fontItalic) switch {
            (true, true) => StandardFont.TimesBoldItalic,
            (true, false) => StandardFont.TimesBold,
            (false, true) => StandardFont.TimesItalic,
            _ => StandardFont.TimesRoman,
        };
        // A later solidFill is consulted only when every earlier one yields no colour.
        var hex = DrawingMlColors.ReadColor(Child(rPr, "solidFill"), colors)
            ?? DrawingMlColors.ReadColor(Child(paragraphDefRPr, "solidFill"), colors)
            ?? DrawingMlColors.ReadColor(Child(listStyle, "solidFill"), colors)
            ?? defaultHex;
        // A colour that cannot be converted falls back to black.
        return new TextStyle(font, fontSize, DrawingMlColors.ToRgb(hex) ?? [0d, 0d, 0d]);
    }

    private static string? Bullet(XElement? paragraphProperties) {
        var buChar = Child(paragraphProperties, "buChar");
        if (buChar == null) {
            return null;
        }
        // a symbol-font bullet character is replaced by a plain bullet
        var typeface = AttributeValue(Child(paragraphProperties, "buFont"), "typeface");
        var symbolFont = typeface != null
            && (typeface.Contains("Wingdings", StringComparison.OrdinalIgnoreCase)
                || typeface.Contains("Symbol", StringComparison.OrdinalIgnoreCase)
                || typeface.Contains("Webdings", StringComparison.OrdinalIgnoreCase));
        var character = AttributeValue(buChar, "char");
        // A symbol-font bullet, or a missing char, becomes U+2022.
        if (symbolFont || string.IsNullOrEmpty(character)) {
            return "\u2022";
        }
        // Only the first rune is kept, so a surrogate pair survives whole. For example, "»x" gives
        // "»".
        foreach (var rune in character.EnumerateRunes()) {
            return rune.ToString();
        }
        return string.Empty;
    }

    private static int? ParseInt(string? text) =>
        int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out var value)
            ? value
            : null;

    /// <summary>
    /// Non-finite parses such as "NaN" or "Infinity" are rejected as well as unparsable text.
    /// </summary>
    private static double? ParseDouble(string? text) =>
        double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var value)
            && double.IsFinite(value)
            ? value
            : null;

    /// <summary>
    /// The first child with a matching local name wins, whatever its namespace. A null parent
    /// yields null.
    /// </summary>
    private static XElement? Child(XElement? parent, string localName) =>
        parent?.Elements().FirstOrDefault(c => c.Name.LocalName == localName);

    private static string? AttributeValue(XElement? element, string localName) =>
        element?.Attributes().FirstOrDefault(a => a.Name.LocalName == localName)?.Value;

    private static string? CascadedAttribute(XElement? rPr, XElement? paragraphDefRPr, XElement? listStyle,
        string localName) =>
        AttributeValue(rPr, localName) ?? AttributeValue(paragraphDefRPr, localName)
            ?? AttributeValue(listStyle, localName);
}
