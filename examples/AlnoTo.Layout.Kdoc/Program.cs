/*
 * Builds, saves, loads and compares documents in the KDOC package format. Beispiel.Dokument builds
 * a sample layout and style catalog from text. KdocFolder and KdocSerializer write it as named
 * parts or read it back. Beispiel.Beschreibe prints a model as plain text, so two models compare
 * by their description strings. Loader refusals and unavailable features are reported with exit
 * code 1, and unmatched jobs fall out of the switch to the usage error with code 2.
 */
using System.Globalization;
using AlnoTo.Fonts;
using AlnoTo.Layout;
using AlnoTo.Layout.Kdoc;

// dotnet run --project examples/AlnoTo.Layout.Kdoc -- JOB INPUT...
// INPUT is a text or the name of a file holding it; DIR is a KDOC package folder.
if (args.Length < 2)
{
    Console.Error.WriteLine("JOB: save TEXT DIR | load DIR | roundtrip TEXT | check DIR | version DIR | encrypt TEXT FILE PASSWORD | decrypt FILE PASSWORD");
    Console.Error.WriteLine("save/roundtrip: the first line of TEXT is the title, each further line a page with a text frame, a shape, a table and a list");
    return 2;
}
// An existing file path is read as it is. Otherwise a literal backslash-n in the argument becomes
// a newline, so multi-line text fits on one command line.
string Text(string s) => File.Exists(s) ? File.ReadAllText(s) : s.Replace("\\n", "\n");

try
{
    switch (args[0])
    {
        case "save":
        {
            var dokument = Beispiel.Dokument(Text(args[1]));
            KdocFolder.Save(dokument, args[2]);
            // Ordinal ordering keeps the listing the same on every run and under every culture.
            foreach (var datei in Directory.GetFiles(args[2], "*", SearchOption.AllDirectories).Order(StringComparer.Ordinal))
                Console.WriteLine($"{Path.GetRelativePath(args[2], datei)}  {new FileInfo(datei).Length} bytes");
            return 0;
        }
        case "load":
        {
            var dokument = KdocFolder.Load(args[1]);
            Beispiel.Beschreibe(dokument, Console.Out);
            // Findings from the load report are printed even when loading succeeded.
            foreach (var fund in dokument.LoadReport.Findings) Console.WriteLine($"  {fund}");
            return 0;
        }
        case "roundtrip":
        {
            var dokument = Beispiel.Dokument(Text(args[1]));
            // Write, read, write again. The description of the original is compared with that of
            // the loaded model, and the part texts of the first write with those of the second.
            var teile = KdocSerializer.Write(dokument);
            var geladen = KdocSerializer.Read(teile);
            var wieder = KdocSerializer.Write(geladen);
            var vorher = new StringWriter();
            var nachher = new StringWriter();
            Beispiel.Beschreibe(dokument, vorher);
            Beispiel.Beschreibe(geladen, nachher);
            Console.Write(nachher);
            // The union of keys makes a part present in only one write count as different, just
            // like a part whose text changed.
            var anders = teile.Texts.Keys.Union(wieder.Texts.Keys).Order(StringComparer.Ordinal)
                .Where(k => !teile.Texts.TryGetValue(k, out var a) || !wieder.Texts.TryGetValue(k, out var b) || a != b).ToList();
            Console.WriteLine($"parts: {string.Join(", ", teile.Texts.Keys.Order(StringComparer.Ordinal))}");
            Console.WriteLine(vorher.ToString() == nachher.ToString() ? "model: same after load" : "model: DIFFERS after load");
            Console.WriteLine(anders.Count == 0 ? "parts: same when written again" : $"parts: differ when written again: {string.Join(", ", anders)}");
            // Exit code 0 only when both the model and the parts survive the round trip unchanged.
            return anders.Count == 0 && vorher.ToString() == nachher.ToString() ? 0 : 1;
        }
        case "check":
        {
            var teile = KdocFolder.ReadParts(args[1]);
            // The version is peeked before the full read and printed as "?" when PeekVersion
            // returns null.
            Console.WriteLine($"version {KdocSerializer.PeekVersion(teile)?.ToString(CultureInfo.InvariantCulture) ?? "?"}, {teile.Texts.Count} parts, {teile.Resources.Count} resources");
            var dokument = KdocSerializer.Read(teile);
            Console.WriteLine($"valid: {dokument.Layout.Pages.Count} pages");
            return 0;
        }
        case "encrypt":
            // Needs a KdocVerschluesselung registered through KdocVerschluesselung.Melde.
            KdocFolder.SaveEncrypted(Beispiel.Dokument(Text(args[1])), args[2], args[3]);
            Console.WriteLine($"{args[2]}: {new FileInfo(args[2]).Length} bytes");
            return 0;
        case "decrypt":
            Beispiel.Beschreibe(KdocFolder.LoadEncrypted(args[1], args[2]), Console.Out);
            return 0;
        case "version":
            Console.WriteLine(KdocFolder.ReadVersion(args[1]));
            return 0;
    }
}
catch (NotSupportedException e)
{
    Console.WriteLine($"not available: {e.Message}");
    return 1;
}
catch (KdocException e)
{
    Console.WriteLine($"refused: {e.Message}");
    foreach (var fund in e.Report?.Findings ?? []) Console.WriteLine($"  {fund}");
    return 1;
}
Console.Error.WriteLine($"unknown job {args[0]}");
return 2;

/// <summary>Builds the sample document and describes a loaded one.</summary>
static class Beispiel
{
    public static KdocDocument Dokument(string text)
    {
        // Blank lines are dropped and every line is trimmed. For example, "T\n\n  a b  \nc" gives
        // the title "T" and two pages, "a b" and "c".
        var zeilen = text.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        var katalog = new StyleCatalog();
        katalog.DefineParagraphStyle("Text", Absatz(StandardFont.TimesRoman, 10, null));
        // "Titel" inherits from "Text" and is followed by "Text".
        katalog.DefineParagraphStyle("Titel", Absatz(StandardFont.HelveticaBold, 16, "Text") with { NextStyle = "Text" });
        // Empty input gives an empty title and a document without pages.
        var layout = new LayoutDocument { Title = zeilen.FirstOrDefault() ?? "" };
        var stil = new TextStyle(Font: StandardFont.Helvetica, FontSize: 11);
        // Every line after the first becomes one A5 page. i counts from 0, so frame names and page
        // numbers use i + 1.
        foreach (var (zeile, i) in zeilen.Skip(1).Select((z, i) => (z, i)))
        {
            var seite = layout.AddPage(PageSize.A5);
            seite.Add(new TextFrame(zeilen[0], new TextStyle(Font: StandardFont.HelveticaBold, FontSize: 16)) { X = 40, Y = 40, FrameSize = new Size(340, 30), FrameName = $"titel{i + 1}", StyleName = "Titel" });
            seite.Add(new TextFrame(zeile, stil) { X = 40, Y = 80, FrameSize = new Size(340, 120), StyleName = "Text" });
            // Shapes alternate by page: an ellipse on even indexes and a rectangle on odd ones.
            seite.Add(new ShapeFrame(i % 2 == 0 ? ShapeKind.Ellipse : ShapeKind.Rectangle) { X = 40, Y = 220, FrameSize = new Size(100, 60), FillColor = [0.2, 0.4, 0.8] });
            // The word count splits on single spaces without removing empty entries, so "a  b"
            // counts 3. The list and chart below do remove empty entries.
            seite.Add(new TableFrame([120, 120]) { X = 160, Y = 220, FrameSize = new Size(240, 40) }.AddRow(TableCell.Text("Seite"), TableCell.Text((i + 1).ToString(CultureInfo.InvariantCulture))).AddRow(TableCell.Text("Wörter"), TableCell.Text(zeile.Split(' ').Length.ToString(CultureInfo.InvariantCulture))));
            var liste = new ListFrame(ListMarker.Decimal, stil) { X = 40, Y = 300, FrameSize = new Size(340, 80) };
            // The list takes the first three words, and the chart takes up to four words with
            // their lengths as bar values. For example, "ab cde f" gives the values 2, 3 and 1.
            foreach (var wort in zeile.Split(' ', StringSplitOptions.RemoveEmptyEntries).Take(3)) liste.AddItem(wort);
            seite.Add(liste);
            var diagramm = new ChartFrame(ChartKind.Bar) { X = 40, Y = 400, FrameSize = new Size(340, 140), Title = "Wortlängen" };
            foreach (var wort in zeile.Split(' ', StringSplitOptions.RemoveEmptyEntries).Take(4)) diagramm.Categories.Add(wort);
            diagramm.AddSeries("Länge", [.. zeile.Split(' ', StringSplitOptions.RemoveEmptyEntries).Take(4).Select(w => (double)w.Length)]);
            seite.Add(diagramm);
        }
        return new KdocDocument(layout, katalog);
    }

    /// <summary>
    /// Sets every style property explicitly, and only font, size and base style vary between
    /// callers.
    /// </summary>
    static ParagraphStyle Absatz(StandardFont schrift, double groesse, string? basis) => new()
    {
        BasedOn = basis, NextStyle = null, NestedStyles = null,
        Font = schrift, FontSize = groesse, Color = default, EmbeddedFont = default, FontName = default, Rise = default,
        RenderMode = default, HorizontalScaling = default, Casing = default, SmallCapsScale = default, Tracking = default,
        OpenTypeFeatures = default, Underline = default, GrepStyles = null, KeepTogether = default, KeepWithNext = default, List = default,
    };

    /// <summary>
    /// Writes a model as plain text, ordering style names ordinally so that two descriptions can be
    /// compared as strings.
    /// </summary>
    public static void Beschreibe(KdocDocument dokument, TextWriter aus)
    {
        var inv = CultureInfo.InvariantCulture;
        aus.WriteLine($"title '{dokument.Layout.Title}', {dokument.Layout.Pages.Count} pages, paragraph styles: {string.Join(", ", dokument.Styles.ParagraphStyleNames.Order(StringComparer.Ordinal))}");
        foreach (var (seite, i) in dokument.Layout.Pages.Select((s, i) => (s, i)))
        {
            aus.WriteLine($"page {i + 1}: {seite.Size.WidthPoints.ToString("0.#", inv)} x {seite.Size.HeightPoints.ToString("0.#", inv)}");
            foreach (var o in seite.Objects)
            {
                // Tables list the text frames of each cell, row by row. Object kinds not matched
                // here print no content.
                string inhalt = o switch
                {
                    TextFrame t => $"'{t.Text}' {t.Style.Font} {t.Style.FontSize.ToString(inv)}pt style {t.StyleName}",
                    ShapeFrame s => $"{s.Kind} fill {string.Join(" ", s.FillColor ?? [])}",
                    TableFrame t => $"{t.RowCount} rows: {string.Join(" | ", Enumerable.Range(0, t.RowCount).Select(r => string.Join(" ", t.Row(r).SelectMany(c => c.Objects).OfType<TextFrame>().Select(c => c.Text))))}",
                    ChartFrame c => $"{c.Kind} '{c.Title}' {string.Join(" ", c.Categories)}: {string.Join("; ", c.Series.Select(r => r.Name + " " + string.Join(" ", r.Values)))}",
                    ListFrame l => $"{l.ItemCount} items: {string.Join(", ", Enumerable.Range(0, l.ItemCount).Select(k => l.ItemText(k)))}",
                    _ => "",
                };
                // A frame name is appended in quotes only when one is set.
                aus.WriteLine($"  {o.GetType().Name} {o.X.ToString(inv)},{o.Y.ToString(inv)} {o.FrameSize.Width.ToString(inv)}x{o.FrameSize.Height.ToString(inv)}{(o.FrameName is { } n ? " '" + n + "'" : "")}: {inhalt}");
            }
        }
    }
}
