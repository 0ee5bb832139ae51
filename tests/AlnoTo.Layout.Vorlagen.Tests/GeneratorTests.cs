/*
 * Tests the template generator. VorlagenGenerator.Erzeuge runs a placement flow over a data tree.
 * Wiederholung.Platziere instances a catalog template once per record, stacking rows down a
 * column, then moving to the next column and then to new pages. Overflow rules decide what happens
 * when space runs out. Missing templates, undefined master pages and objects outside the page come
 * back as findings with a severity.
 */
using AlnoTo.Layout.Vorlagen;

namespace AlnoTo.Layout.Vorlagen.Tests;

public class GeneratorTests
{
    /// <summary>
    /// A template with one fixed-size text frame, 100 wide and hoehe high (20 by default), so each
    /// row takes exactly that height.
    /// </summary>
    private static Template Zeile(string name, string text, double hoehe = 20)
        => new(name, [new TextFrame(text) { FrameSize = new Size(100, hoehe), Sizing = SizingMode.Fixed }]);

    /// <summary>
    /// Texts of the page's text frames in placement order.
    /// </summary>
    private static IEnumerable<string> Texte(LayoutPage seite) => seite.Objects.OfType<TextFrame>().Select(t => t.Text);

    [Fact]
    public void Erzeuge_SetztFelderBedingungenWiederholungUndSeitenzahlen()
    {
        // "rabatt" is absent from the data, so the sonst branch runs. The repetition filters and
        // sorts on menge and sums it into total for the footer template fuss. The final break asks
        // for a master page that is not defined.
        var ablauf = PlatzierablaufJson.Lies("""
            {"seite":{"breite":300,"hoehe":400},"schritte":[
              {"art":"feld","text":"An {{kunde}}","x":10,"y":350,"breite":200,"hoehe":20},
              {"art":"bedingung","pfad":"rabatt","dann":[{"art":"feld","text":"Rabatt","breite":50}],
               "sonst":[{"art":"feld","text":"ohne Rabatt","breite":50}]},
              {"art":"wiederholung","pfad":"posten","element":"zeile","spalten":[{"x":10,"unten":50,"breite":200,"hoehe":250}],
               "filter":{"pfad":"menge"},"sortierung":{"pfad":"menge"},"summen":[{"name":"total","pfad":"menge"}],
               "berichtsfuss":"fuss"},
              {"art":"seitenzahl","text":"S","x":10,"y":10,"breite":50},
              {"art":"umbruch","musterseite":"fehlt"}]}
            """);
        var katalog = new TemplateCatalog().Define(Zeile("zeile", "{{name}}: {{menge}}")).Define(Zeile("fuss", "Summe {{total}}"));
        var daten = JsonDatenKnoten.Lies("""{"kunde":"Muster","posten":[{"name":"A","menge":10},{"name":"X"},{"name":"B","menge":9}]}""");

        var ergebnis = VorlagenGenerator.Erzeuge(new Vorlage(ablauf, katalog), daten);

        // The break produces a second page, and each page gets its own page-number frame.
        Assert.Equal(2, ergebnis.Dokument.Pages.Count);
        var seite = ergebnis.Dokument.Pages[0];
        // Record X has no menge and is filtered out. B with 9 sorts numerically before A with 10,
        // and the footer shows 10 + 9 = 19.
        Assert.Equal(["An Muster", "ohne Rabatt", "B: 9", "A: 10", "Summe 19"], Texte(seite));
        var zeilen = seite.Objects.OfType<TextFrame>().Skip(2).ToList();
        // The column's bottom is 50 and its height 250, so rows stack down from 300. Each 20-high
        // frame goes 20 lower, giving 280 and 260 for the rows and 240 for the footer.
        Assert.Equal([280d, 260d, 240d], zeilen.Select(z => z.Y));
        Assert.Equal(10, zeilen[0].X);
        Assert.All(ergebnis.Dokument.Pages, s => Assert.Single(s.Objects.OfType<PageNumberFrame>()));
        // The one finding is the error for the missing master page.
        var fund = Assert.Single(ergebnis.Funde);
        Assert.Equal(VorlagenFundSchwere.Fehler, fund.Schwere);
        Assert.Contains("fehlt", fund.Meldung);
        Assert.False(ergebnis.Bericht.HasOverflow);
    }

    [Fact]
    public void Erzeuge_MeldetFehlendeVorlagenUndObjekteAusserhalbDerSeite()
    {
        var ablauf = PlatzierablaufJson.Lies("""
            {"seite":{"breite":100,"hoehe":100},"schritte":[
              {"art":"teilvorlage","vorlage":"nirgends"},
              {"art":"wiederholung","pfad":"p","element":"nirgends","spalten":[{"breite":50,"hoehe":50}]},
              {"art":"feld","text":"breit","x":50,"breite":80,"hoehe":10}]}
            """);

        // With an empty catalog, the teilvorlage and the repetition's element are both missing,
        // which gives two errors. The field reaching from x 50 to 130 on a 100-wide page gives a
        // warning located at "Feld breit", yet it is still placed.
        var ergebnis = VorlagenGenerator.Erzeuge(new Vorlage(ablauf, new TemplateCatalog()), new DatenKnoten("daten"));

        Assert.Equal([VorlagenFundSchwere.Fehler, VorlagenFundSchwere.Fehler, VorlagenFundSchwere.Warnung], ergebnis.Funde.Select(f => f.Schwere));
        Assert.Equal("Feld breit", ergebnis.Funde[2].Stelle);
        Assert.Equal(["breit"], Texte(Assert.Single(ergebnis.Dokument.Pages)));
    }

    /// <summary>
    /// Builds anzahl children named p, where n counts from 1 and g is "a" for the first two and "b"
    /// after that. It places them on a 200 by 200 page of a new document.
    /// </summary>
    private static (WiederholungsErgebnis Ergebnis, LayoutDocument Dokument) Platziere(Wiederholung wiederholung, int anzahl, params Spalte[] spalten)
    {
        var daten = new DatenKnoten("daten");
        for (int i = 1; i <= anzahl; i++)
        {
            daten.FuegeHinzu(new DatenKnoten("p").Setze("n", DatenWert.AusZahl(i)).Setze("g", DatenWert.AusText(i <= 2 ? "a" : "b")));
        }
        var dokument = new LayoutDocument();
        var seite = dokument.AddPage(new PageSize(200, 200));
        return (wiederholung.Platziere(daten, dokument, seite, spalten), dokument);
    }

    [Fact]
    public void Platziere_LaeuftInDieNaechsteSpalteUndAufFolgeseiten()
    {
        // Each column is 40 high, so two 20-high rows fit per column. Four records fill both
        // columns of the first page, and the fifth goes to a new page.
        var (ergebnis, dokument) = Platziere(new Wiederholung(DatenPfad.Lies("p"), Zeile("z", "{{n}}")), 5,
            new Spalte(0, 100, 50, 40), new Spalte(100, 100, 50, 40));

        Assert.Equal((5, 0), (ergebnis.Gesetzt, ergebnis.Ausgelassen));
        Assert.Equal(2, dokument.Pages.Count);
        Assert.Equal(["1", "2", "3", "4"], Texte(dokument.Pages[0]));
        Assert.Equal([0d, 0d, 100d, 100d], dokument.Pages[0].Objects.Select(o => o.X));
        Assert.Equal(["5"], Texte(dokument.Pages[1]));
    }

    [Fact]
    public void Platziere_MeldenHaeltAnUndZaehltDieAusgelassenen()
    {
        // With only Melden, placement stops when the single column is full: two records are set
        // and three are left out. The three are reported in one finding, and no page is added.
        var (ergebnis, dokument) = Platziere(new Wiederholung(DatenPfad.Lies("p"), Zeile("z", "{{n}}")) { Ueberlauf = [UeberlaufRegel.Melden] }, 5,
            new Spalte(0, 100, 50, 40));

        Assert.Equal((2, 3), (ergebnis.Gesetzt, ergebnis.Ausgelassen));
        Assert.Single(dokument.Pages);
        Assert.Contains("3 Datensätze", Assert.Single(ergebnis.Funde).Meldung);
    }

    [Fact]
    public void Platziere_KuerzenSetztDenHinweis()
    {
        // Rows are 15 high, so after two rows the rest is cut and the note "weiter" is placed
        // instead, with three records left out.
        var (ergebnis, dokument) = Platziere(new Wiederholung(DatenPfad.Lies("p"), Zeile("z", "{{n}}", 15))
        {
            Ueberlauf = [UeberlaufRegel.Kuerzen("weiter", new TextStyle(FontSize: 8))],
        }, 5, new Spalte(0, 100, 50, 40));

        Assert.Equal(3, ergebnis.Ausgelassen);
        Assert.Equal(["1", "2", "weiter"], Texte(dokument.Pages[0]));
    }

    [Fact]
    public void Platziere_TeilenLaesstDenTextUeberSpaltenWeiterlaufen()
    {
        var text = string.Join(" ", Enumerable.Repeat("Wort", 40));
        // One AutoSize frame holding 40 words at width 50 is far taller than a column. Teilen
        // splits its text into pieces no taller than 40, NaechsterRahmen moves on to the second
        // column, and Folgeseite moves on to new pages.
        var wiederholung = new Wiederholung(DatenPfad.Lies("p"), new Template("z", [new TextFrame(text) { FrameSize = new Size(50, 0), Sizing = SizingMode.AutoSize }]))
        {
            Ueberlauf = [UeberlaufRegel.Teilen, UeberlaufRegel.NaechsterRahmen, UeberlaufRegel.Folgeseite()],
        };

        var (ergebnis, dokument) = Platziere(wiederholung, 1, new Spalte(0, 100, 50, 40), new Spalte(100, 100, 50, 40));

        Assert.Equal(1, ergebnis.Gesetzt);
        var teile = dokument.Pages.SelectMany(s => s.Objects).Cast<TextFrame>().ToList();
        Assert.True(teile.Count > 2);
        Assert.All(teile, t => Assert.True(t.FrameSize.Height <= 40.001));
        Assert.Equal([0d, 100d], dokument.Pages[0].Objects.Select(o => o.X));
    }

    [Fact]
    public void Platziere_GruppiertMitKopfFussUndGruppensummen()
    {
        // Records with the same g form a group with a header and a footer. The sum s restarts per
        // group: 1 + 2 = 3 for a and 3 + 4 = 7 for b. The 200-high column holds all eight 10-high
        // frames.
        var wiederholung = new Wiederholung(DatenPfad.Lies("p"), Zeile("z", "{{n}}", 10))
        {
            Gruppierung = new Gruppierung(DatenPfad.Lies("g"), Zeile("k", "Gruppe {{g}}", 10), Zeile("f", "Summe {{s}}", 10)),
            Summen = [new Summe("s", DatenPfad.Lies("n"))],
        };

        var (ergebnis, dokument) = Platziere(wiederholung, 4, new Spalte(0, 0, 50, 200));

        Assert.Equal(4, ergebnis.Gesetzt);
        Assert.Equal(["Gruppe a", "1", "2", "Summe 3", "Gruppe b", "3", "4", "Summe 7"], Texte(dokument.Pages[0]));
    }

    [Fact]
    public void Platziere_BerichtskopfFindetAttributeMitDemVergleichDerDaten()
    {
        // The data node compares names case-insensitively, so {{KUNDE}} finds Kunde. The report
        // header, drawn before the rows, already shows the total of 2.
        var daten = new DatenKnoten("daten", StringComparer.OrdinalIgnoreCase).Setze("Kunde", DatenWert.AusText("Muster"));
        daten.FuegeHinzu(new DatenKnoten("p").Setze("n", DatenWert.AusZahl(2)));
        var wiederholung = new Wiederholung(DatenPfad.Lies("p"), Zeile("z", "{{n}}", 10))
        {
            Berichtskopf = Zeile("k", "{{KUNDE}} {{s}}", 10),
            Summen = [new Summe("s", DatenPfad.Lies("n"))],
        };
        var dokument = new LayoutDocument();

        wiederholung.Platziere(daten, dokument, dokument.AddPage(new PageSize(200, 200)), [new Spalte(0, 0, 50, 200)]);

        Assert.Equal(["Muster 2", "2"], Texte(dokument.Pages[0]));
    }

    [Fact]
    public void Platziere_LehntFremdeSeitenAb()
    {
        var wiederholung = new Wiederholung(DatenPfad.Lies("p"), Zeile("z", "x"));

        // The page belongs to a different document than the one passed in, which Platziere rejects
        // with ArgumentException.
        Assert.Throws<ArgumentException>(() => wiederholung.Platziere(new DatenKnoten("d"), new LayoutDocument(),
            new LayoutDocument().AddPage(PageSize.A4), [new Spalte(0, 0, 10, 10)]));
    }
}
