/*
 * Tests the kdoc package format. A KdocDocument, made of a layout and a style catalog, is written
 * by KdocSerializer into named JSON text parts plus binary resources, read back, and checked for
 * what survives. Dokument builds the shared two-page fixture, and Teile turns it into fresh parts.
 * Many tests then change those parts by removing one, rewriting JSON text or changing the version,
 * and expect Read to throw a KdocException whose report names the part at fault. Other tests cover
 * saving to and loading from a folder, keeping part names inside that folder, and the object depth
 * limit on both the write and the read side.
 */
using AlnoTo.Fonts;
using AlnoTo.Layout;
using AlnoTo.Layout.Kdoc;

namespace AlnoTo.Layout.Kdoc.Tests;

public class KdocTests
{
    /// <summary>
    /// Sets only the font, size and base style. Every other init member is given explicitly as null
    /// or default, so the styles built from it differ only in those three values.
    /// </summary>
    static ParagraphStyle Absatz(StandardFont schrift, double groesse, string? basis) => new()
    {
        BasedOn = basis, NextStyle = null, NestedStyles = null,
        Font = schrift, FontSize = groesse, Color = default, EmbeddedFont = default, FontName = default, Rise = default,
        RenderMode = default, HorizontalScaling = default, Casing = default, SmallCapsScale = default, Tracking = default,
        OpenTypeFeatures = default, Underline = default, GrepStyles = null, KeepTogether = default, KeepWithNext = default, List = default,
    };

    /// <summary>Two pages with text, shape, table, list, chart, guide and annotation, and two paragraph styles.</summary>
    static KdocDocument Dokument()
    {
        var katalog = new StyleCatalog();
        katalog.DefineParagraphStyle("Text", Absatz(StandardFont.TimesRoman, 10, null));
        // "Titel" is based on "Text". The round trip later checks that BasedOn comes back and that
        // the resolved size is Titel's 16.
        katalog.DefineParagraphStyle("Titel", Absatz(StandardFont.HelveticaBold, 16, "Text"));
        var layout = new LayoutDocument { Title = "Bericht" };
        var stil = new TextStyle(Font: StandardFont.Helvetica, FontSize: 11);
        var seite = layout.AddPage(PageSize.A5);
        // The frame's own TextStyle is Helvetica while its named style "Titel" is HelveticaBold.
        // The read test expects Helvetica back, so the direct style and the style name must be
        // stored separately.
        seite.Add(new TextFrame("Überschrift", stil) { X = 40, Y = 40, FrameSize = new Size(300, 30), FrameName = "kopf", StyleName = "Titel" });
        seite.Add(new ShapeFrame(ShapeKind.Ellipse) { X = 40, Y = 100, FrameSize = new Size(80, 50), FillColor = [0.2, 0.4, 0.8] });
        // AddRow returns the table itself, so the filled table can go straight into Add; the two
        // columns are 100 points each.
        seite.Add(new TableFrame([100, 100]) { X = 150, Y = 100, FrameSize = new Size(200, 40) }.AddRow(TableCell.Text("a"), TableCell.Text("b")));
        seite.Add(new ListFrame(ListMarker.Decimal, stil) { X = 40, Y = 200, FrameSize = new Size(200, 60) }.AddItem("eins").AddItem("zwei"));
        var diagramm = new ChartFrame(ChartKind.Line) { X = 40, Y = 300, FrameSize = new Size(300, 120), Title = "Verlauf" };
        diagramm.Categories.Add("Q1");
        diagramm.Categories.Add("Q2");
        // Two values, one for each of the two categories added above.
        diagramm.AddSeries("Umsatz", [3, 5]);
        seite.Add(diagramm);
        // The guide and the annotation belong to the page, not to its object list, so the page
        // still holds exactly five objects.
        seite.AddGuide(new LayoutGuide(GuideOrientation.Vertical, 40, "Rand"));
        seite.Annotations.Add(new LayoutAnnotation { Kind = LayoutAnnotationKind.Note, X0 = 10, Y0 = 10, X1 = 30, Y1 = 30, Contents = "Hinweis", Author = "K" });
        // The second page is A4 with a single frame; the folder test reads back its text.
        layout.AddPage(PageSize.A4).Add(new TextFrame("Seite zwei", stil) { X = 50, Y = 50, FrameSize = new Size(200, 20) });
        return new KdocDocument(layout, katalog);
    }

    [Fact]
    public void Write_then_read_keeps_pages_frames_text_and_styles()
    {
        // Texts maps each part name to its JSON text.
        var teile = KdocSerializer.Write(Dokument());
        // Keys are sorted ordinally because their dictionary order is not relied on. Page parts
        // are named with six-digit numbers counted from 000001, one per page, and this document
        // has no annotations.json.
        Assert.Equal(["document.json", "masters.json", "pages/000001.json", "pages/000002.json", "styles.json"], teile.Texts.Keys.Order(StringComparer.Ordinal));

        var geladen = KdocSerializer.Read(teile);
        var layout = geladen.Layout;
        Assert.Equal("Bericht", layout.Title);
        Assert.Equal(2, layout.Pages.Count);
        // Numbers are stored rounded to six places.
        Assert.Equal(PageSize.A4.HeightPoints, layout.Pages[1].Size.HeightPoints, 5);
        var objekte = layout.Pages[0].Objects;
        // Text, shape, table, list and chart, in the order they were added.
        Assert.Equal(5, objekte.Count);
        var kopf = Assert.IsType<TextFrame>(objekte[0]);
        Assert.Equal(("Überschrift", "kopf", "Titel", 300d), (kopf.Text, kopf.FrameName, kopf.StyleName, kopf.FrameSize.Width));
        Assert.Equal(StandardFont.Helvetica, kopf.Style.Font);
        var form = Assert.IsType<ShapeFrame>(objekte[1]);
        Assert.Equal(ShapeKind.Ellipse, form.Kind);
        Assert.Equal([0.2, 0.4, 0.8], form.FillColor);
        var tafel = Assert.IsType<TableFrame>(objekte[2]);
        // Each table cell comes back holding its text as a TextFrame among its objects, hence the
        // SelectMany over Objects.
        Assert.Equal(["a", "b"], tafel.Row(0).SelectMany(c => c.Objects).OfType<TextFrame>().Select(t => t.Text));
        var liste = Assert.IsType<ListFrame>(objekte[3]);
        Assert.Equal(["eins", "zwei"], Enumerable.Range(0, liste.ItemCount).Select(liste.ItemText));
        var diagramm = Assert.IsType<ChartFrame>(objekte[4]);
        Assert.Equal((ChartKind.Line, "Verlauf"), (diagramm.Kind, diagramm.Title));
        Assert.Equal([3d, 5d], diagramm.Series.Single().Values);
        Assert.Equal("Rand", layout.Pages[0].Guides.Single().Name);
        Assert.Equal("Hinweis", layout.Pages[0].Annotations.Single().Contents);
        // Resolve gives 16, Titel's own size, rather than 10 inherited from "Text".
        Assert.Equal(16, geladen.Styles.Resolve("Titel").Style.FontSize);
        Assert.Equal("Text", geladen.Styles.GetParagraphStyle("Titel")!.BasedOn);

        // Written again, the loaded document gives the same parts.
        var wieder = KdocSerializer.Write(geladen);
        // Comparing the whole dictionaries means reading and rewriting changes no part's text at
        // all.
        Assert.Equal(teile.Texts, wieder.Texts);
    }

    [Fact]
    public void Folder_save_and_load_round_trip()
    {
        // A GUID in "N" format (32 hex digits, no hyphens) gives every run its own folder under
        // the temp path.
        string ordner = Path.Combine(Path.GetTempPath(), "kdoc-" + Guid.NewGuid().ToString("N"));
        try
        {
            KdocFolder.Save(Dokument(), ordner);
            Assert.True(File.Exists(Path.Combine(ordner, "pages", "000002.json")));
            // ReadVersion takes the format version straight from the folder, before any full load.
            Assert.Equal(KdocFormat.CurrentVersion, KdocFolder.ReadVersion(ordner));
            var geladen = KdocFolder.Load(ordner);
            Assert.Equal(2, geladen.Layout.Pages.Count);
            Assert.Equal("Seite zwei", Assert.IsType<TextFrame>(geladen.Layout.Pages[1].Objects.Single()).Text);
        }
        finally
        {
            // Deleting recursively in finally removes the folder even when an assertion fails.
            if (Directory.Exists(ordner)) Directory.Delete(ordner, true);
        }
    }

    /// <summary>
    /// Each call writes a fresh set of parts, so a test can change its copy without affecting other
    /// tests.
    /// </summary>
    static KdocParts Teile() => KdocSerializer.Write(Dokument());

    [Fact]
    public void Package_without_document_part_is_refused()
    {
        var teile = Teile();
        teile.Texts.Remove("document.json");
        Assert.Throws<KdocException>(() => KdocSerializer.Read(teile));
    }

    [Fact]
    public void Missing_page_part_is_refused_with_a_finding()
    {
        var teile = Teile();
        teile.Texts.Remove("pages/000002.json");
        var fehler = Assert.Throws<KdocException>(() => KdocSerializer.Read(teile));
        // The missing page is reported against document.json, the part that lists it, and the
        // message names the missing part.
        Assert.Contains(fehler.Report!.Errors, f => f.Part == "document.json" && f.Message.Contains("pages/000002.json"));
    }

    [Theory]
    [InlineData("pages/000001.json", "{\"objects\": [")]
    [InlineData("styles.json", "{\"paragraphStyles\": [1,]}")]
    public void Malformed_json_is_refused(string teil, string text)
    {
        var teile = Teile();
        teile.Texts[teil] = text;
        var fehler = Assert.Throws<KdocException>(() => KdocSerializer.Read(teile));
        Assert.Contains(teil, fehler.Message);
    }

    [Fact]
    public void Unknown_enum_value_in_a_page_is_refused()
    {
        var teile = Teile();
        // Swaps the quoted enum name in page 1. The finding is filed under that page part and
        // quotes the unknown value.
        teile.Texts["pages/000001.json"] = teile.Texts["pages/000001.json"].Replace("\"Ellipse\"", "\"Blob\"");
        var fehler = Assert.Throws<KdocException>(() => KdocSerializer.Read(teile));
        Assert.Contains(fehler.Report!.Errors, f => f.Part == "pages/000001.json" && f.Message.Contains("Blob"));
    }

    [Theory]
    [InlineData(2)]
    [InlineData(0)]
    public void Unsupported_format_version_is_refused(int version)
    {
        var teile = Teile();
        // This needs document.json to contain exactly "formatVersion": 1 with one space.
        // PeekVersion must still report 0 or 2, while Read refuses both.
        teile.Texts["document.json"] = teile.Texts["document.json"].Replace("\"formatVersion\": 1", "\"formatVersion\": " + version);
        Assert.Equal(version, KdocSerializer.PeekVersion(teile));
        Assert.Throws<KdocException>(() => KdocSerializer.Read(teile));
    }

    [Theory]
    [InlineData("../aussen.json")]
    [InlineData("/etc/passwd")]
    [InlineData("pages\\000001.json")]
    public void Part_names_leaving_the_folder_are_refused(string name)
    {
        // Covers a parent-directory step, an absolute path and a backslash separator.
        // ResolveInside throws for each, given a real base folder.
        Assert.Throws<KdocException>(() => KdocFolder.ResolveInside(Path.GetTempPath(), name));
    }

    [Fact]
    public void Unlisted_page_part_is_not_loaded_and_warned()
    {
        var teile = Teile();
        // Copies page 2 under a name that document.json does not list. Pages are loaded only from
        // that list, so Read still succeeds with two pages and only warns about the extra part.
        teile.Texts["pages/000009.json"] = teile.Texts["pages/000002.json"];
        var geladen = KdocSerializer.Read(teile);
        Assert.Equal(2, geladen.Layout.Pages.Count);
        Assert.Contains(geladen.LoadReport.Warnings, f => f.Part == "pages/000009.json");
    }

    [Theory]
    [InlineData(ShapeImageFillMode.Tile)]
    [InlineData(ShapeImageFillMode.Stretch)]
    public void Image_fill_mode_survives_the_round_trip(ShapeImageFillMode modus)
    {
        var layout = new LayoutDocument();
        byte[] bild = [0x89, (byte)'P', (byte)'N', (byte)'G', 1, 2, 3];
        // The fill bytes only have to come back unchanged; the last assertion compares them with
        // ImageBytes.
        layout.AddPage(PageSize.A6).Add(new ShapeFrame(ShapeKind.Rectangle) { FrameSize = new Size(50, 50), FillImage = new ShapeImageFill(bild) { Mode = modus } });
        var teile = KdocSerializer.Write(new KdocDocument(layout));
        // The image bytes are stored as one resource, separate from the page's JSON text.
        Assert.Single(teile.Resources);
        var form = Assert.IsType<ShapeFrame>(KdocSerializer.Read(teile).Layout.Pages[0].Objects.Single());
        Assert.Equal(modus, form.FillImage!.Mode);
        Assert.Equal(bild, form.FillImage.ImageBytes.ToArray());
    }

    [Fact]
    public void Object_tree_deeper_than_the_limit_is_not_written()
    {
        LayoutObject innen = new TextFrame("tief", new TextStyle()) { FrameSize = new Size(10, 10) };
        // MaxObjectDepth groups are wrapped around the frame, so the frame ends up one level below
        // the deepest allowed group. Validate reports this, and Write throws instead of writing.
        for (int i = 0; i < KdocFormat.MaxObjectDepth; i++) innen = new ObjectGroup().Add(innen);
        var layout = new LayoutDocument();
        layout.AddPage(PageSize.A6).Add(innen);
        var dokument = new KdocDocument(layout);
        Assert.Contains(KdocSerializer.Validate(dokument).Errors, f => f.Message.Contains("verschachtelt"));
        Assert.Throws<KdocException>(() => KdocSerializer.Write(dokument));
    }

    [Theory]
    [InlineData("grid")]
    [InlineData("columns")]
    public void Reading_stops_grid_and_columns_nested_beyond_the_limit(string art)
    {
        string json = "{\"type\": \"text\", \"text\": \"tief\"}";
        // The loop runs from 0 through MaxObjectDepth inclusive, one wrapper more than the write
        // test. The JSON is built by hand because Write would refuse such a tree. Both "grid" and
        // "columns" keep their children in "items".
        for (int i = 0; i <= KdocFormat.MaxObjectDepth; i++) json = "{\"type\": \"" + art + "\", \"items\": [" + json + "]}";
        using var dokument = System.Text.Json.JsonDocument.Parse("{\"objects\": [" + json + "]}");
        var bericht = new KdocValidationReport();
        // With ReadPage called directly, findings collect in bericht instead of being thrown.
        KdocPartJson.ReadPage(new KdocJson(dokument.RootElement, bericht, "pages/000001.json", ""));
        Assert.Contains(bericht.Errors, f => f.Message.Contains("Verschachtelung"));
    }

    [Fact]
    public void Links_into_and_out_of_flow_regions_are_resolved()
    {
        var teile = Teile();
        // Adds a flow region to document.json holding an anchor "ziel" and a link to "nirgends",
        // and puts a link to "ziel" on page 1. Read throws because of "nirgends", so the report
        // shows that the page's link into the region resolved.
        teile.Texts["document.json"] = teile.Texts["document.json"].Replace("\"formatVersion\": 1,",
            "\"formatVersion\": 1, \"flowRegions\": [{\"size\": {\"width\": 400, \"height\": 600}, \"width\": 300, \"height\": 500, \"objects\": ["
            + "{\"type\": \"text\", \"width\": 10, \"height\": 10, \"text\": \"t\", \"anchor\": \"ziel\"},"
            + "{\"type\": \"text\", \"width\": 10, \"height\": 10, \"text\": \"t\", \"linkTarget\": \"nirgends\"}]}],");
        teile.Texts["pages/000001.json"] = teile.Texts["pages/000001.json"].Replace("\"objects\": [",
            "\"objects\": [{\"type\": \"text\", \"width\": 10, \"height\": 10, \"text\": \"t\", \"linkTarget\": \"ziel\"},");
        var fehler = Assert.Throws<KdocException>(() => KdocSerializer.Read(teile));
        Assert.DoesNotContain(fehler.Report!.Errors, f => f.Message.Contains("'ziel'"));
        Assert.Contains(fehler.Report!.Errors, f => f.Message.Contains("'nirgends'"));
    }

    [Fact]
    public void Masters_page_labels_and_text_annotations_survive_the_round_trip()
    {
        var stil = new TextStyle(FontSize: 10);
        var layout = new LayoutDocument();
        layout.AddMasterPage("Haupt", PageSize.A5).Add("kopf", new TextFrame("Kopfzeile", stil) { FrameSize = new Size(100, 20) });
        layout.DefaultMasterPageName = "Haupt";
        layout.AddPage(PageSize.A5).Add(new TextFrame("Text", stil) { FrameSize = new Size(100, 20), FrameName = "f" });
        // From page index 0: lowercase roman labels with prefix "S-", starting at 3.
        layout.AddPageLabelRange(0, PageLabelStyle.LowercaseRoman, "S-", 3);
        var fussnote = new FlowNote("n1", new FlowAnchor("f", 0, 4), "Fussnote");
        var endnote = new FlowNote("n2", new FlowAnchor("f", 1, 2), "Ende", "*", FlowNoteKind.Endnote, FlowNoteNumbering.PerPage, 4);
        var kommentar = new FlowComment("c1", new FlowAnchor("f"), "K", "Kommentar");
        var aenderung = new FlowRevision("r1", new FlowAnchor("f", 0, 4), FlowRevisionKind.Inserted, "Text", "K");
        layout.TextAnnotations.Notes.AddRange([fussnote, endnote]);
        layout.TextAnnotations.Comments.Add(kommentar);
        layout.TextAnnotations.Revisions.Add(aenderung);

        var teile = KdocSerializer.Write(new KdocDocument(layout));
        // The text annotations get their own part, which the fixture without annotations did not
        // produce.
        Assert.Contains("annotations.json", teile.Texts.Keys);
        var geladen = KdocSerializer.Read(teile).Layout;

        Assert.Equal("Haupt", geladen.DefaultMasterPageName);
        Assert.Equal("kopf", geladen.FindMasterPage("Haupt")!.Items.Single().Name);
        Assert.Equal((0, PageLabelStyle.LowercaseRoman, "S-", 3), geladen.PageLabelRanges.Single());
        // The loaded notes are new instances, so these checks pass only because equality compares
        // the values.
        Assert.Equal([fussnote, endnote], geladen.TextAnnotations.Notes);
        Assert.Equal(kommentar, geladen.TextAnnotations.Comments.Single());
        Assert.Equal(aenderung, geladen.TextAnnotations.Revisions.Single());
    }
}
