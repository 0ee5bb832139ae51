/*
 * Unit tests for the layout library. Each class builds small inputs, runs one part of the engine
 * and checks numeric or textual results: frame layout and drawing, line breaking, paragraph
 * styles, polygon operations, navigation passes, print sheets, unit notation, semantic export and
 * page recording. Most drawing checks render a LayoutDocument to scenes and play the first scene
 * back into display elements, then inspect texts, forms, positions and colors. The navigation test
 * repeats builds until the cross-reference pages it collects match the ones it used.
 */
using AlnoTo.Fonts;
using AlnoTo.Grafik;
using AlnoTo.Layout;
using AlnoTo.Text.Hyphenation;

namespace AlnoTo.Layout.Tests;

public class FrameTests
{
    /// <summary>
    /// Overwrites X, Y and FrameSize on the frame it is given (x 40, y 300, 200 by 100), puts the
    /// frame on a fresh A5 page, then renders and plays back only the first scene.
    /// </summary>
    private static AnzeigeElement[] Spiele(LayoutObject rahmen)
    {
        rahmen.X = 40;
        rahmen.Y = 300;
        rahmen.FrameSize = new Size(200, 100);
        var dokument = new LayoutDocument();
        dokument.AddPage(PageSize.A5).Add(rahmen);
        return [.. SzenenAbspieler.Spiele(dokument.RenderSzenen()[0]).Elemente];
    }

    /// <summary>
    /// Joins text elements in drawing order with single spaces, so the expected strings below also
    /// fix the order in which a frame draws its pieces.
    /// </summary>
    private static string Texte(AnzeigeElement[] elemente) =>
        string.Join(" ", elemente.OfType<AnzeigeText>().Select(t => t.Text));

    /// <summary>
    /// The list case shows each item's text drawn before its marker ("Alpha Beta 1."). The
    /// page-number frame fills {page} with 1 because its frame sits on the only page.
    /// </summary>
    public static TheoryData<string, string> Rahmen => new()
    {
        { "text", "Alpha Beta" },
        { "table", "Alpha Beta 2" },
        { "list", "Alpha Beta 1. zwei 2." },
        { "grid", "Alpha Beta B" },
        { "columns", "Alpha Beta" },
        { "rotated", "Alpha Beta" },
        { "pagenumber", "Seite 1" },
    };

    [Theory]
    [MemberData(nameof(Rahmen))]
    public void Each_frame_kind_is_laid_out_and_drawn(string art, string erwartet)
    {
        var stil = new TextStyle(FontSize: 10);
        LayoutObject rahmen = art switch
        {
            "text" => new TextFrame("Alpha Beta", stil),
            "table" => new TableFrame([100, 100]).AddRow(TableCell.Text("Alpha Beta"), TableCell.Text("2")),
            "list" => new ListFrame(ListMarker.Decimal, stil).AddItem("Alpha Beta").AddItem("zwei"),
            "grid" => new GridFrame([GridTrack.Fraction(), GridTrack.Fixed(50)]).Add(new TextFrame("Alpha Beta", stil)).Add(new TextFrame("B", stil)),
            "columns" => new ColumnsFrame(2, 10).Add(new TextFrame("Alpha Beta", stil)),
            "rotated" => new RotatedFrame("Alpha Beta", stil, true),
            _ => new PageNumberFrame("Seite {page}", stil),
        };
        Assert.Equal(erwartet, Texte(Spiele(rahmen)));
    }

    [Fact]
    public void Shape_and_text_path_draw_their_geometry()
    {
        var ellipse = Assert.Single(Spiele(new ShapeFrame(ShapeKind.Ellipse)));
        Assert.IsType<AnzeigeForm>(ellipse);
        // The three characters follow a two-segment path rising to (100, 50) and falling back to
        // (200, 0). Each character comes out as its own text element.
        var pfad = Spiele(new TextPathFrame("abc", [(0, 0), (100, 50), (200, 0)])).OfType<AnzeigeText>().ToArray();
        Assert.Equal(["a", "b", "c"], pfad.Select(t => t.Text));
        // Matrix.E is the x translation of each glyph's placement matrix, so rising values mean
        // the glyphs advance along the path.
        Assert.True(pfad[1].Stil.Matrix.E > pfad[0].Stil.Matrix.E && pfad[2].Stil.Matrix.E > pfad[1].Stil.Matrix.E);
        // The path point (0, 0) is relative to the frame, so the first glyph lands at the frame
        // origin (40, 300).
        Assert.Equal((40d, 300d), (pfad[0].Stil.Matrix.E, pfad[0].Stil.Matrix.F));
    }

    [Fact]
    public void Connector_joins_two_named_frames_of_its_page()
    {
        var dokument = new LayoutDocument();
        var seite = dokument.AddPage(PageSize.A5);
        // Both rectangles are 60 wide, so "a" spans x 40 to 100 and "b" spans x 200 to 260. The
        // connector refers to them only by FrameName.
        seite.Add(new ShapeFrame(ShapeKind.Rectangle) { X = 40, Y = 300, FrameSize = new Size(60, 40), FrameName = "a" });
        seite.Add(new ShapeFrame(ShapeKind.Rectangle) { X = 200, Y = 300, FrameSize = new Size(60, 40), FrameName = "b" });
        var verbinder = new ConnectorFrame { SourceName = "a", TargetName = "b", ArrowAtTarget = false };
        seite.Add(verbinder);
        var elemente = SzenenAbspieler.Spiele(dokument.RenderSzenen()[0]).Elemente;
        // UnresolvedReason serves as the assertion message, so a failure shows why the names did
        // not resolve.
        Assert.True(verbinder.IsResolved, verbinder.UnresolvedReason);
        // Two rectangles plus one connector element, with ArrowAtTarget turned off.
        Assert.Equal(3, elemente.Count);
        var punkte = verbinder.ResolvedPoints;
        // The first resolved point must fall in the source's x span and the last point in the
        // target's span. The exact attachment point is left open.
        Assert.True(punkte[0].X >= 40 && punkte[0].X <= 100);
        Assert.True(punkte[^1].X >= 200 && punkte[^1].X <= 260);
    }

    [Fact]
    public void Connector_to_a_missing_frame_stays_unresolved()
    {
        var dokument = new LayoutDocument();
        var seite = dokument.AddPage(PageSize.A5);
        seite.Add(new ShapeFrame(ShapeKind.Rectangle) { X = 40, Y = 300, FrameSize = new Size(60, 40), FrameName = "a" });
        var verbinder = new ConnectorFrame { SourceName = "a", TargetName = "fehlt" };
        seite.Add(verbinder);
        // "fehlt" names no frame, so only the rectangle is drawn and the connector adds no
        // element.
        Assert.Single(SzenenAbspieler.Spiele(dokument.RenderSzenen()[0]).Elemente);
        Assert.False(verbinder.IsResolved);
    }

    [Fact]
    public void Text_frame_hands_on_the_rest_that_does_not_fit()
    {
        var rahmen = new TextFrame(string.Join(" ", Enumerable.Repeat("Wort", 200)), new TextStyle(FontSize: 10));
        // Two hundred words cannot fit a 100 by 30 box at size 10. Layout must return a remainder
        // while the placed height stays within 30.
        var ergebnis = rahmen.Layout(new Size(100, 30));
        Assert.NotNull(ergebnis.Remainder);
        Assert.True(ergebnis.PlacedSize.Height <= 30);
    }

    [Fact]
    public void Continued_list_restarts_a_sublist_under_a_new_item()
    {
        var stil = new TextStyle(FontSize: 10);
        // The earlier list numbers A as 1 at level 0, and B and C as 1 and 2 at level 1.
        var vorher = new ListFrame(ListMarker.Decimal, stil).AddItem("A", 0).AddItem("B", 1).AddItem("C", 1);
        var liste = new ListFrame(ListMarker.Decimal, stil).AddItem("D", 0).AddItem("E", 1).ContinueAfter(vorher);
        // Continuing after that list, D at level 0 becomes 2. E starts a new sublist under D and
        // is numbered 1, not 3.
        Assert.Equal("D 2. E 1.", Texte(Spiele(liste)));
    }

    [Fact]
    public void Drop_cap_frame_with_empty_text_lays_out_as_a_plain_frame()
    {
        var ergebnis = new DropCapFrame("", new DropCap(3), new TextStyle(FontSize: 10)).Layout(new Size(200, 100));
        Assert.Null(ergebnis.Remainder);
    }

    [Fact]
    public void Drop_cap_frame_too_narrow_for_text_hands_on_the_text()
    {
        // At a width of 5, no word at size 10 fits, so the text is handed on as remainder.
        var ergebnis = new DropCapFrame("Wort Wort Wort", new DropCap(3), new TextStyle(FontSize: 10)).Layout(new Size(5, 100));
        Assert.NotNull(ergebnis.Remainder);
    }

    [Fact]
    public void Box_that_places_nothing_reports_the_height_its_content_needs()
    {
        var raster = new GridFrame([GridTrack.Fraction()]).Add(new TextFrame("Alpha Beta", new TextStyle(FontSize: 10)));
        // The grid's text needs a line at size 10, but only 3 points of height are offered. The
        // box therefore places height 0 yet reports a needed height above 3.
        var ergebnis = new BoxFrame().Add(raster).Layout(new Size(200, 3));
        Assert.Equal(0, ergebnis.PlacedSize.Height);
        Assert.True(ergebnis.NeededSize.Height > 3);
    }

    [Fact]
    public void Note_without_id_gets_no_mark()
    {
        // The note has an anchor, but its id is null, so no mark is inserted and the runs still
        // join to "abc".
        var laeufe = FlowDocumentLevel.InsertNoteMarks([new FlowContentRun("abc")],
            [new FlowNote(null, new FlowAnchor("f", 1), "x")], new Dictionary<string, int>());
        Assert.Equal("abc", string.Concat(laeufe.Select(l => l.Text)));
    }
}

public class TextCompositionTests
{
    [Fact]
    public void Hyphenated_text_breaks_inside_a_word_at_a_soft_hyphen()
    {
        // Loads a German hyphenation dictionary from a fixed system path, so the test needs that
        // file on the machine that runs it.
        var trenner = Hyphenator.FromHunspellDic(File.ReadAllBytes("/usr/share/hyphen/hyph_de_DE.dic"));
        // HyphenateText inserts soft hyphens (U+00AD), which are the in-word break points the
        // assertions look for.
        string text = trenner.HyphenateText("Donaudampfschifffahrt Rechtschreibreform");
        Func<string, double> mass = w => Standard14Fonts.Measure(StandardFont.Helvetica, w, 10);
        // The width is 80 and the height 500 at Helvetica 10. Each compound is wider than 80, so
        // it must split at a soft hyphen, and the height leaves no text unplaced.
        var satz = TextLayout.Layout(text, 0, 500, 80, 500, new TextStyle(FontSize: 10), mass);
        Assert.True(satz.LineCount > 1);
        Assert.Contains(satz.Words, w => w.Text.EndsWith('\u00AD'));
        Assert.Equal("", satz.RemainingText);
        // Each placed piece is measured without its trailing soft hyphen and must fit the 80-point
        // width, allowing 0.01 for rounding.
        Assert.All(satz.Words, w => Assert.True(mass(w.Text.TrimEnd('\u00AD')) <= 80 + 0.01));
    }

    [Fact]
    public void Layout_reports_the_unplaced_rest_when_the_height_runs_out()
    {
        Func<string, double> mass = w => w.Length * 5.0;
        // Each character is 5 wide, so "aa" takes 10 of the 12 available, and adding "bb" would
        // exceed it. The height of 14 holds only one line at size 10.
        var satz = TextLayout.Layout("aa bb cc dd ee ff", 0, 100, 12, 14, new TextStyle(FontSize: 10), mass);
        Assert.Equal(1, satz.LineCount);
        Assert.Equal("bb cc dd ee ff", satz.RemainingText);
    }

    [Fact]
    public void Wrapped_lines_with_wider_word_spacing_stay_inside_the_width()
    {
        Func<string, double> mass = w => w.Length * 5.0;
        // Three words 10 wide with 10 extra word spacing in a width of 30. Every word must end by
        // x 30, so the spacing must force wraps rather than push words past the edge.
        var satz = TextLayout.Layout("aa bb cc", 0, 0, 30, 100, new TextStyle(FontSize: 10) { WordSpacing = 10 }, mass);
        Assert.All(satz.Words, w => Assert.True(w.X + mass(w.Text) <= 30 + 0.01));
    }

    [Fact]
    public void Run_layout_stops_at_the_bottom_when_the_lower_bands_are_skipped()
    {
        // The provider answers each line slot with one band from 0 to 100. Its flag is set when
        // the slot's lower edge is below 60; these are the bands the test name calls skipped.
        TextLineBandProvider baender = (oben, unten) => [new TextLineBand(0, 100, unten < 60)];
        var satz = TextLayout.LayoutRuns([new StyledRun(string.Join(" ", Enumerable.Repeat("Wort", 100)))], 0, 0, 100, 100,
            new TextStyle(FontSize: 10), (s, t) => t.Length * 5.0, baender);
        Assert.True(satz.LineCount > 0);
        // Layout must stop near the bottom. Consumed height may exceed the 100 available by at
        // most 12, and the value is printed on failure.
        Assert.True(satz.ConsumedHeight <= 100 + 12, $"{satz.ConsumedHeight}");
    }

    /// <summary>
    /// Each expected list sums to the number of widths, so it reads as words per line. Six words 40
    /// wide with spacing 10 give 40 + 10 + 40 = 90 per line, and a third word would need 140.
    /// Widths 40 and 45 fit one 97-wide line at 95. No widths give no lines.
    /// </summary>
    [Theory]
    [InlineData(new[] { 30d, 40d, 50d }, 10, 100, new[] { 1, 2 })]
    [InlineData(new[] { 40d, 45d }, 10, 97, new[] { 2 })]
    [InlineData(new double[0], 10, 100, new int[0])]
    [InlineData(new[] { 40d, 40d, 40d, 40d, 40d, 40d }, 10, 100, new[] { 2, 2, 2 })]
    public void Knuth_plass_breaks_minimise_the_demerits(double[] breiten, double raum, double zeile, int[] erwartet)
    {
        Assert.Equal(erwartet, KnuthPlassLineBreaker.Break(breiten, raum, zeile));
    }

    [Fact]
    public void Knuth_plass_rejects_a_non_positive_line_width()
    {
        Assert.Throws<ArgumentOutOfRangeException>(() => KnuthPlassLineBreaker.Break([10d], 5, 0));
    }
}

public class StyleTests
{
    /// <summary>
    /// Sets only a font and, when given, a size and a base. Every other property stays default or
    /// null, and a missing size becomes Unset so it can be inherited.
    /// </summary>
    private static ParagraphStyle Absatz(StandardFont schrift, double? groesse, string? basis) => new()
    {
        BasedOn = basis, NextStyle = null, NestedStyles = null,
        Font = schrift, FontSize = groesse is { } g ? StyleValue<double>.Set(g) : StyleValue<double>.Unset, Color = default, EmbeddedFont = default, FontName = default, Rise = default,
        RenderMode = default, HorizontalScaling = default, Casing = default, SmallCapsScale = default, Tracking = default,
        OpenTypeFeatures = default, Underline = default, GrepStyles = null, KeepTogether = default, KeepWithNext = default, List = default,
    };

    [Fact]
    public void Paragraph_style_inherits_what_it_leaves_unset_from_its_base_and_draws_with_it()
    {
        var katalog = new StyleCatalog()
            .DefineParagraphStyle("Text", Absatz(StandardFont.TimesRoman, 10, null))
            .DefineParagraphStyle("Titel", Absatz(StandardFont.HelveticaBold, null, "Text"));
        // Titel sets its own font but no size, so resolving it against the base "Text" keeps
        // HelveticaBold and takes size 10 from the base.
        var titel = katalog.Resolve("Titel").Style;
        Assert.Equal(StandardFont.HelveticaBold, titel.Font);
        Assert.Equal(10, titel.FontSize);

        var flow = new FlowDocument(PageSize.A5).UseStyles(katalog).Paragraph("Hallo", "Titel");
        // Single() also proves the paragraph is the only text the page draws. The check shows the
        // resolved style reaches drawing, not just the catalog.
        var text = SzenenAbspieler.Spiele(flow.BuildDocument(out _, out _).RenderSzenen()[0]).Elemente.OfType<AnzeigeText>().Single();
        Assert.Equal(("Hallo", StandardFont.HelveticaBold, 10d), (text.Text, text.Standard, text.Groesse));
    }
}

public class GraphicsTests
{
    private static readonly (double X, double Y)[] A = [(0, 0), (100, 0), (100, 100), (0, 100)];
    private static readonly (double X, double Y)[] B = [(50, 50), (150, 50), (150, 150), (50, 150)];

    /// <summary>
    /// Shoelace area: half the absolute sum of the cross products of consecutive vertices, wrapping
    /// from the last vertex to the first. The absolute value makes orientation irrelevant.
    /// </summary>
    private static double Flaeche(IReadOnlyList<(double X, double Y)> p) =>
        Math.Abs(Enumerable.Range(0, p.Count).Sum(i => p[i].X * p[(i + 1) % p.Count].Y - p[(i + 1) % p.Count].X * p[i].Y)) / 2;

    /// <summary>
    /// Squares A (0..100) and B (50..150) each have area 10000 and overlap in 2500. Union gives
    /// 20000 - 2500 = 17500, intersection 2500 and A minus B 7500. Exclusion leaves two pieces of
    /// 7500, so 15000 in two contours.
    /// </summary>
    [Theory]
    [InlineData(PathfinderOperation.Union, 1, 17500)]
    [InlineData(PathfinderOperation.Intersect, 1, 2500)]
    [InlineData(PathfinderOperation.Subtract, 1, 7500)]
    [InlineData(PathfinderOperation.Exclude, 2, 15000)]
    public void Pathfinder_combines_two_squares(PathfinderOperation op, int konturen, double flaeche)
    {
        var teile = Pathfinder.Combine(A, B, op);
        Assert.Equal(konturen, teile.Count);
        Assert.Equal(flaeche, teile.Sum(Flaeche), 6);
    }

    [Fact]
    public void Pathfinder_follows_a_clip_ring_with_many_vertices()
    {
        // A 100-vertex ring of radius 50 alone has an area of about 7849. A union above 7800 shows
        // the result followed the whole ring.
        var kreis = Enumerable.Range(0, 100).Select(i => (50 * Math.Cos(i * Math.PI / 50), 50 * Math.Sin(i * Math.PI / 50))).ToArray();
        (double X, double Y)[] dreieck = [(0, 0), (200, -20), (200, 20)];
        var teil = Assert.Single(Pathfinder.Combine(dreieck, kreis, PathfinderOperation.Union));
        Assert.True(Flaeche(teil) > 7800);
    }

    [Fact]
    public void Offset_moves_a_square_outward()
    {
        // Offsetting outward by 5 moves each corner of the 0..100 square by 5 on both axes and
        // keeps the corner order.
        Assert.Equal([(-5, -5), (105, -5), (105, 105), (-5, 105)], PathOffset.Offset(A, true, 5));
    }

    [Fact]
    public void Gradient_fill_is_mapped_onto_the_frame()
    {
        var form = new ShapeFrame(ShapeKind.Rectangle) { X = 20, Y = 100, FrameSize = new Size(150, 100) };
        form.FillGradient = FrameGradient.Linear(0, 0, 1, 0, Farbraum.Rgb, [new ColorStop(0, [1, 0, 0]), new ColorStop(1, [0, 0, 1])]);
        var dokument = new LayoutDocument();
        dokument.AddPage(PageSize.A6).Add(form);
        var element = Assert.Single(SzenenAbspieler.Spiele(dokument.RenderSzenen()[0]).Elemente);
        var verlauf = Assert.IsType<AnzeigeAchsenVerlauf>(element.Stil.FuellVerlauf);
        // The horizontal 0-to-1 axis maps onto the frame's x range: 20 + 0 × 150 = 20 and 20 + 1 ×
        // 150 = 170.
        Assert.Equal((20d, 170d), (verlauf.X0, verlauf.X1));
        // Stop components in 0..1 become 0..255 display values, so 1, 0, 0 plays back as 255, 0,
        // 0.
        Assert.Equal([new AnzeigeFarbe(255, 0, 0), new AnzeigeFarbe(0, 0, 255)], verlauf.Halte.Select(h => h.Farbe));
    }
}

public class NavigationTests
{
    [Fact]
    public void Cross_references_outlines_and_page_labels_resolve_over_passes()
    {
        var flow = new FlowDocument(PageSize.A6) { GenerateOutline = true };
        flow.Heading("Eins", 1).CrossReferenceTarget("k0").CrossReference("weiter auf Seite ", "k1");
        flow.PageBreak();
        flow.Heading("Zwei", 1).CrossReferenceTarget("k1");
        flow.AddPageLabelRange(0, PageLabelStyle.LowercaseRoman);
        var ziele = new Dictionary<string, int>(StringComparer.Ordinal);
        SzenenAusgabe ausgabe;
        LayoutDocument dokument;
        // Rebuilds until the collected pages equal the map used for the build, or stops after the
        // pass with n = 4. At most five passes run, and the last document and output are kept for
        // the assertions.
        for (int n = 0; ; n++)
        {
            // Targets found in the previous pass, empty at first, let the reference text print a
            // page number.
            flow._crossReferencePages = ziele;
            dokument = flow.BuildDocument(out _, out _);
            var sammler = new CrossReferenceCollector();
            ausgabe = new SzenenAusgabe(dokument.Fonts, PageBleed.None, PageBleed.None);
            dokument.Durchlaufe(ausgabe, out _, null, null, crossReferences: sammler);
            if (FlowDocument.SamePages(ziele, sammler.PagesByName) || n > 3) break;
            ziele = new Dictionary<string, int>(sammler.PagesByName, StringComparer.Ordinal);
        }
        var folge = ausgabe.Folge;
        Assert.Equal(2, folge.Count);
        // Target k1 sits after the page break on index 1, printed one-based as "2" on the first
        // page.
        Assert.Contains("2", Aufzeichnung.Texte(folge)[0]);
        Assert.Equal(["Eins", "Zwei"], folge.Lesezeichen.Select(l => l.Titel));
        Assert.Equal([0, 1], folge.Lesezeichen.Select(l => l.Seite));
        // The label range starting at page 0 covers both pages, giving i and ii.
        Assert.Equal(["i", "ii"], new[] { dokument.PageLabel(0), dokument.PageLabel(1) });
    }

    [Theory]
    [InlineData(4, "IV")]
    [InlineData(1994, "MCMXCIV")]
    public void Roman_page_labels(int zahl, string erwartet)
    {
        // For example, 1994 is written M + CM + XC + IV, each subtractive pair in standard roman
        // form.
        Assert.Equal(erwartet, PageLabelFormatting.ToRoman(zahl));
    }
}

public class PrintTests
{
    [Fact]
    public void Cover_places_back_spine_and_front_on_one_sheet_with_crease_lines()
    {
        var umschlag = CoverLayout.Create(PageSize.A5, 12, CoverLayoutVariant.OuterAndInnerSheet);
        // Both widths are in points: the A5 width w and the 12 mm spine converted.
        double w = PageSize.A5.WidthPoints, ruecken = UnitConverter.ToPoints(12, LengthUnit.Millimeters);
        var aussen = umschlag.Panels.Where(p => p.PageIndex == 0).ToDictionary(p => p.Panel, p => p.X);
        Assert.Equal(0, aussen[CoverPanel.U4]);
        Assert.Equal(w, aussen[CoverPanel.SpineOutside], 6);
        // The back panel sits at 0, the spine at w and the front at w + spine. The sheet is
        // therefore 2w + spine wide, and the crease lines fall at the borders w and w + spine.
        Assert.Equal(w + ruecken, aussen[CoverPanel.U1], 6);
        Assert.Equal(2 * w + ruecken, umschlag.PageSizes[0].WidthPoints, 6);
        Assert.Equal([w, w + ruecken], umschlag.CreaseLines().Select(l => l.Points[0].X), new ToleranceComparer());
    }

    [Fact]
    public void Cover_rejects_a_non_positive_spine()
    {
        Assert.Throws<ArgumentOutOfRangeException>(() => CoverLayout.Create(PageSize.A5, 0, CoverLayoutVariant.OuterAndInnerSheet));
    }

    [Fact]
    public void Liquid_scale_stretches_object_positions_with_the_page()
    {
        var seite = new LayoutDocument().AddPage(new PageSize(100, 100));
        seite.Add(new TextFrame("x") { X = 10, Y = 10, FrameSize = new Size(50, 20) });
        // The width doubles from 100 to 200 while the height stays 100. X and width double (10 to
        // 20, 50 to 100), and Y and height stay.
        var neu = LiquidLayout.Apply(seite, new PageSize(200, 100), LiquidLayoutRule.Scale);
        var o = Assert.Single(neu.Objects);
        Assert.Equal((20d, 10d, 100d, 20d), (o.X, o.Y, o.FrameSize.Width, o.FrameSize.Height));
    }

    /// <summary>
    /// Compares doubles within 1e-6. GetHashCode returns one constant, so values that compare equal
    /// never hash apart.
    /// </summary>
    private sealed class ToleranceComparer : IEqualityComparer<double>
    {
        public bool Equals(double a, double b) => Math.Abs(a - b) < 1e-6;
        public int GetHashCode(double d) => 0;
    }
}

public class UnitTests
{
    [Theory]
    [InlineData("25.4mm", 72)]
    [InlineData("3p6", 42)]
    [InlineData("1i", 72)]
    [InlineData("-2cm", -56.692913385826)]
    public void Notation_is_parsed_to_points(string text, double punkte)
    {
        // 25.4 mm is one inch, which is 72 points. "3p6" is 3 picas of 12 plus 6 points, 42. -2 cm
        // is -20 / 25.4 × 72 ≈ -56.6929.
        Assert.Equal(punkte, UnitNotation.Parse(text).Points, 6);
    }

    [Theory]
    [InlineData("12")]
    [InlineData("12,5mm")]
    [InlineData("mm")]
    public void Invalid_notation_is_rejected(string text)
    {
        // The cases are a number without a unit, a comma as decimal separator, and a unit without
        // a number.
        Assert.Throws<FormatException>(() => UnitNotation.Parse(text));
    }

    [Fact]
    public void Conversion_and_formatting_round_trip()
    {
        Assert.Equal(1, UnitConverter.Convert(25.4, LengthUnit.Millimeters, LengthUnit.Inches), 9);
        // 42 points are 3 picas and 6 points. TryFormat reports false for mils instead of
        // throwing.
        Assert.Equal("3p6", UnitNotation.Format(42, LengthUnit.Picas));
        Assert.False(UnitNotation.TryFormat(42, LengthUnit.Mils, out _));
    }

    [Fact]
    public void Picas_just_below_a_whole_pica_are_written_as_whole_picas()
    {
        // The value lies so close to 36 that it is written as 3 whole picas with no points part.
        Assert.Equal("3p", UnitNotation.Format(35.99999999999999, LengthUnit.Picas));
    }

    [Fact]
    public void Us_paper_names_give_their_sizes()
    {
        var letter = PageSize.FromName("letter");
        // Letter is 8.5 by 11 inches, which at 72 points per inch is 612 by 792.
        Assert.Equal((612d, 792d), (letter.WidthPoints, letter.HeightPoints));
    }
}

public class ExportTests
{
    [Fact]
    public void Flow_content_is_exported_as_a_semantic_tree()
    {
        var flow = new FlowDocument(PageSize.A5).Heading("Titel", 2).Paragraph("Text hier");
        flow.Table(new TableFrame([50, 50]).AddRow(TableCell.Text("a"), TableCell.Text("b")));
        flow.List(["x", "y"], ListMarker.Bullet);
        // Items follow the order in which the flow was built: heading, paragraph, table, list.
        var items = LayoutContentExport.FromFlow(flow).Items;
        var ueberschrift = Assert.IsType<FlowHeadingItem>(items[0]);
        Assert.Equal(("Titel", 2), (ueberschrift.Text, ueberschrift.Level));
        Assert.Equal("Text hier", string.Concat(Assert.IsType<FlowParagraphItem>(items[1]).Runs.Select(r => r.Text)));
        var tafel = Assert.IsType<FlowTableItem>(items[2]);
        // One added row of two cells gives 1 row and 2 columns. The bullet marker below makes the
        // list unordered.
        Assert.Equal((1, 2), (tafel.Rows, tafel.Columns));
        var liste = Assert.IsType<FlowListItem>(items[3]);
        Assert.False(liste.Ordered);
        Assert.Equal(["x", "y"], liste.Items);
    }
}

public class RecordingTests
{
    [Fact]
    public void Recorded_page_plays_back_into_a_display_list()
    {
        var zf = new AufzeichnendeZeichenflaeche(PageSize.A6);
        IZeichenflaeche flaeche = zf;
        flaeche.SetFillColor([1, 0, 0]);
        flaeche.DrawRectangle(10, 10, 50, 20, true, false);
        flaeche.DrawText("Hallo", 10, 100, StandardFont.Courier, 12, null);
        var liste = SzenenAbspieler.Spiele(zf.Szene);
        Assert.Equal((PageSize.A6.WidthPoints, PageSize.A6.HeightPoints), (liste.Breite, liste.Hoehe));
        var form = Assert.IsType<AnzeigeForm>(liste.Elemente[0]);
        // The fill is given as 0..1 components, and the display color holds them scaled to 255.
        Assert.Equal(new AnzeigeFarbe(255, 0, 0), form.Stil.Fuellung);
        var text = Assert.IsType<AnzeigeText>(liste.Elemente[1]);
        // Elements keep drawing order, rectangle before text. The text keeps its x and its
        // baseline of 100 in page coordinates.
        Assert.Equal(("Hallo", 10d, 100d, StandardFont.Courier), (text.Text, text.X, text.Grundlinie, text.Standard));
    }
}
