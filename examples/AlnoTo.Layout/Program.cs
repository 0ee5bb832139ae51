/*
 * Runs one layout job, chosen by the first argument, and prints what the library produced as text.
 * Most jobs build a LayoutDocument or FlowDocument, render it to page scenes and pass each scene
 * through SzenenAbspieler.Spiele to get a display list whose elements are printed or counted by
 * type. The flow and export jobs share Bericht.Aus, which turns a small line format into a
 * FlowDocument. Bericht.Durchlaufe lays that document out in several passes through Aufzeichnung,
 * which records every page as a scene. Jobs supplies the sample frames, shapes, points and style
 * catalog. A job that finishes returns 0, and a usage error or unknown job returns 2.
 */
using System.Globalization;
using AlnoTo.Fonts;
using AlnoTo.Grafik;
using AlnoTo.Layout;
using AlnoTo.Text.Hyphenation;

// dotnet run --project examples/AlnoTo.Layout -- JOB INPUT...
// INPUT is a text or the name of a file holding it.
if (args.Length < 2)
{
    // Every job reads args[1], so fewer than two arguments print the usage text and exit with 2.
    Console.Error.WriteLine("JOB: flow FILE | frames TEXT [IMAGE] | text TEXT [WIDTH] | styles TEXT | graphics \"X Y X Y ...\" \"X Y X Y ...\" | nav TEXT | print \"WIDTHmm HEIGHTmm SPINEmm\" | units 12mm | export FILE");
    Console.Error.WriteLine("flow: '# ' heading, '- ' list item, '| a | b |' table row, 'text :: note' paragraph with footnote,");
    Console.Error.WriteLine("      '@ term' index entry on the block before, '[toc]' table of contents, anything else a paragraph");
    return 2;
}
// Parsing and formatting use the invariant culture, so "12.5" is read and written the same way on
// any machine.
var inv = CultureInfo.InvariantCulture;
// If the argument names an existing file, its contents are read; otherwise the argument itself is
// used, with a literal backslash-n turned into a newline so that one shell argument can hold
// several lines, e.g. "a\nb" becomes two lines.
string Text(string s) => File.Exists(s) ? File.ReadAllText(s) : s.Replace("\\n", "\n");
// Formats with at most one decimal: 12.34 becomes "12.3" and 12.0 becomes "12".
string Z(double d) => d.ToString("0.#", inv);

switch (args[0])
{
    case "flow":
    {
        var flow = Bericht.Aus(Text(args[1]));
        var index = new IndexCollector();
        var seiten = Bericht.Durchlaufe(flow, index, out var report);
        Console.WriteLine($"{seiten.Count} pages, overflow {report.Overflows.Count}");
        for (int i = 0; i < seiten.Count; i++)
        {
            // Text elements are printed one per line with x, baseline and size; every other
            // element kind is only counted, grouped by its type name.
            var liste = SzenenAbspieler.Spiele(seiten[i]);
            Console.WriteLine($"page {i + 1} ({Z(liste.Breite)} x {Z(liste.Hoehe)}): {liste.Elemente.Count} elements");
            foreach (var e in liste.Elemente)
            {
                if (e is AnzeigeText t)
                    Console.WriteLine($"  text  {Z(t.X),6} {Z(t.Grundlinie),6} {Z(t.Groesse),4}  {t.Text}");
            }
            foreach (var e in liste.Elemente.Where(e => e is not AnzeigeText).GroupBy(e => e.GetType().Name))
                Console.WriteLine($"  {e.Key} x{e.Count()}");
        }
        // The page formatter turns zero-based page indexes into one-based numbers, so index 0
        // prints as "1"; the second callback gives 0 for every page.
        var register = index.Build(p => (p + 1).ToString(inv), p => 0);
        foreach (var eintrag in register.Entries)
            Console.WriteLine($"index {eintrag.Text}: {eintrag.FormattedPages}");
        return 0;
    }
    case "frames":
    {
        string text = Text(args[1]);
        // The image frame is added only when a second argument names an image file, whose bytes
        // are read here.
        var rahmen = Jobs.Rahmen(text, args.Length > 2 ? File.ReadAllBytes(args[2]) : null);
        foreach (var (art, rahmenObjekt) in rahmen)
        {
            // A local copy is needed because the connector case swaps in a different object and a
            // foreach variable cannot be reassigned.
            var objekt = rahmenObjekt;
            // Each frame kind is tried on its own, so an exception in one is printed with its
            // type, message and first stack line, and the remaining kinds still run.
            try
            {
                // A fresh document with a single A5 page per kind keeps the element counts of
                // different kinds apart.
                var dokument = new LayoutDocument();
                var seite = dokument.AddPage(PageSize.A5);
                if (art == "connector")
                {
                    // A connector joins two named frames of its page.
                    seite.Add(new ShapeFrame(ShapeKind.Rectangle) { X = 40, Y = 300, FrameSize = new Size(60, 40), FrameName = "a" });
                    seite.Add(new ShapeFrame(ShapeKind.Ellipse) { X = 200, Y = 400, FrameSize = new Size(60, 40), FrameName = "b" });
                    // The placeholder group from Jobs.Rahmen is replaced here by a connector; its
                    // SourceName and TargetName match the FrameName values "a" and "b" of the two
                    // shapes added just above.
                    objekt = new ConnectorFrame { SourceName = "a", TargetName = "b" };
                }
                seite.Add(objekt);
                var liste = SzenenAbspieler.Spiele(dokument.RenderSzenen()[0]);
                var arten = liste.Elemente.GroupBy(e => e.GetType().Name).Select(g => $"{g.Key} x{g.Count()}");
                var texte = liste.Elemente.OfType<AnzeigeText>().Select(t => t.Text);
                Console.WriteLine($"{art}: {string.Join(", ", arten)} | {string.Join(" ", texte)}");
            }
            catch (Exception e)
            {
                // StackTrace can be null; the null-conditional then yields null and nothing is
                // printed after "at".
                Console.WriteLine($"{art}: failed ({e.GetType().Name}: {e.Message}) at {e.StackTrace?.Split('\n')[0].Trim()}");
            }
        }
        return 0;
    }
    case "text":
    {
        string text = Text(args[1]);
        // The width defaults to 120 when no second argument is given.
        double breite = args.Length > 2 ? double.Parse(args[2], inv) : 120;
        // The hyphenation dictionary is read from a fixed system path; if that file is missing,
        // ReadAllBytes throws and, with no catch in this job, the program ends with that
        // exception.
        var trenner = Hyphenator.FromHunspellDic(File.ReadAllBytes("/usr/share/hyphen/hyph_de_DE.dic"));
        var getrennt = trenner.HyphenateText(text);
        // Widths are measured in Helvetica at 10 pt, the same size both text styles below use.
        Func<string, double> mass = w => Standard14Fonts.Measure(StandardFont.Helvetica, w, 10);
        // Both runs lay out the same hyphenated text and differ only in OptimalLineBreaking.
        foreach (var (name, stil) in new[] { ("greedy", new TextStyle(FontSize: 10)), ("optimal", new TextStyle(FontSize: 10) { OptimalLineBreaking = true }) })
        {
            var satz = TextLayout.Layout(getrennt, 0, 500, breite, 500, stil, mass);
            Console.WriteLine($"{name}: {satz.LineCount} lines");
            // Words that share a baseline form one printed line.
            foreach (var zeile in satz.Words.GroupBy(w => w.Baseline))
                Console.WriteLine("  " + string.Join(" ", zeile.Select(w => w.Text)));
        }
        // The Knuth-Plass breaker gets the unhyphenated words split at spaces, their measured
        // widths and the width of one space, and the result is printed as words per line.
        var woerter = text.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        var zeilen = KnuthPlassLineBreaker.Break(woerter.Select(mass).ToArray(), mass(" "), breite);
        Console.WriteLine($"knuth-plass words per line: {string.Join(" ", zeilen)}");
        return 0;
    }
    case "styles":
    {
        var katalog = Jobs.Katalog();
        var flow = new FlowDocument(PageSize.A5);
        flow.UseStyles(katalog);
        // Empty lines are dropped first, so the first non-empty line becomes the level-1 "Titel"
        // heading and every later line a "Text" paragraph.
        foreach (var (absatz, i) in Text(args[1]).Split('\n', StringSplitOptions.RemoveEmptyEntries).Select((a, i) => (a, i)))
        {
            if (i == 0) flow.Heading(absatz, 1, "Titel");
            else flow.Paragraph(absatz, "Text");
        }
        var stil = katalog.Resolve("Titel").Style;
        Console.WriteLine($"Titel: {stil.Font} {Z(stil.FontSize)}pt, Text: {katalog.Resolve("Text").Style.Font} {Z(katalog.Resolve("Text").Style.FontSize)}pt");
        foreach (var bericht in flow.StyleOverrides) Console.WriteLine($"used {bericht}");
        // Only the first page of the built document is printed, with each text element's font,
        // size and text.
        var dokument = flow.BuildDocument(out _, out _);
        foreach (var t in SzenenAbspieler.Spiele(dokument.RenderSzenen()[0]).Elemente.OfType<AnzeigeText>())
            Console.WriteLine($"  {t.Standard} {Z(t.Groesse)} {t.Text}");
        return 0;
    }
    case "graphics":
    {
        var a = Jobs.Punkte(args[1]);
        // Without a second point list the first list is used twice, so every operation combines
        // the polygon with itself.
        var b = Jobs.Punkte(args.Length > 2 ? args[2] : args[1]);
        foreach (var op in Enum.GetValues<PathfinderOperation>())
        {
            var teile = Pathfinder.Combine(a, b, op);
            Console.WriteLine($"{op}: {teile.Count} contours: " + string.Join(" | ", teile.Select(t => string.Join(" ", t.Select(p => $"{Z(p.X)},{Z(p.Y)}")))));
        }
        // Offsets polygon a by 5 points and prints the resulting points.
        var versatz = PathOffset.Offset(a, true, 5);
        Console.WriteLine($"offset 5: " + string.Join(" ", versatz.Select(p => $"{Z(p.X)},{Z(p.Y)}")));
        foreach (var (art, objekt) in Jobs.Grafik(a))
        {
            var dokument = new LayoutDocument();
            dokument.AddPage(PageSize.A6).Add(objekt);
            var liste = SzenenAbspieler.Spiele(dokument.RenderSzenen()[0]);
            Console.WriteLine($"{art}: {string.Join(", ", liste.Elemente.GroupBy(e => e.GetType().Name).Select(g => $"{g.Key} x{g.Count()}"))}"
                + string.Concat(liste.Elemente.Select(e => e.Stil.FuellVerlauf is { } v ? $" | {v}" : e.Stil.FuellMuster is { } m ? $" | pattern {Z(m.Breite)}x{Z(m.Hoehe)} cell {m.Zelle.Count}" : "")));
        }
        return 0;
    }
    case "nav":
    {
        // GenerateOutline makes the headings produce the bookmarks printed below.
        var flow = new FlowDocument(PageSize.A6) { GenerateOutline = true };
        var kapitel = Text(args[1]).Split('\n', StringSplitOptions.RemoveEmptyEntries);
        foreach (var (zeile, i) in kapitel.Select((z, i) => (z, i)))
        {
            // A page break before every line but the first gives each chapter its own page.
            if (i > 0) flow.PageBreak();
            flow.Heading(zeile, 1).CrossReferenceTarget($"k{i}").Paragraph(zeile + " (Kapiteltext)");
            // The modulo wraps the last chapter's reference back to the first: with 3 chapters,
            // chapter 2 refers to "k0".
            flow.CrossReference("weiter auf Seite ", $"k{(i + 1) % kapitel.Length}");
        }
        flow.AddPageLabelRange(0, PageLabelStyle.LowercaseRoman);
        // Cross-reference pages settle over passes, as in a PDF host.
        var ziele = new Dictionary<string, int>(StringComparer.Ordinal);
        LayoutDocument dokument;
        SzenenAusgabe ausgabe;
        // Each pass builds with the pages found in the previous pass, collects where every target
        // actually landed, and stops when the two agree or the pass limit is reached; dokument and
        // ausgabe keep the last pass for printing.
        for (int durchlauf = 0; ; durchlauf++)
        {
            // Assigned before each build, so the build sees the target pages collected in the
            // previous pass, starting from an empty map.
            flow._crossReferencePages = ziele;
            dokument = flow.BuildDocument(out _, out _);
            var sammler = new CrossReferenceCollector();
            ausgabe = new SzenenAusgabe(dokument.Fonts, PageBleed.None, PageBleed.None);
            dokument.Durchlaufe(ausgabe, out _, null, null, crossReferences: sammler);
            if (FlowDocument.SamePages(ziele, sammler.PagesByName) || durchlauf >= FlowDocument.MaxCrossReferencePasses) break;
            ziele = new Dictionary<string, int>(sammler.PagesByName, StringComparer.Ordinal);
        }
        var folge = ausgabe.Folge;
        foreach (var l in folge.Lesezeichen) Console.WriteLine($"bookmark {l.Titel} -> page {l.Seite + 1}");
        for (int i = 0; i < folge.Count; i++)
            Console.WriteLine($"page {i + 1} label {dokument.PageLabel(i)}: {string.Join(" ", SzenenAbspieler.Spiele(folge[i]).Elemente.OfType<AnzeigeText>().Select(t => t.Text))}");
        return 0;
    }
    case "print":
    {
        // Reads width, height and spine as unit notations converted to points, e.g. "148mm 210mm
        // 12mm"; fewer than three values make the indexing below throw.
        var z = Text(args[1]).Split(' ', StringSplitOptions.RemoveEmptyEntries).Select(t => UnitNotation.Parse(t).Points).ToArray();
        // The spine is converted back from points to millimetres for this argument, and the bleed
        // is 3 mm on every side.
        var umschlag = CoverLayout.Create(new PageSize(z[0], z[1]), UnitConverter.Convert(z[2], LengthUnit.Points, LengthUnit.Millimeters),
            CoverLayoutVariant.OuterAndInnerSheet, PageBleed.Uniform(3, LengthUnit.Millimeters));
        foreach (var p in umschlag.Panels) Console.WriteLine($"{p.Panel} page {p.PageIndex}: {Z(p.X)},{Z(p.Y)} {Z(p.Width)}x{Z(p.Height)}");
        foreach (var s in umschlag.PageSizes) Console.WriteLine($"sheet {Z(s.WidthPoints)} x {Z(s.HeightPoints)} pt");
        foreach (var linie in umschlag.CreaseLines())
            Console.WriteLine($"crease {linie.DieLine.Kind}: {string.Join(" ", linie.Points.Select(p => $"{Z(p.X)},{Z(p.Y)}"))}");
        // A cut line around the whole cover page, starting at the origin.
        var schnitt = DieLineShape.Rectangle(DieLine.Cut(), 0, 0, z[0], z[1]);
        Console.WriteLine($"cut {Z(schnitt.DieLine.LineWidthPoints)}pt: {string.Join(" ", schnitt.Points.Select(p => $"{Z(p.X)},{Z(p.Y)}"))}");
        var dokument = new LayoutDocument();
        var seite = dokument.AddPage(new PageSize(z[0], z[1]));
        seite.Add(new TextFrame("Rand") { X = 10, Y = 10, FrameSize = new Size(50, 20), FrameName = "rand" });
        // The page with its one text frame is refit to a page twice as wide using the Scale rule,
        // and the new position and size of each object are printed.
        var neu = LiquidLayout.Apply(seite, new PageSize(z[0] * 2, z[1]), LiquidLayoutRule.Scale);
        foreach (var o in neu.Objects) Console.WriteLine($"liquid {o.FrameName}: {Z(o.X)},{Z(o.Y)} {Z(o.FrameSize.Width)}x{Z(o.FrameSize.Height)}");
        return 0;
    }
    case "units":
    {
        var wert = UnitNotation.Parse(Text(args[1]));
        Console.WriteLine($"{Text(args[1])} = {Z(wert.Points)} pt ({wert.Unit})");
        // For every unit, the value is taken from points into the input's own unit and then
        // converted to the target unit; TryFormat supplies the notation or "(no notation)" when it
        // fails.
        foreach (var nach in Enum.GetValues<LengthUnit>())
            Console.WriteLine($"  {nach}: {UnitConverter.Convert(UnitConverter.FromPoints(wert.Points, wert.Unit), wert.Unit, nach).ToString("0.####", inv)} = {(UnitNotation.TryFormat(wert.Points, nach, out var notiert) ? notiert : "(no notation)")}");
        return 0;
    }
    case "export":
    {
        var flow = Bericht.Aus(Text(args[1]));
        // Export uses the same line format as the flow job; item kinds without a case below print
        // only their type name.
        var export = LayoutContentExport.FromFlow(flow);
        Console.WriteLine($"{export.Items.Count} items");
        foreach (var item in export.Items)
            Console.WriteLine(item switch
            {
                FlowHeadingItem h => $"heading {h.Level}: {h.Text}",
                FlowParagraphItem p => $"paragraph: {string.Concat(p.Runs.Select(r => r.Text))}",
                FlowListItem l => $"list ordered={l.Ordered}: {string.Join(" / ", l.Items)}",
                FlowTableItem t => $"table {t.Rows}x{t.Columns}: {string.Join(" / ", t.Cells.Select(c => string.Concat(c.Runs.Select(r => r.Text))))}",
                _ => item.GetType().Name,
            });
        return 0;
    }
    default:
        Console.Error.WriteLine($"unknown job {args[0]}");
        return 2;
}

/// <summary>Frames, styles and shapes for the jobs.</summary>
static class Jobs
{
    /// <summary>
    /// Builds one sample object per frame kind, each given the same text; Setze places it at (40,
    /// 300) with 200 x 100 unless other sizes are passed, while inner frames keep their own sizes.
    /// The connector entry is only a placeholder group that the frames job replaces.
    /// </summary>
    public static List<(string, LayoutObject)> Rahmen(string text, byte[]? bild)
    {
        var stil = new TextStyle(FontSize: 10);
        // Setze changes the object in place and returns it, so it can wrap a constructor inside
        // the list initializer.
        LayoutObject Setze(LayoutObject o, double w = 200, double h = 100) { o.X = 40; o.Y = 300; o.FrameSize = new Size(w, h); return o; }
        var liste = new List<(string, LayoutObject)>
        {
            ("text", Setze(new TextFrame(text, stil))),
            ("box", Setze(new BoxFrame().Add(new TextFrame(text, stil) { FrameSize = new Size(180, 40) }))),
            ("shape", Setze(new ShapeFrame(ShapeKind.Ellipse))),
            ("table", Setze(new TableFrame([100, 100]).AddRow(TableCell.Text(text), TableCell.Text("2")))),
            ("list", Setze(new ListFrame(ListMarker.Decimal, stil).AddItem(text).AddItem("zwei"))),
            ("columns", Setze(new ColumnsFrame(2, 10).Add(new TextFrame(text + " " + text, stil)))),
            ("grid", Setze(new GridFrame([GridTrack.Fraction(), GridTrack.Fixed(50)]).Add(new TextFrame(text, stil)).Add(new TextFrame("B", stil)))),
            ("flex", Setze(new FlexFrame().Add(new TextFrame(text, stil) { FrameSize = new Size(90, 20) }).Add(new TextFrame("B", stil) { FrameSize = new Size(20, 20) }))),
            ("group", Setze(new ObjectGroup().Add(new TextFrame(text, stil) { FrameSize = new Size(100, 20) }))),
            ("textpath", Setze(new TextPathFrame(text, [(0, 0), (100, 50), (200, 0)]))),
            ("dropcap", Setze(new DropCapFrame(text + " " + text + " " + text, new DropCap(2), stil))),
            ("rotated", Setze(new RotatedFrame(text, stil, true), 40, 200)),
            ("pagenumber", Setze(new PageNumberFrame("Seite {page}", stil))),
            ("connector", new ObjectGroup { X = 40, Y = 200, FrameSize = new Size(300, 200) }),
            ("conditional", Setze(new ConditionalFrame(new TextFrame(text, stil)))),
            ("chart", Setze(Diagramm(text))),
        };
        if (bild is not null) liste.Add(("image", Setze(new ImageFrame(bild))));
        return liste;
    }

    /// <summary>
    /// A bar chart titled with the text, with categories A and B and one series holding 3 and 5.
    /// </summary>
    static ChartFrame Diagramm(string text)
    {
        var diagramm = new ChartFrame(ChartKind.Bar) { Title = text };
        diagramm.Categories.Add("A");
        diagramm.Categories.Add("B");
        diagramm.AddSeries("Reihe", [3, 5]);
        return diagramm;
    }

    public static List<(string, LayoutObject)> Grafik(IReadOnlyList<(double X, double Y)> punkte)
    {
        // Each sample shape sits at (20, 100) with 150 x 100 before the callback sets its fill or
        // effect.
        ShapeFrame Form(ShapeKind art, Action<ShapeFrame> setze)
        {
            var form = new ShapeFrame(art) { X = 20, Y = 100, FrameSize = new Size(150, 100) };
            setze(form);
            return form;
        }
        return
        [
            ("linear gradient", Form(ShapeKind.Rectangle, f => f.FillGradient = FrameGradient.Linear(0, 0, 1, 0, Farbraum.Rgb, [new ColorStop(0, [1, 0, 0]), new ColorStop(1, [0, 0, 1])]))),
            ("radial gradient", Form(ShapeKind.Ellipse, f => f.FillGradient = FrameGradient.Radial(0.5, 0.5, 0.5, Farbraum.Rgb, [new ColorStop(0, [1, 1, 0]), new ColorStop(1, [0, 0.5, 0])]))),
            ("tiling pattern", Form(ShapeKind.Rectangle, f => f.FillPattern = TilingPattern.Create(10, 10, z => z.Rectangle(0, 0, 5, 5).Fill()))),
            ("hatch", Form(ShapeKind.Rectangle, f => f.FillHatch = new ShapeHatch([45], 6, [0, 0, 0]))),
            ("glow", Form(ShapeKind.Ellipse, f => { f.FillColor = [0.2, 0.4, 0.8]; f.Glow = new GlowEffect(color: [1, 0.8, 0]); })),
            ("polygon", Form(ShapeKind.Polygon, f => f.Points = punkte)),
        ];
    }

    public static List<(double X, double Y)> Punkte(string text)
    {
        // Numbers may be separated by spaces or commas and are parsed in the invariant culture.
        var z = text.Split([' ', ','], StringSplitOptions.RemoveEmptyEntries).Select(t => double.Parse(t, CultureInfo.InvariantCulture)).ToArray();
        // Consecutive numbers form points; integer division drops an odd last value, so "0 0 10 0
        // 10" gives (0,0) and (10,0).
        return [.. Enumerable.Range(0, z.Length / 2).Select(i => (z[2 * i], z[2 * i + 1]))];
    }

    public static StyleCatalog Katalog()
    {
        var katalog = new StyleCatalog();
        // "Text" is defined first because "Titel" names it as its base.
        katalog.DefineParagraphStyle("Text", Absatz(StandardFont.TimesRoman, 10, null));
        // The with expression copies the built style and only sets NextStyle, so paragraphs after
        // a title fall back to "Text".
        katalog.DefineParagraphStyle("Titel", Absatz(StandardFont.HelveticaBold, 16, "Text") with { NextStyle = "Text" });
        return katalog;
    }

    static ParagraphStyle Absatz(StandardFont schrift, double groesse, string? basis) => new()
    {
        BasedOn = basis, NextStyle = null, NestedStyles = null,
        Font = schrift, FontSize = groesse, Color = default, EmbeddedFont = default, FontName = default, Rise = default,
        RenderMode = default, HorizontalScaling = default, Casing = default, SmallCapsScale = default, Tracking = default,
        OpenTypeFeatures = default, Underline = default, GrepStyles = null, KeepTogether = default, KeepWithNext = default, List = default,
    };
}

/// <summary>Builds a FlowDocument report from a small line format and records its pages.</summary>
static class Bericht
{
    /// <summary>
    /// Parses the report format line by line: consecutive "|" lines collect into one table,
    /// consecutive "- " lines into one list, and any other line first closes whatever is still
    /// open.
    /// </summary>
    public static FlowDocument Aus(string text)
    {
        var flow = new FlowDocument(PageSize.A5);
        flow.Title = "Bericht";
        List<string[]>? tabelle = null;
        List<string>? liste = null;
        // Writes a pending table and then a pending list into the flow and clears both, so each is
        // emitted once.
        void Schliesse()
        {
            if (tabelle is not null)
            {
                // The widest row sets the column count, columns share the content width equally,
                // and short rows are padded with empty cells: "| a | b |" followed by "| c |"
                // gives two columns, the second row being "c" and "".
                int spalten = tabelle.Max(r => r.Length);
                var tafel = new TableFrame(Enumerable.Repeat(flow.ContentWidth / spalten, spalten).ToArray());
                foreach (var reihe in tabelle)
                    tafel.AddRow(Enumerable.Range(0, spalten).Select(i => TableCell.Text(i < reihe.Length ? reihe[i] : "")).ToArray());
                flow.Table(tafel);
                tabelle = null;
            }
            if (liste is not null)
            {
                flow.List(liste, ListMarker.Decimal);
                liste = null;
            }
        }
        foreach (var roh in text.Split('\n'))
        {
            // Removing a trailing carriage return lets text with CRLF line ends parse like LF
            // text.
            var zeile = roh.TrimEnd('\r');
            if (zeile.StartsWith('|'))
            {
                // A table line ends an open list, and a list line below ends an open table, so
                // switching between them keeps their order in the flow.
                if (liste is not null) Schliesse();
                (tabelle ??= []).Add(zeile.Trim('|').Split('|').Select(z => z.Trim()).ToArray());
                continue;
            }
            if (zeile.StartsWith("- "))
            {
                if (tabelle is not null) Schliesse();
                (liste ??= []).Add(zeile[2..]);
                continue;
            }
            Schliesse();
            // A blank line only closes open blocks and adds nothing itself.
            if (zeile.Length == 0) continue;
            if (zeile.StartsWith('#'))
            {
                // The number of leading '#' characters is the level: "## Teil" becomes level 2
                // with text "Teil".
                int ebene = zeile.TakeWhile(c => c == '#').Count();
                flow.Heading(zeile[ebene..].Trim(), ebene);
            }
            else if (zeile.StartsWith("@ ")) flow.AddIndexEntry(zeile[2..].Trim());
            else if (zeile == "[toc]") flow.TableOfContents();
            else if (zeile.Contains(" :: "))
            {
                // Splits at the first " :: " only, so the footnote may itself contain " :: ".
                var teile = zeile.Split(" :: ", 2);
                flow.Footnote(teile[0], teile[1]);
            }
            else flow.Paragraph(zeile);
        }
        Schliesse();
        // The header draws the title in Helvetica bold 9 at x 40, 30 points below the top of an A5
        // page.
        flow.Header((zf, seite, anzahl) => zf.DrawText(flow.Title, 40, PageSize.A5.HeightPoints - 30, StandardFont.HelveticaBold, 9, null));
        flow.PageNumbers("Seite {page} von {total}");
        return flow;
    }

    /// <summary>
    /// Lays the report out as a PDF host does: passes until the contents-list pages settle, one
    /// pass collecting the footnotes per page, and the final pass drawing them in the page foot.
    /// </summary>
    public static IReadOnlyList<Seitenszene> Durchlaufe(FlowDocument flow, IndexCollector index, out LayoutReport report)
    {
        var seiten = new Dictionary<string, int>(StringComparer.Ordinal);
        // Each probe pass builds with the current contents-list pages, records the headings' first
        // pages and compares them with the pages used; at most MaxCrossReferencePasses + 1 passes
        // run, ending early once they agree.
        for (int durchlauf = 0; durchlauf <= FlowDocument.MaxCrossReferencePasses; durchlauf++)
        {
            flow._tocPages = seiten;
            var probe = flow.BuildDocument(out var probeNachlauf, out _);
            var ueberschriften = new OutlineCollector();
            probe.Durchlaufe(new Aufzeichnung(probe.Fonts), out _, probeNachlauf, null, headingPages: ueberschriften);
            var gefunden = FlowDocument.FirstOccurrencePages(ueberschriften.FlatEntries());
            bool gleich = FlowDocument.SamePages(seiten, gefunden);
            seiten = gefunden;
            if (gleich) break;
        }
        // The settled pages are set again for the two builds below, which both need them.
        flow._tocPages = seiten;
        // The first build only collects footnotes per page; the second build draws the pages with
        // those footnotes composed into its per-page pass and the index entries collected.
        var erster = flow.BuildDocument(out var nachlauf, out _);
        var fussnoten = new FootnoteCollector();
        erster.Durchlaufe(new Aufzeichnung(erster.Fonts), out _, nachlauf, null, footnotes: fussnoten);
        var dokument = flow.BuildDocument(out var zweiterNachlauf, out _);
        var ausgabe = new Aufzeichnung(dokument.Fonts);
        dokument.Durchlaufe(ausgabe, out report, flow.ComposeFootnotePostPass(zweiterNachlauf, fussnoten.ByPage()), index);
        // Cleared afterwards so later builds of this flow no longer see these contents-list pages.
        flow._tocPages = null;
        return ausgabe.Szenen;
    }
}

/// <summary>
/// Host output that records each page on the part's recording canvas and, like a PDF output,
/// draws the per-page pass (header, footer, page numbers, footnotes) onto it.
/// </summary>
sealed class Aufzeichnung(FontLibrary schriften) : IDokumentAusgabe
{
    /// <summary>
    /// Canvases are kept in creation order; _folge is an optional page order given through
    /// Seitenfolge.
    /// </summary>
    private readonly List<AufzeichnendeZeichenflaeche> _seiten = [];
    private int[]? _folge;

    /// <summary>
    /// With an order set, scenes come out in that order, e.g. [1, 0] returns the second created
    /// page first.
    /// </summary>
    public IReadOnlyList<Seitenszene> Szenen => [.. (_folge is null ? _seiten : _folge.Select(i => _seiten[i])).Select(s => s.Szene)];
    public PageBleed StandardAnschnitt => PageBleed.None;
    public PageBleed StandardMontage => PageBleed.None;
    public StructureElement Strukturwurzel => null!;

    /// <summary>
    /// Only the size is used for the new recording canvas; bleed, slug, rotation and the spread
    /// flag are not stored.
    /// </summary>
    public IZeichenflaeche NeueSeite(PageSize groesse, PageBleed anschnitt, PageBleed montage, int drehung, bool druckbogen)
    {
        var seite = new AufzeichnendeZeichenflaeche(groesse, schriften);
        _seiten.Add(seite);
        return seite;
    }

    public void Seitenfolge(int[] folge) => _folge = folge;

    public void NachJederSeite(Action<IZeichenflaeche, int, int> rueckruf, int[]? folge, bool getaggt)
    {
        int anzahl = _seiten.Count;
        // The callback receives the canvas chosen by the order but the position i and the total
        // count: with order [2, 0, 1], i = 0 draws onto the third created page.
        for (int i = 0; i < anzahl; i++) rueckruf(_seiten[folge == null ? i : folge[i]], i, anzahl);
    }

    /// <summary>
    /// Bookmarks, finishing and named destinations are accepted and not recorded.
    /// </summary>
    public void Lesezeichen(OutlineItem wurzel) { }
    public void Abschliessen() { }
    public void BenanntesZiel(string name, int seite, double x, double oben) { }
}
