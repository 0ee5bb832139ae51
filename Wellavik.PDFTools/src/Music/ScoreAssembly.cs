/*
 * Stacks engraved staff systems into pages one score line at a time. Paginate gathers the systems
 * of each line, ordered by part, and decides whether the whole group still fits on the current
 * page. It then assigns each system a vertical top and page index, and passes the line to Decorate
 * and CollectFootnotes. Indent gives the shared left margin, and Decorate reuses the same offsets
 * to place part names left of any bracket. DrawBraceAndBarlines draws a brace or bracket and joins
 * barlines only at x positions that every staff in the group shares.
 */
namespace Wellavik.PDFTools.Music;

using AlnoTo.Fonts;
using AlnoTo.Layout;

/// <summary>Setzt die Systeme des mehrstimmigen Satzes: je Zeilen-Kolonne die „Systemgruppe“ der Stimmen (die
/// Partitur-Zeile), mit Akkolade bzw. Systemklammer, durchgehenden Taktstrichen, verbundenen Stimmnamen und
/// Umbruchregeln. Seitenumbruch erfolgt je Zeilen-Kolonne (keine Zeile wird mitten im Seitenwechsel zerrissen).</summary>
internal static class ScoreAssembly
{
    /// <summary>
    /// Writes each placed system back into the caller's systems list with its PageIndex set. Lines
    /// beyond lines.Count are laid out without ExtraDistance or forced breaks.
    /// </summary>
    internal static IReadOnlyList<EngravedPage> Paginate(List<EngravedSystem> systems, IList<Part> parts,
        int lineCount, IReadOnlyList<ScoreLayout.ScoreLine> lines, EngravingRules r, EngravingReport report)
    {
        double indent = Indent(parts, r);
        // Je Zeile die Stimmsysteme als Gruppe untereinander ausrichten und Seiten füllen.
        List<EngravedPage> pages = new();
        List<EngravedPlacedSystem> placed = new(); double y = 0;
        List<EngravedLine> decorationLines = new(); List<EngravedBrace> braces = new(); List<EngravedLabel> labels = new();
        List<string> pageFootnotes = new();
        int pageIndex = 0;
        for (int lineIndex = 0; lineIndex < lineCount; lineIndex++)
        {
            // LINQ OrderBy is stable, so staves of the same part keep their list order. Lines
            // without systems are skipped entirely and add no LineGap.
            List<int> staffPlacements = Enumerable.Range(0, systems.Count)
                .Where(i => systems[i].LineIndex == lineIndex).OrderBy(i => systems[i].PartIndex).ToList();
            if (staffPlacements.Count == 0) { continue; }
            ScoreLayout.ScoreLine? line = lineIndex < lines.Count ? lines[lineIndex] : null;
            // This distance is added before the break check, so it is dropped again when the line
            // starts a new page, because y is reset to 0.
            if (line is not null && line.ExtraDistance > 0 && placed.Count > 0) { y += line.ExtraDistance; }
            // The group's full height is used so a line is never split across pages. For example,
            // two staves 20 points tall with a 5-point SystemGap give 45.
            double groupHeight = staffPlacements.Sum(i => systems[i].MaxY - systems[i].MinY)
                + (staffPlacements.Count - 1) * r.ToPoints(r.SystemGap);
            // A break needs something already on the page, so a group taller than the page still
            // goes alone onto an empty page. A PageHeightPoints of 0 or less disables the height
            // check.
            bool pageBreak = (line?.PageBreakBefore == true && placed.Count > 0)
                || (r.PageHeightPoints > 0 && placed.Count > 0 && y + groupHeight > r.PageHeightPoints);
            if (pageBreak)
            {
                // The page height passed here is the current y, which includes the LineGap added
                // after the previous line.
                pages.Add(new EngravedPage(placed, decorationLines, braces, labels, indent, y) { Footnotes = pageFootnotes });
                placed = new List<EngravedPlacedSystem>(); decorationLines = new List<EngravedLine>();
                braces = new List<EngravedBrace>(); labels = new List<EngravedLabel>(); pageFootnotes = new List<string>(); y = 0; pageIndex++;
            }
            double[] tops = new double[staffPlacements.Count];
            List<EngravedSystem> ofLine = new(staffPlacements.Count);
            for (int k = 0; k < staffPlacements.Count; k++)
            {
                // The record is copied with the new page index and stored back, so the caller sees
                // the assignment.
                EngravedSystem s = systems[staffPlacements[k]] with { PageIndex = pageIndex };
                systems[staffPlacements[k]] = s;
                ofLine.Add(s);
                // Offsets the system so its MinY lands at y. For example, y = 100 and MinY = -8
                // give a top of 108.
                tops[k] = y - s.MinY;
                placed.Add(new EngravedPlacedSystem(s, tops[k]));
                y += s.MaxY - s.MinY;
                if (k < staffPlacements.Count - 1) { y += r.ToPoints(r.SystemGap); }
            }
            Decorate(ofLine, tops, indent, r, decorationLines, braces, labels, lineIndex, parts);
            CollectFootnotes(ofLine, parts, pageFootnotes);
            // No gap follows the last line, so the final page height ends at the last staff.
            if (lineIndex < lineCount - 1) { y += r.ToPoints(r.LineGap); }
        }
        if (placed.Count > 0) { pages.Add(new EngravedPage(placed, decorationLines, braces, labels, indent, y) { Footnotes = pageFootnotes }); }
        if (parts.Count > 1 && r.Groups.Count == 0)
        {
            report.Add("MUSIK_AKKOLADE_FEHLT", "Ohne Systemgruppen (EngravingRules.Groups) werden die Stimmen ungeklammert untereinander gesetzt, ohne Akkolade und ohne durchgehende Taktstriche.");
        }
        return pages;
    }

    /// <summary>Sammelt die Fußnoten jener Takte, die in einer (Partitur-)Zeile platziert sind.</summary>
    private static void CollectFootnotes(IReadOnlyList<EngravedSystem> ofLine, IList<Part> parts,
        List<string> footnotes)
    {
        // Footnote texts are appended in order of first appearance across the line's systems.
        foreach (EngravedSystem placement in ofLine)
        {
            // Systems whose part or staff index is out of range contribute no footnotes instead of
            // throwing.
            if (placement.PartIndex < 0 || placement.PartIndex >= parts.Count) { continue; }
            Part part = parts[placement.PartIndex];
            if (placement.StaffIndex < 0 || placement.StaffIndex >= part.StaffCount) { continue; }
            IList<Measure> measures = part.MeasuresOfStaff(placement.StaffIndex);
            // The measure range is clamped to the staff's measure list, and a negative start is
            // raised to 0 in the loop.
            int end = Math.Min(placement.FirstMeasureIndex + placement.MeasureCount, measures.Count);
            for (int i = Math.Max(0, placement.FirstMeasureIndex); i < end; i++)
            {
                MusicFootnote? footnote = measures[i].Footnote;
                // Empty texts are skipped, and duplicates are compared ordinally so a footnote
                // repeated across staves appears once per page.
                if (footnote?.Text is { Length: > 0 } && !footnotes.Contains(footnote.Text, StringComparer.Ordinal))
                {
                    footnotes.Add(footnote.Text);
                }
            }
        }
    }

    /// <summary>Freiraum links der Notensysteme (Stimmnamen, Klammer).</summary>
    internal static double Indent(IList<Part> parts, EngravingRules r)
    {
        // This must match the offset Decorate subtracts when placing labels, or names would
        // overlap the bracket.
        double bracketWidth = NeedsBracketSpace(parts, r) ? r.ToPoints(r.BracketThickness + r.BracketGap) : 0;
        double namesWidth = 0;
        if (r.DrawPartNames)
        {
            double fontSize = r.ToPoints(r.PartNameSize);
            foreach (Part part in parts)
            {
                // Both name forms are measured because the first line shows the long name and
                // later lines the abbreviation, so the margin fits the widest of either.
                namesWidth = Math.Max(namesWidth, Standard14Fonts.Measure(StandardFont.Helvetica, part.Name, fontSize));
                namesWidth = Math.Max(namesWidth, Standard14Fonts.Measure(StandardFont.Helvetica, part.Abbreviation, fontSize));
            }
            // The gap is added only when at least one name has width, so unnamed parts cost no
            // margin.
            if (namesWidth > 0) { namesWidth += r.ToPoints(r.PartNameGap); }
        }
        return namesWidth + bracketWidth;
    }

    /// <summary>Stimmnamen (erste Zeile: Langname, danach Abkürzung), Klammerung/Akkolade, verbundene Taktstriche.</summary>
    private static void Decorate(IReadOnlyList<EngravedSystem> ofLine, IReadOnlyList<double> tops, double indent,
        EngravingRules r, List<EngravedLine> lines, List<EngravedBrace> braces, List<EngravedLabel> labels,
        int lineIndex, IList<Part> parts)
    {
        double ss = r.StaffSpacePoints;
        bool namesSpace = NeedsBracketSpace(parts, r);
        if (r.DrawPartNames)
        {
            double fontSize = r.ToPoints(r.PartNameSize);
            for (int k = 0; k < ofLine.Count; k++)
            {
                if (ofLine[k].StaffIndex != 0) { continue; }
                // The part index is clamped so a stray index labels the nearest part rather than
                // failing.
                Part part = parts[Math.Clamp(ofLine[k].PartIndex, 0, parts.Count - 1)];
                string label = lineIndex == 0 ? part.Name : (part.Abbreviation.Length > 0 ? part.Abbreviation : part.Name);
                if (label.Length == 0) { continue; }
                double labelWidth = Standard14Fonts.Measure(StandardFont.Helvetica, label, fontSize);
                double labelX = indent - (namesSpace ? r.ToPoints(r.BracketThickness + r.BracketGap) : 0)
                    - r.ToPoints(r.PartNameGap) - labelWidth;
                int lastStaffOfPart = k;
                for (int n = k + 1; n < ofLine.Count && ofLine[n].PartIndex == ofLine[k].PartIndex; n++) { lastStaffOfPart = n; }
                // Centers the label between the first and last staff of the part. Adding 2 staff
                // spaces reaches the middle of a staff 4 spaces high, and 0.36 × fontSize lowers
                // the baseline. For example, tops 0 and 60, ss 5, size 10 give 43.6.
                double middle = (tops[k] + tops[lastStaffOfPart]) / 2 + 2 * ss + 0.36 * fontSize;
                labels.Add(new EngravedLabel(label, Math.Max(0, labelX), middle, fontSize));
            }
        }
        // Akkolade/Klammer je Stimmengruppe der gleichen Systemzeile, verbundene Taktstriche je Takt.
        for (int k = 0; k < ofLine.Count; k++)
        {
            // Every part with several staves gets a brace automatically, independent of r.Groups.
            // The scan relies on a part's staves being adjacent, with staff 0 first.
            if (ofLine[k].StaffIndex != 0) { continue; }
            int last = k;
            for (int n = k + 1; n < ofLine.Count && ofLine[n].PartIndex == ofLine[k].PartIndex; n++) { last = n; }
            if (last > k) { DrawBraceAndBarlines(ofLine, tops, indent, r, lines, braces, k, last, PartGroupKind.Brace); }
        }
        foreach (PartGroup group in r.Groups)
        {
            // Reversed group bounds are accepted by swapping them.
            int first = Math.Min(group.FirstPart, group.LastPart);
            int finalPart = Math.Max(group.FirstPart, group.LastPart);
            int firstLineIndex = -1, lastLineIndex = -1;
            for (int k = 0; k < ofLine.Count; k++)
            {
                if (ofLine[k].PartIndex >= first && ofLine[k].PartIndex <= finalPart)
                {
                    if (firstLineIndex < 0) { firstLineIndex = k; }
                    lastLineIndex = k;
                }
            }
            // Groups that touch fewer than two staves on this line draw nothing.
            if (firstLineIndex < 0 || firstLineIndex == lastLineIndex) { continue; }
            DrawBraceAndBarlines(ofLine, tops, indent, r, lines, braces, firstLineIndex, lastLineIndex, group.Kind);
        }
    }

    private static void DrawBraceAndBarlines(IReadOnlyList<EngravedSystem> ofLine, IReadOnlyList<double> tops, double indent,
        EngravingRules r, List<EngravedLine> lines, List<EngravedBrace> braces, int firstIndex, int lastIndex, PartGroupKind kind)
    {
        double ss = r.StaffSpacePoints;
        double top = tops[firstIndex];
        // The bottom is the last staff's bottom line, 4 staff spaces below its top.
        double bottom = tops[lastIndex] + 4 * ss;
        if (kind == PartGroupKind.Bracket)
        {
            double thickness = r.ToPoints(r.BracketThickness);
            // The stroke is centered so its right edge ends BracketGap left of the staves.
            double x = indent - r.ToPoints(r.BracketGap) - thickness / 2;
            lines.Add(new EngravedLine(x, top, x, bottom, thickness, EngravedLineKind.GroupBracket));
            // Short horizontal arms at both ends point toward the staves.
            double arm = r.ToPoints(0.8);
            lines.Add(new EngravedLine(x, top, x + arm, top, thickness, EngravedLineKind.GroupBracket));
            lines.Add(new EngravedLine(x, bottom, x + arm, bottom, thickness, EngravedLineKind.GroupBracket));
        }
        else
        {
            double x = indent - r.ToPoints(r.BracketGap);
            braces.Add(new EngravedBrace(x, top, bottom, r.ToPoints(r.BraceThickness)));
        }
        // Durchgehende Taktstriche: nur an Takten, die in allen Stimmen dieser Gruppe einen Barline-Strich haben.
        HashSet<double> commonXs = BarlineXs(ofLine[firstIndex]);
        // Only x positions present in every staff of the group survive, so a bar ending in just
        // one staff stays unjoined.
        for (int k = firstIndex + 1; k <= lastIndex; k++) { commonXs.IntersectWith(BarlineXs(ofLine[k])); }
        double barThickness = r.ToPoints(r.BarlineThickness);
        foreach (double x in commonXs.OrderBy(v => v))
        {
            // Barline x values are relative to the staff's left edge, so they are shifted by
            // indent.
            lines.Add(new EngravedLine(indent + x, top, indent + x, bottom, barThickness, EngravedLineKind.GroupBarline));
        }
    }

    /// <summary>Braucht es links der Notensysteme Platz für eine Klammer? Ja, sobald Systemgruppen definiert sind
    /// oder eine Stimme mehrere Systeme hat.</summary>
    private static bool NeedsBracketSpace(IList<Part> parts, EngravingRules r)
        => r.Groups.Count > 0 || parts.Any(p => p.StaffCount > 1);

    private static HashSet<double> BarlineXs(EngravedSystem system)
    {
        HashSet<double> xs = new();
        // Rounding to 4 decimals lets barlines computed with slightly different floating-point
        // results still match in the intersection.
        foreach (double x in system.Lines.Where(l => l.Kind == EngravedLineKind.Barline).Select(l => Math.Round(l.X1, 4)))
        {
            xs.Add(x);
        }
        return xs;
    }
}
