/*
 * Builds shape text from a DrawingML text body. Each p element becomes styled runs from its r, fld
 * and br children, with a newline run between paragraphs and an optional bullet prefix. Run
 * formatting falls back from the run's rPr to the paragraph's defRPr, then the list-level defaults
 * in lstStyle, and for colour finally the style's fontRef. The first paragraph's alignment becomes
 * that of the whole text.
 */
using AlnoTo.Fonts;

namespace AlnoTo.Layout.Office.DrawingMl;

/// <summary>Fließtext einer Form als gestaltete Läufe mit Absatzstil.</summary>
public sealed record class DrawingMlText(IReadOnlyList<StyledRun> Runs, TextStyle ParagraphStyle);

public static class DrawingMlTextReader
{
    public const double DefaultFontSize = 18;
    /// <summary>
    /// Checked only before each paragraph, so the last paragraph read can push the count past this
    /// limit.
    /// </summary>
    const int MaxRuns = 10_000;

    public static DrawingMlText ReadTextBody(System.Xml.Linq.XElement txBody, System.Xml.Linq.XElement style,
        DrawingMlTheme? theme, Func<string, string>? sanitize = null)
    {
        DrawingMlColorScheme? scheme = theme?.Colors;
        string? styleColor = DrawingMlColors.ReadColor(Child(style, "fontRef"), scheme);
        List<StyledRun> runs = [];
        TextAlignment alignment = TextAlignment.Left;
        bool firstParagraph = true;
        // A null body yields no runs; only direct p children are read, matched by local name.
        foreach (var paragraph in (txBody?.Elements() ?? Array.Empty<System.Xml.Linq.XElement>()).Where(e => e.Name.LocalName == "p"))
        {
            if (runs.Count >= MaxRuns) break;
            var paragraphProperties = Child(paragraph, "pPr");
            // A missing or out-of-range lvl falls back to 0; level 2 reads lvl3pPr.
            int level = ParseInt(Attr(paragraphProperties, "lvl")) is >= 0 and <= 8 ? ParseInt(Attr(paragraphProperties, "lvl"))!.Value : 0;
            var levelDefaults = Child(Child(Child(txBody, "lstStyle"), $"lvl{level + 1}pPr"), "defRPr");
            var paragraphDefaults = Child(paragraphProperties, "defRPr");
            var endProperties = Child(paragraph, "endParaRPr");
            List<(string Text, System.Xml.Linq.XElement? Rpr)> paragraphRuns = [];
            foreach (var child in paragraph.Elements())
            {
                switch (child.Name.LocalName)
                {
                    case "r" or "fld":
                        var textElement = Child(child, "t");
                        // A run or field without a t element is skipped.
                        if (textElement is not null) paragraphRuns.Add((textElement.Value, Child(child, "rPr")));
                        break;
                    case "br":
                        paragraphRuns.Add(("\n", Child(child, "rPr")));
                        break;
                }
            }
            Func<System.Xml.Linq.XElement?, TextStyle> styleOf = rPr => StyleOf(rPr, paragraphDefaults, levelDefaults, styleColor, scheme);
            // The style of the first run, or of endParaRPr for an empty paragraph, is used for the
            // paragraph separator and the bullet.
            var runStyle = styleOf(paragraphRuns.FirstOrDefault().Rpr ?? endProperties);
            if (firstParagraph) alignment = Attr(paragraphProperties, "algn") switch { "ctr" => TextAlignment.Center, "r" => TextAlignment.Right, "just" or "dist" or "thaiDist" or "justLow" => TextAlignment.Justify, _ => TextAlignment.Left };
            else runs.Add(new StyledRun("\n", runStyle));
            firstParagraph = false;
            if (paragraphRuns.Count == 0) continue;
            string? bullet = Bullet(paragraphProperties);
            if (bullet is not null) runs.Add(new StyledRun((sanitize is null ? bullet : sanitize(bullet)) + " ", runStyle));
            foreach ((string text, System.Xml.Linq.XElement? rpr) in paragraphRuns)
            {
                // Line breaks bypass sanitize; runs that sanitize empties are dropped.
                string clean = sanitize is null || text == "\n" ? text : sanitize(text);
                if (clean.Length > 0) runs.Add(new StyledRun(clean, styleOf(rpr)));
            }
        }
        // Text made only of whitespace becomes an empty run list.
        if (runs.All(r => string.IsNullOrWhiteSpace(r.Text))) runs.Clear();
        return new DrawingMlText(runs, new TextStyle(StandardFont.Helvetica, DefaultFontSize, null, alignment));
    }

    static TextStyle StyleOf(System.Xml.Linq.XElement? rPr, System.Xml.Linq.XElement? paragraphDefaults, System.Xml.Linq.XElement? levelDefaults,
        string? styleColor, DrawingMlColorScheme? scheme)
    {
        // Each attribute is looked up on its own, so size may come from the run while bold comes
        // from the level defaults.
        string? Inherited(string name) => Attr(rPr, name) ?? Attr(paragraphDefaults, name) ?? Attr(levelDefaults, name);
        // sz is in hundredths of a point: 2400 gives 24. Values outside 100 to 400000, or
        // unparsable ones, give 18.
        double size = ParseDouble(Inherited("sz")) is double raw and >= 100 and <= 400_000 ? raw / 100 : DefaultFontSize;
        // Only "1" or "true" switch bold on; any other value or absence means off.
        bool bold = Inherited("b") is "1" or "true";
        bool italic = Inherited("i") is "1" or "true";
        StandardFont standard = (bold, italic) switch { (true, true) => StandardFont.HelveticaBoldOblique, (true, false) => StandardFont.HelveticaBold, (false, true) => StandardFont.HelveticaOblique, _ => StandardFont.Helvetica };
        // Colour falls back through the same chain and then to the style colour; with no colour at
        // all the text is black.
        string? hex = DrawingMlColors.ReadColor(Child(rPr, "solidFill"), scheme) ?? DrawingMlColors.ReadColor(Child(paragraphDefaults, "solidFill"), scheme) ?? DrawingMlColors.ReadColor(Child(levelDefaults, "solidFill"), scheme) ?? styleColor;
        return new TextStyle(standard, size, DrawingMlColors.ToRgb(hex) ?? [0, 0, 0], TextAlignment.Left);
    }

    static string? Bullet(System.Xml.Linq.XElement? pPr)
    {
        var bullet = Child(pPr, "buChar");
        if (bullet is null) return null;
        string? font = Attr(Child(pPr, "buFont"), "typeface");
        // A bullet font whose name contains one of the listed symbol font names, or an empty char
        // attribute, gives the standard bullet character.
        bool symbol = font?.Contains("Wingdings", StringComparison.OrdinalIgnoreCase) == true || font?.Contains("Symbol", StringComparison.OrdinalIgnoreCase) == true || font?.Contains("Webdings", StringComparison.OrdinalIgnoreCase) == true;
        string? raw = Attr(bullet, "char");
        if (symbol || string.IsNullOrEmpty(raw)) return "•";
        var result = new System.Text.StringBuilder();
        // Only the first Unicode scalar of char is kept, so a surrogate pair stays whole.
        foreach (var rune in raw!.EnumerateRunes()) { result.Append(rune.ToString()); break; }
        return result.ToString();
    }
    static int? ParseInt(string? raw) => int.TryParse(raw, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out int value) ? value : null;
    static double? ParseDouble(string? raw) => double.TryParse(raw, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double value) && double.IsFinite(value) ? value : null;
    /// <summary>
    /// Child and Attr match by local name and ignore namespaces. They take the first match and
    /// return null for a null input.
    /// </summary>
    static System.Xml.Linq.XElement? Child(System.Xml.Linq.XElement? parent, string localName) => parent?.Elements().FirstOrDefault(e => e.Name.LocalName == localName);
    static string? Attr(System.Xml.Linq.XElement? element, string localName) => element?.Attributes().FirstOrDefault(a => a.Name.LocalName == localName)?.Value;
}
