/*
 * Turns the paragraph and table XML of a DOCX body into layout objects. ParagraphRuns walks a
 * paragraph's children and passes each text-bearing element to AddRun, which builds a TextStyle
 * either from the StyleContext or from direct run properties, and makes the text PDF-drawable with
 * CleanForPdf when no known font is chosen. Footnote and endnote references become small raised
 * number runs and advance counters on the shared ReadContext, so numbering follows the order in
 * which paragraphs are read. BuildTable lays cells onto a column grid, applies merges, borders and
 * header rows to a TableFrame, and AddAnchoredImages places anchored drawings into the same
 * document.
 */
using AlnoTo.Fonts;
using AlnoTo.Layout.Kdoc;
using AlnoTo.Layout.Formel;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Xml;

namespace AlnoTo.Layout.Office.Docx;

public static partial class DocxReader
{
    /// <summary>Läufe eines Absatzes, inkl. Hyperlinks, Einfügungen/Löschungen und Fuss-/Endnoten-Referenzen
    /// (Nummer + Text, in Dokumentreihenfolge).</summary>
    private static IReadOnlyList<StyledRun> ParagraphRuns(ReadContext p, XmlElement q, out string hyperlinkUrl,
        out bool onlyHyperlink, out List<(int Number, string Text)> footnotes, List<FieldState> leading = null)
    {
        // The paragraph style id is read once, so every AddRun call for this paragraph resolves
        // styles against the same paragraph style.
        string paragraphStyleId = Attr(Child(Child(q, StringTable.SB()), StringTable.sc()), StringTable.Cb());
        List<StyledRun> runs = [];
        footnotes = [];
        hyperlinkUrl = null;
        // Together with hadContent this decides onlyHyperlink. Hyperlink children never set
        // hadContent, so a paragraph whose only child is one hyperlink still qualifies.
        int hyperlinks = 0;
        bool hadContent = false;
        foreach (XmlElement child in Children(q))
        {
            string local = Local(child);
            if (local == StringTable.bn())
            {
                string footnoteId = FootnoteReferenceId(child);
                // If the id is not in FootnoteTexts, control falls through to the endnote check
                // and then to normal handling, so an unresolved reference still contributes its
                // fields and text.
                if (footnoteId != null && p.FootnoteTexts.TryGetValue(footnoteId, out string footnoteText))
                {
                    // Pre-increment on the shared context keeps numbering running across
                    // paragraphs: the third footnote in the document is shown as "3" even when it
                    // is the first one in this paragraph.
                    int number = ++p.FootnoteCount;
                    // The mark has a fixed size of 11 * 0.7 = 7.7 pt and is raised by 11 * 0.33 =
                    // 3.63 pt, whatever the surrounding run's size is.
                    TextStyle mark = new TextStyle(StandardFont.Helvetica, 11 * 0.7, null, TextAlignment.Left, 0, 0, null) with { Rise = 11 * 0.33 };
                    runs.Add(new StyledRun(number.ToString(CultureInfo.InvariantCulture), mark));
                    // Footnote text goes back to the caller through the out list, while endnote
                    // text (below) is collected on the context for the whole document.
                    footnotes.Add((number, footnoteText));
                    hadContent = true;
                    continue;
                }
                string endnoteId = EndnoteReferenceId(child);
                if (endnoteId != null && p.EndnoteTexts.TryGetValue(endnoteId, out string endnoteText))
                {
                    int number = ++p.EndnoteCount;
                    TextStyle mark = new TextStyle(StandardFont.Helvetica, 11 * 0.7, null, TextAlignment.Left, 0, 0, null) with { Rise = 11 * 0.33 };
                    runs.Add(new StyledRun(number.ToString(CultureInfo.InvariantCulture), mark));
                    p.Endnotes.Add((number, endnoteText));
                    hadContent = true;
                    continue;
                }
                // When the caller passes no leading list, each FieldRun call gets its own fresh
                // empty list, so no field state is shared between these children.
                foreach (XmlElement field in FieldChildren(child))
                {
                    StyledRun fieldRun = FieldRun(p, field, leading ?? new List<FieldState>());
                    if (fieldRun != null)
                    {
                        runs.Add(fieldRun);
                        hadContent = true;
                    }
                }
                // The element's own text is added even after field runs were produced; AddRun
                // itself returns without adding anything when the concatenated text is empty.
                AddRun(runs, child, false, p.KnownFonts, false, null, null, false, p.Styles, paragraphStyleId);
                // hadContent comes from the element's children, not from whether AddRun actually
                // added a run.
                if (HasContent(child))
                    hadContent = true;
            }
            else if (local == StringTable.sg())
            {
                hyperlinks++;
                string url = HyperlinkUrl(p, child);
                // Keeps the first non-null URL. A later hyperlink never overwrites it, but a
                // hyperlink without a URL does not block a later one.
                hyperlinkUrl ??= url;
                // Runs are marked as linked only when a URL was resolved. The URL is passed on as
                // LinkUrl in every case.
                foreach (XmlElement run in Children(child))
                    if (Local(run) == StringTable.bn())
                        AddRun(runs, run, url != null, p.KnownFonts, false, null, null, false, p.Styles, paragraphStyleId, url);
            }
            else if (local == StringTable.sH())
            {
                // Children of this element are added as ordinary runs, with no colour, underline
                // or strike changes.
                foreach (XmlElement ch in Children(child))
                    if (Local(ch) == StringTable.bn())
                    {
                        AddRun(runs, ch, false, p.KnownFonts, false, null, null, false, p.Styles, paragraphStyleId);
                        if (HasContent(ch))
                            hadContent = true;
                    }
            }
            else if (local == StringTable.sh())
            {
                foreach (XmlElement ch in Children(child))
                    if (Local(ch) == StringTable.bn())
                    {
                        // Only Markup mode colours inserted text with GreenColor and forces underline.
                        // Otherwise it reads like ordinary text.
                        if (p.TrackChangesMode == DocxTrackChangesMode.Markup)
                            AddRun(runs, ch, false, p.KnownFonts, false, GreenColor, true, false, p.Styles, paragraphStyleId);
                        else
                            AddRun(runs, ch, false, p.KnownFonts, false, null, null, false, p.Styles, paragraphStyleId);
                        if (HasContent(ch))
                            hadContent = true;
                    }
            }
            else if (local == StringTable.sI())
            {
                // Deleted text is dropped entirely unless in Markup mode. There it is struck
                // through, coloured with RedColor and read from the deleted-text children instead of
                // the normal text.
                if (p.TrackChangesMode == DocxTrackChangesMode.Markup)
                    foreach (XmlElement ch in Children(child))
                        if (Local(ch) == StringTable.bn())
                        {
                            // deleted=true makes AddRun read the text with ConcatDeletedText, and
                            // strike=true sets LineThrough.
                            AddRun(runs, ch, false, p.KnownFonts, true, RedColor, null, true, p.Styles, paragraphStyleId);
                            // HasDeletedContent is used because these children hold deleted-text
                            // elements rather than normal text elements.
                            if (HasDeletedContent(ch))
                                hadContent = true;
                        }
            }
        }
        // Example: one hyperlink plus one plain text child gives hyperlinks == 1 but hadContent ==
        // true, so onlyHyperlink is false.
        onlyHyperlink = hyperlinks == 1 && !hadContent;
        return runs;
    }

    /// <summary>
    /// Each check is true as soon as any direct child has one of the listed local names.
    /// </summary>
    private static bool HasContent(XmlElement p) => Children(p).Any(c => Local(c) == StringTable.XZ() || Local(c) == StringTable.Ya());
    private static bool HasDeletedContent(XmlElement p) => Children(p).Any(c => Local(c) == StringTable.Yb());

    /// <summary>
    /// Builds one StyledRun from an element. The color and underline arguments override what the
    /// properties say, and deleted selects which text children are read.
    /// </summary>
    private static void AddRun(List<StyledRun> runs, XmlElement run, bool linked, IReadOnlySet<string> knownFonts,
        bool deleted = false, IReadOnlyList<double> color = null, bool? underline = null, bool strike = false,
        StyleContext styles = null, string paragraphStyleId = null, string linkUrl = null)
    {
        string text = deleted ? ConcatDeletedText(run) : ConcatRunText(run);
        // With empty text no run is added and no style lookups happen.
        if (text.Length == 0)
            return;
        XmlElement rpr = Child(run, StringTable.Sd());
        // use is a font name only when it is in knownFonts; otherwise it is null, and that also
        // decides the text cleaning below.
        string use = ResolveFont(rpr, knownFonts);
        TextStyle style;
        if (styles != null && styles.HasDefinitions)
        {
            // The style is resolved from the paragraph style id, the run's own style id and its
            // direct properties. FontName is then overwritten with use, even when use is null.
            style = CreateRunStyle(styles.Resolve(paragraphStyleId, Attr(Child(rpr, StringTable.si()), StringTable.Cb()), rpr), linked, color, underline, strike) with
            { FontName = use };
        }
        else
        {
            // Fallback path: bold and italic choose one of four Helvetica variants. An explicit
            // underline argument wins; otherwise links or an sJ child underline.
            bool bold = Toggle(rpr, StringTable.CU()), italic = Toggle(rpr, StringTable.jS());
            bool underlined = underline ?? (linked || Child(rpr, StringTable.sJ()) != null);
            // Colour precedence: the color argument, then blue (0, 0, 0.8) for links, then the
            // run's own Rgb value, which may be null.
            style = new TextStyle(WhichFont(bold, italic), Size(rpr), color ?? (linked ? new double[] { 0, 0, 0.8 } : Rgb(rpr)), TextAlignment.Left,
                    0, 0, null)
            { Underline = underlined, LineThrough = strike, FontName = use };
        }

        // Was nicht in WinAnsi-Encoding darstellbar ist (€ …), braucht einen eingebetteten Schrifttyp.
        string drawable = use == null ? CleanForPdf(text) : text;
        string lang = Attr(Child(rpr, StringTable.sj()), StringTable.Cb());
        // Missing or unrecognised highlight values give null, which means no highlight.
        IReadOnlyList<double> highlight = HighlightColor(Attr(Child(rpr, StringTable.sK()), StringTable.Cb()));
        runs.Add(new StyledRun(drawable, style)
        { LinkUrl = linkUrl, Language = lang, HighlightColor = highlight });
    }

    /// <summary>
    /// Maps each recognised attribute value to RGB components from 0 to 1; any other value,
    /// including null, gives null.
    /// </summary>
    private static IReadOnlyList<double> HighlightColor(string value) => value switch
    {
        _ when value == StringTable.nH() => [0, 0, 0],
        _ when value == StringTable.nL() => [0, 0, 1],
        _ when value == StringTable.nN() => [0, 1, 1],
        _ when value == StringTable.ny() => [0, 0, 0.55],
        _ when value == StringTable.sk() => [0, 0.55, 0.55],
        _ when value == StringTable.sL() => [0.5, 0.5, 0.5],
        _ when value == StringTable.Oa() => [0, 0.39, 0],
        _ when value == StringTable.sM() => [0.55, 0, 0.55],
        _ when value == StringTable.nz() => [0.55, 0, 0],
        _ when value == StringTable.sm() => [0.5, 0.5, 0],
        _ when value == StringTable.nJ() => [0, 1, 0],
        _ when value == StringTable.sl() => [0.75, 0.75, 0.75],
        _ when value == StringTable.no() => [1, 0, 1],
        _ when value == StringTable.nI() => [1, 0, 0],
        _ when value == StringTable.nh() => [1, 1, 1],
        _ when value == StringTable.nM() => [1, 1, 0],
        _ => null
    };

    /// <summary>
    /// Returns the input unchanged when the whole string passes the WinAnsi check. Otherwise it
    /// maps characters one by one: some symbols are dropped, cross marks become 'x', dashes and
    /// bullets become '-', and arrows and the ellipsis become replacement strings. Example: "✓ 5–6"
    /// fails the check and becomes " 5-6".
    /// </summary>
    private static string CleanForPdf(string p)
    {
        if (WinAnsiEncoding.IsRepresentable(p))
            return p;
        StringBuilder sb = new(p.Length);
        foreach (char c in p)
        {
            switch (c)
            {
                // These marks are dropped without any replacement.
                case '○':
                case '◑':
                case '◔':
                case '◕':
                case '★':
                case '☆':
                case '☑':
                case '✓':
                case '✔':
                    continue;
                case '☒':
                case '✗':
                case '✘':
                    _ = sb.Append('x');
                    continue;
                case '→':
                    _ = sb.Append(StringTable.sN());
                    continue;
                case '⇒':
                    _ = sb.Append(StringTable.sn());
                    continue;
                case '←':
                    _ = sb.Append(StringTable.sO());
                    continue;
                // Once the per-character loop runs, every dash variant is flattened to '-',
                // whether or not it would pass the check on its own.
                case '‐':
                case '‑':
                case '‒':
                case '–':
                case '—':
                case '―':
                    _ = sb.Append('-');
                    continue;
                case '•':
                case '‣':
                case '∙':
                case '●':
                case '◦':
                    _ = sb.Append('-');
                    continue;
                case '…':
                    _ = sb.Append(StringTable.so());
                    continue;
                // A non-breaking space becomes an ordinary space.
                case '\u00A0':
                    _ = sb.Append(' ');
                    continue;
            }
            // Characters not handled above are kept only if they pass the check on their own; all
            // others are silently left out.
            if (WinAnsiEncoding.IsRepresentable(c.ToString()))
                _ = sb.Append(c);
        }

        return sb.ToString();
    }

    /// <summary>
    /// Returns null when there are no properties or no known fonts. The name comes from attribute
    /// sp, falling back to sQ, and is returned only if knownFonts contains it.
    /// </summary>
    private static string ResolveFont(XmlElement p, IReadOnlySet<string> knownFonts)
    {
        if (p == null || knownFonts.Count == 0)
            return null;
        XmlElement rfonts = Child(p, StringTable.sP());
        string name = Attr(rfonts, StringTable.sp()) ?? Attr(rfonts, StringTable.sQ());
        return name != null && knownFonts.Contains(name) ? name : null;
    }

    /// <summary>
    /// Concatenates the run's visible text. Text children add their inner text, sq adds a tab and
    /// sR adds a newline; any other child is ignored.
    /// </summary>
    private static string ConcatRunText(XmlElement p)
    {
        StringBuilder sb = new StringBuilder();
        foreach (XmlElement e in Children(p))
        {
            string local = Local(e);
            if (local == StringTable.CS())
                _ = sb.Append(e.InnerText);
            else if (local == StringTable.sq())
                _ = sb.Append('\t');
            else if (local == StringTable.SD())
            {
                // An SD child adds a newline only when its Ci attribute is not exactly (ordinal)
                // StringTable.LP().
                if (!string.Equals(Attr(e, StringTable.Ci()), StringTable.LP(), StringComparison.Ordinal))
                    _ = sb.Append('\n');
            }
            else if (local == StringTable.sR())
                _ = sb.Append('\n');
        }
        return sb.ToString();
    }

    /// <summary>
    /// Same as ConcatRunText but reads text from sr children, and both sR and SD always add a
    /// newline.
    /// </summary>
    private static string ConcatDeletedText(XmlElement p)
    {
        StringBuilder sb = new StringBuilder();
        foreach (XmlElement e in Children(p))
        {
            string local = Local(e);
            if (local == StringTable.sr())
                _ = sb.Append(e.InnerText);
            else if (local == StringTable.sq())
                _ = sb.Append('\t');
            else if (local == StringTable.sR() || local == StringTable.SD())
                _ = sb.Append('\n');
        }
        return sb.ToString();
    }

    private static StandardFont WhichFont(bool bold, bool italic) => bold && italic ? StandardFont.HelveticaBoldOblique : bold ? StandardFont.HelveticaBold : italic ? StandardFont.HelveticaOblique : StandardFont.Helvetica;

    /// <summary>
    /// Returns null when the value is missing, not six characters long, equal to sB (ignoring
    /// case), or not valid hex. Example: "FF8000" gives [1, 0.502, 0].
    /// </summary>
    private static IReadOnlyList<double> Rgb(XmlElement p)
    {
        string val = Attr(Child(p, StringTable.Nw()), StringTable.Cb());
        if (val == null || val.Length != 6 || string.Equals(val, StringTable.sB(), StringComparison.OrdinalIgnoreCase))
            return null;
        if (!Hex(val, 0, out int rr) || !Hex(val, 2, out int gg) || !Hex(val, 4, out int bb))
            return null;
        return [rr / 255.0, gg / 255.0, bb / 255.0];
    }
    /// <summary>
    /// Parses the two characters at offset o as hex. Callers check that the length is 6 first, so
    /// offsets 0, 2 and 4 stay in range.
    /// </summary>
    private static bool Hex(string s, int o, out int v) => int.TryParse(s.AsSpan(o, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out v);

    private static double Size(XmlElement p)
    {
        string val = Attr(Child(p, StringTable.js()), StringTable.Cb());
        // The attribute value is halved, so "24" gives 12 pt. A missing or unparsable value, or
        // one that is 0 or less or 6000 or more, gives the default of 11.
        return val != null && double.TryParse(val, NumberStyles.Float, CultureInfo.InvariantCulture, out double hp) && hp > 0 && hp < 6000
            ? hp / 2.0
            : 11;
    }

    /// <summary>Fügt eine Tabelle ein; Spaltenbreiten: tblGrid, sonst gleichmässig.</summary>
    private static void AddTable(ReadContext p, XmlElement tbl)
    {
        // BuildTable returns null for a table without rows or columns, and then nothing is added.
        TableFrame frame = BuildTable(tbl, p.Document.ContentWidth);
        if (frame != null)
            p.Document.Table(frame);
    }

    /// <summary>Baut ein TableFrame aus w:tbl (Grid-Breiten, Zell-Absätze, Schattierung und Rahmen).
    /// Vertikal verbundene Folgezellen (vMerge) bleiben leer und werden mit der Startzelle zusammengefasst.</summary>
    private static TableFrame BuildTable(XmlElement tbl, double width)
    {
        List<XmlElement> rowElements = Children(tbl).Where(c => Local(c) == StringTable.aa()).ToList();
        if (rowElements.Count == 0)
            return null;
        // Column count is the largest per-row sum of spans; spans that are unparsable or not above
        // 1 count as 1. Example: rows with spans (2, 1) and (1, 1) give 3 columns.
        int columns = rowElements.Max(tr => Children(tr).Where(c => Local(c) == StringTable.Ha())
            .Sum(c => int.TryParse(Attr(Child(Child(c, StringTable.sT()), StringTable.st()), StringTable.Cb()), out int n) && n > 1 ? n : 1));
        if (columns == 0)
            return null;
        TableFrame table = new TableFrame(ColumnWidths(tbl, columns, width));
        XmlElement tableBorders = Child(Child(tbl, StringTable.sS()), StringTable.ss());
        List<List<GridCell>> rows = [];
        foreach (XmlElement tr in rowElements)
        {
            List<GridCell> gridPos = [];
            int col = 0;
            foreach (XmlElement tc in Children(tr).Where(c => Local(c) == StringTable.Ha()))
            {
                // Stops placing cells in a row once the grid width is reached.
                if (col >= columns)
                    break;
                XmlElement tcPr = Child(tc, StringTable.sT());
                // The span is clamped so a cell never runs past the last column. Example: at
                // column 2 of 3, a span of 5 becomes 1; a span of 0 becomes 1.
                int span = Math.Clamp(int.TryParse(Attr(Child(tcPr, StringTable.st()), StringTable.Cb()), out int spanAttr) ? spanAttr : 1, 1, columns - col);
                XmlElement vMerge = Child(tcPr, StringTable.sU());
                // A vMerge whose attribute is exactly su starts a merge. Any other value, or no
                // value at all, marks a continuation cell.
                bool continuation = vMerge != null && !string.Equals(Attr(vMerge, StringTable.Cb()), StringTable.su(), StringComparison.Ordinal);
                gridPos.Add(new GridCell(tc, col, span, vMerge != null, continuation));
                col += span;
            }
            rows.Add(gridPos);
            TableCell[] row = new TableCell[columns];
            // Array.Fill puts the single instance returned by TableCell.Empty() into every slot.
            // Continuation cells and slots covered by a span keep it; other cells are built at
            // their start column.
            System.Array.Fill(row, TableCell.Empty());
            foreach (GridCell cell in gridPos.Where(c => !c.IsContinuation))
                row[cell.Column] = BuildCell(cell.Element, tableBorders);
            table.AddRow(row);
        }
        // Zusammengefasste Zellen (horizontal gridSpan und vertikal vMerge).
        foreach ((int Row, int Col, int LastRow, int LastCol) m in MergeRanges(rows))
            try { table.MergeCells(m.Row, m.Col, Math.Min(m.LastRow, table.RowCount - 1), Math.Min(m.LastCol, columns - 1)); }
            catch (ArgumentException) { } catch (InvalidOperationException) { }
        // Tabellenrahmen: äussere Linien, Innenlinien (w:tblBorders).
        if (tableBorders != null)
        {
            table.OuterTop = BorderEdge(tableBorders, StringTable.Bp());
            // The right edge falls back to sV, and the left edge to sv, only when the first
            // element is missing. An explicit "none" style returns TableLineStyle.None, which is
            // not null, so no fallback happens then.
            table.OuterRight = BorderEdge(tableBorders, StringTable.BP()) ?? BorderEdge(tableBorders, StringTable.sV());
            table.OuterBottom = BorderEdge(tableBorders, StringTable.BQ());
            table.OuterLeft = BorderEdge(tableBorders, StringTable.Bo()) ?? BorderEdge(tableBorders, StringTable.sv());
            table.InnerHorizontal = BorderEdge(tableBorders, StringTable.sW());
            table.InnerVertical = BorderEdge(tableBorders, StringTable.sw());
        }

        // Kopfzeilen am Tabellenanfang werden bei Seitenumbruch wiederholt.
        int header = 0;
        // Only the unbroken run of header rows at the top is counted; counting stops at the first
        // row that is not a header row.
        foreach (XmlElement tr in rowElements)
        {
            if (!IsHeaderRow(tr))
                break;
            header++;
        }
        if (header > 0)
            table.HeaderRowCount = header;

        return table;
    }

    /// <summary>Zusammenzufassende Bereiche (Startzeile, Startspalte, letzte Zeile, letzte Spalte) aus den Grid-Positionen.</summary>
    private static IEnumerable<(int Row, int Col, int LastRow, int LastCol)> MergeRanges(IReadOnlyList<List<GridCell>> rows)
    {
        for (int row = 0; row < rows.Count; row++)
            foreach (GridCell cell in rows[row].Where(c => !c.IsContinuation))
            {
                int lastRow = row;
                if (cell.HasVerticalMerge)
                    while (lastRow + 1 < rows.Count && rows[lastRow + 1].Any(c => c.IsContinuation && c.Column == cell.Column))
                        lastRow++;
                int lastCol = cell.Column + cell.Span - 1;
                if (lastRow > row || lastCol > cell.Column)
                    yield return (row, cell.Column, lastRow, lastCol);
            }
    }

    /// <summary>Randlinie einer Kante (Breite in pt, Farbe, Strichart) aus einem Rahmen-Element.</summary>
    private static TableLineStyle BorderEdge(XmlElement borders, string kante)
    {
        XmlElement elem = Child(borders, kante);
        // Returns null only when the edge element is missing; callers rely on that for their
        // fallbacks.
        if (elem == null)
            return null;
        string val = Attr(elem, StringTable.Cb());
        if (val == StringTable.sX() || val == StringTable.Bt())
            return TableLineStyle.None;
        // Example: sz "12" gives 1.5 pt. A missing value, or one outside 0 to 2000 (both ends
        // excluded), gives 0.5 pt.
        double width = double.TryParse(Attr(elem,
            StringTable.js()), NumberStyles.Float, CultureInfo.InvariantCulture, out double sz) && sz > 0 && sz < 2000
            ? sz / 8.0 // w:sz ist in Achtel-Punkte angegeben
            : 0.5;
        string color = Attr(elem, StringTable.Nw());
        IReadOnlyList<double> rgb = null;
        // The colour stays null unless it is exactly six valid hex digits.
        if (color != null && color.Length == 6 && Hex(color, 0, out int rr) && Hex(color, 2, out int gg) && Hex(color, 4, out int bb))
            rgb = new double[] { rr / 255.0, gg / 255.0, bb / 255.0 };
        // Three values map to Dotted, one to Dashed, and any other value, including a missing one,
        // to Solid.
        TableLineDash dash = val == StringTable.sx() || val == StringTable.sY() || val == StringTable.sy() ? TableLineDash.Dotted
            : val == StringTable.sZ() ? TableLineDash.Dashed
            : TableLineDash.Solid;
        return new TableLineStyle(width, rgb, dash);
    }

    /// <summary>Text, Schrift, Schattierung und Ränder einer Tabellenzelle.</summary>
    private static TableCell BuildCell(XmlElement p, XmlElement tableBorders = null)
    {
        // Paragraph texts are joined with '\n' through CellText, so tabs and breaks inside runs
        // are not carried into cells.
        StringBuilder sb = new StringBuilder();
        foreach (XmlElement paragraph in Children(p).Where(c => Local(c) == StringTable.aP()))
        {
            if (sb.Length > 0)
                _ = sb.Append('\n');
            _ = sb.Append(CellText(paragraph));
        }

        // Only the first run's properties style the whole cell. Cell text always goes through
        // CleanForPdf because cells never resolve an embedded font.
        XmlElement rpr = FirstRunProperties(p);
        TextStyle style = new TextStyle(WhichFont(Toggle(rpr, StringTable.CU()), Toggle(rpr, StringTable.jS())),
                Size(rpr), Rgb(rpr), TextAlignment.Left, 0, 0, null)
            { BreakLongWords = true };
        TableCell cell = TableCell.Text(CleanForPdf(sb.ToString()), style);
        // Background is replaced only when the shading has a usable fill colour.
        IReadOnlyList<double> background = Shd(Child(p, StringTable.sT()));
        if (background != null)
            cell.Background = background;
        // Cell borders use the same right and left fallbacks as the outer table edges.
        XmlElement borders = Child(Child(p, StringTable.sT()), StringTable.sz());
        if (borders != null)
        {
            cell.BorderTop = BorderEdge(borders, StringTable.Bp());
            cell.BorderRight = BorderEdge(borders, StringTable.BP()) ?? BorderEdge(borders, StringTable.sV());
            cell.BorderBottom = BorderEdge(borders, StringTable.BQ());
            cell.BorderLeft = BorderEdge(borders, StringTable.Bo()) ?? BorderEdge(borders, StringTable.sv());
        }

        return cell;
    }

    /// <summary>Laufeigenschaften des ersten Laufs im ersten Absatz einer Zelle.</summary>
    private static XmlElement FirstRunProperties(XmlElement p)
    {
        // Returns null when the cell has no paragraph, the paragraph has no run, or the run has no
        // properties.
        XmlElement t = Children(p).FirstOrDefault(c => Local(c) == StringTable.aP());
        XmlElement r = t == null ? null : Children(t).FirstOrDefault(c => Local(c) == StringTable.bn());
        return r == null ? null : Child(r, StringTable.Sd());
    }

    /// <summary>
    /// Reads the oN fill attribute of the TA child and validates it the same way as Rgb, returning
    /// null for anything unusable.
    /// </summary>
    private static IReadOnlyList<double> Shd(XmlElement p)
    {
        string fill = Attr(Child(p, StringTable.TA()), StringTable.oN());
        if (fill == null || fill.Length != 6 || string.Equals(fill, StringTable.sB(), StringComparison.OrdinalIgnoreCase))
            return null;
        if (!Hex(fill, 0, out int rr) || !Hex(fill, 2, out int gg) || !Hex(fill, 4, out int bb))
            return null;
        IReadOnlyList<double> result = [rr / 255.0, gg / 255.0, bb / 255.0];

        return result;
    }

    /// <summary>Spaltenbreiten (pt) aus dem Tabellen-Grid (Twips / 20), auf <paramref name="count"/> Spalten gebracht
    /// und auf <paramref name="width"/> skaliert; ohne verwertbares Grid gleichmässige Spalten.</summary>
    private static double[] ColumnWidths(XmlElement tbl, int count, double width)
    {
        XmlElement grid = Child(tbl, StringTable.Ta());
        if (grid != null)
        {
            // Entries that are unparsable or not positive count as 0 width.
            List<double> w = Children(grid).Where(c => Local(c) == StringTable.IK()).Select(c => int.TryParse(Attr(c, StringTable.hm()), out int t) && t > 0 ? t / TwipsPerPoint : 0).ToList();
            // A short grid is padded with its last width, or with 1.0 when it is empty; a long
            // grid is cut down to count.
            while (w.Count < count)
                w.Add(w.Count > 0 ? w[w.Count - 1] : 1.0);
            if (w.Count > count)
                w = w.Take(count).ToList();
            double sum = w.Sum();
            // Widths are scaled to fill the width, so the unit divisor cancels out. Example: grid
            // 2000 and 1000 with count 3 becomes 2000, 1000, 1000, and with width 450 gives 225,
            // 112.5, 112.5.
            if (sum > 0)
                return [.. w.Select(v => v / sum * width)];
        }
        // When the grid is missing or every entry is 0, the columns get equal widths.
        return [.. Enumerable.Repeat(width / count, count)];
    }

    private static string CellText(XmlElement p)
    {
        StringBuilder sb = new StringBuilder();
        // Searches all descendants named sf, not just direct children, keeps those whose local
        // name is CS, and joins their text with no separator.
        foreach (object node in p.GetElementsByTagName(StringTable.sf()))
            if (node is XmlElement e && Local(e) == StringTable.CS())
                _ = sb.Append(e.InnerText);
        return sb.ToString();
    }

    /// <summary>Setzt verankerte Bilder eines Absatzes in das Dokument; true, wenn mindestens eines eingefügt wurde.</summary>
    private static bool AddAnchoredImages(ReadContext p, XmlElement q)
    {
        bool added = false;
        // A drawing is skipped unless its local name matches, it has a blip, it is anchored and it
        // is not nested inside the paragraph.
        foreach (XmlElement drawing in Descendants(q))
        {
            if (Local(drawing) != StringTable.Ln())
                continue;
            XmlElement blip = BlipOf(drawing);
            XmlElement extent = Descendant(drawing, StringTable.TB());
            if (IsNested(drawing, q) || blip == null || !IsAnchored(drawing))
                continue;
            (byte[] Data, string Name)? image = TryRelationshipImage(p, blip);
            // Drawings whose relationship image cannot be loaded are skipped without adding a
            // finding.
            if (!image.HasValue)
                continue;
            (byte[] data, string name) = image.Value;
            (double imageWidth, double imageHeight) = ExtentPt(extent);
            try
            {
                // The image is fitted with ImageFit.Contain into the extent size.
                p.Document.Image(data, imageWidth, imageHeight, ImageFit.Contain, StringTable.Tb(), null);
                added = true;
            }
            catch (Exception ex) when (ex is ArgumentException || ex is NotSupportedException)
            {
                // A rejected image adds a warning naming it, and the loop goes on with the next
                // drawing.
                p.Findings.Add(DocxFindingSeverity.Warning, StringTable.TC(), StringTable.Tc() + name + StringTable.TD());
            }
        }
        // True if at least one image was placed.
        return added;
    }
}
