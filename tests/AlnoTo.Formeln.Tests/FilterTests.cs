/*
 * Checks the filter model: single conditions (FilterBedingung) are tested against a fresh context
 * of named fields. Groups and negations are built with FilterAusdruck.Und/Oder and FilterNicht.
 * FilterAusdruck.AusFormel turns formula text into the matching filter node, and AlsFormel writes
 * it back. Every test builds its own context through Kontext, so no state is shared between cases.
 */
using AlnoTo.Formeln;

namespace AlnoTo.Formeln.Tests;

public class FilterTests
{
    /// <summary>
    /// Six fields cover a number, text, empty text, a date and an error value. The lowercase "at"
    /// lets the cases below show that text matching ignores case.
    /// </summary>
    private static FormelKontext Kontext()
    {
        var kontext = new FormelKontext();
        kontext.Felder["Preis"] = 15;
        kontext.Felder["Name"] = "Abend";
        kontext.Felder["Land"] = "at";
        kontext.Felder["Leer"] = "";
        kontext.Felder["Datum"] = new DateTime(2024, 6, 1);
        kontext.Felder["Kaputt"] = FormelWert.Fehlerwert(FormelFehler.NV);
        return kontext;
    }

    /// <summary>
    /// Worked cases: "BEN" is found in "Abend" despite its case. "9" against 15 is true, so the
    /// comparison is numeric, since as text "15" sorts before "9". The empty field is never greater
    /// than "0". The error field fails both NichtLeer and Ungleich.
    /// </summary>
    [Theory]
    [InlineData("Name", FilterArt.Enthaelt, "BEN", true)]
    [InlineData("Name", FilterArt.BeginntMit, "ab", true)]
    [InlineData("Name", FilterArt.EndetMit, "ab", false)]
    [InlineData("Land", FilterArt.Gleich, "AT", true)]
    [InlineData("Preis", FilterArt.Gleich, "15", true)]
    [InlineData("Preis", FilterArt.Groesser, "9", true)]
    [InlineData("Name", FilterArt.Kleiner, "b", true)]
    [InlineData("Leer", FilterArt.Leer, null, true)]
    [InlineData("Leer", FilterArt.Groesser, "0", false)]
    [InlineData("Kaputt", FilterArt.NichtLeer, null, false)]
    [InlineData("Kaputt", FilterArt.Ungleich, "x", false)]
    public void Bedingung_Erfuellt(string feld, FilterArt art, string? wert, bool erwartet)
    {
        // A null value means the kind takes no operand, so FormelWert.Leer is passed.
        var bedingung = new FilterBedingung(feld, art, wert is null ? FormelWert.Leer : FormelWert.Aus(wert));

        Assert.Equal(erwartet, bedingung.Erfuellt(Kontext()));
    }

    [Fact]
    public void Build_GroupsNegationAndFactoriesEvaluate()
    {
        // 2024-06-01 lies inside the year range, and "at" matches "AT" in the list, so both parts
        // hold on their own.
        var zwischen = FilterBedingung.Zwischen("Datum", new DateTime(2024, 1, 1), new DateTime(2024, 12, 31));
        var liste = FilterBedingung.InListe("Land", "DE", "AT");
        // The null part is skipped. The negated list makes the AND false, while the OR with
        // zwischen is true again. Und with a single remaining part returns that part itself, as
        // asserted below.
        var filter = FilterAusdruck.Und(zwischen, null, new FilterNicht(liste));

        Assert.True(zwischen.Erfuellt(Kontext()));
        Assert.True(liste.Erfuellt(Kontext()));
        Assert.False(filter.Erfuellt(Kontext()));
        Assert.True(FilterAusdruck.Oder(filter, zwischen).Erfuellt(Kontext()));
        Assert.Same(zwischen, FilterAusdruck.Und(null, zwischen));
        // Felder lists each field once, in order of first use.
        Assert.Equal(["Datum", "Land"], filter.Felder);
        // Groesser without a value, and a comparison against an error value, are both rejected at
        // construction.
        Assert.Throws<ArgumentException>(() => new FilterBedingung("Preis", FilterArt.Groesser));
        Assert.Throws<ArgumentException>(() => new FilterBedingung("Preis", FilterArt.Gleich, FormelWert.Fehlerwert(FormelFehler.NV)));
    }

    /// <summary>
    /// Each text is recognised as one condition kind and must come back unchanged from AlsFormel,
    /// spacing and quoting included. Zwischen holds because 15 lies between 10 and 20. The Groesser
    /// case holds because 2024-06-01 is later than noon on 2024-05-31.
    /// </summary>
    [Theory]
    [InlineData("AND([Preis] >= 10, [Preis] <= 20)", FilterArt.Zwischen)]
    [InlineData("OR([Land] = \"DE\", [Land] = \"AT\")", FilterArt.InListe)]
    [InlineData("ISNUMBER(SEARCH(\"ben\", [Name]))", FilterArt.Enthaelt)]
    [InlineData("RIGHT([Name], 3) = \"end\"", FilterArt.EndetMit)]
    [InlineData("[Leer] = \"\"", FilterArt.Leer)]
    [InlineData("[Datum] > DATE(2024, 5, 31) + 0.5", FilterArt.Groesser)]
    [InlineData("[Preis] <> -3", FilterArt.Ungleich)]
    public void AusFormel_ReadsConditionsAndWritesThemBack(string text, FilterArt art)
    {
        var filter = Assert.IsType<FilterBedingung>(FilterAusdruck.AusFormel(text));

        Assert.Equal(art, filter.Art);
        Assert.True(filter.Erfuellt(Kontext()));
        Assert.Equal(text, filter.AlsFormel());
    }

    [Fact]
    public void AusFormel_GroupsNegationAndFreeFormulas()
    {
        // NOT([Preis] > 5) is false for 15, so the group is true only through LEFT("Abend", 2) =
        // "Ab".
        var gruppe = Assert.IsType<FilterGruppe>(FilterAusdruck.AusFormel("OR(NOT([Preis] > 5), LEFT([Name], 2) = \"Ab\")"));
        Assert.Equal(FilterVerknuepfung.Oder, gruppe.Verknuepfung);
        Assert.IsType<FilterNicht>(gruppe.Teile[0]);
        Assert.True(gruppe.Erfuellt(Kontext()));

        // A formula that maps to no condition is kept whole and evaluated as a formula.
        var formel = Assert.IsType<FilterFormel>(FilterAusdruck.AusFormel("= [Preis] * 2 > 20"));
        Assert.True(formel.Erfuellt(Kontext()));
        // 15 * 2 = 30 makes the formula true. The leading equals sign and the blank after it are
        // dropped when it is written back.
        Assert.Equal("[Preis] * 2 > 20", formel.AlsFormel());
        // Blank text yields no filter at all.
        Assert.Null(FilterAusdruck.AusFormel("  "));
    }
}
