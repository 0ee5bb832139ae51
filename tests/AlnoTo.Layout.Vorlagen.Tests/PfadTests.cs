using AlnoTo.Layout.Vorlagen;

namespace AlnoTo.Layout.Vorlagen.Tests;

public class PfadTests
{
    private static readonly DatenKnoten Daten = JsonDatenKnoten.Lies(
        """{"kunde":"Muster","posten":[{"name":"A","menge":3},{"name":"B","menge":10}],"kopf":{"nr":17}}""");

    [Theory]
    [InlineData("kunde", "Muster")]
    [InlineData("posten[2]/name", "B")]
    [InlineData("posten/@menge", "3")]
    [InlineData("/kopf/nr", "17")]
    [InlineData("kopf/../kunde", "Muster")]
    public void Wert_FolgtDemPfad(string pfad, string erwartet)
    {
        Assert.Equal(erwartet, DatenPfad.Lies(pfad).Wert(Daten).AlsText());
    }

    [Fact]
    public void Knoten_UndGibtEs_UnterscheidenFehlendVonLeer()
    {
        var kind = Daten.Kinder[0];

        Assert.Equal(2, DatenPfad.Lies("posten").Knoten(Daten).Count);
        Assert.Equal("17", DatenPfad.Lies("/kopf/nr").Wert(kind).AlsText());
        Assert.False(DatenPfad.Lies("posten[3]/name").GibtEs(Daten));
        Assert.True(DatenPfad.Lies("posten[3]/name").Wert(Daten).IstLeer);
    }

    [Theory]
    [InlineData("")]
    [InlineData("a//b")]
    [InlineData("a/")]
    [InlineData("@x/y")]
    [InlineData("a[0]")]
    [InlineData("a[x]")]
    [InlineData("[2]")]
    public void TryLies_LehntFalschePfadeAb(string text)
    {
        Assert.False(DatenPfad.TryLies(text, out _, out var fehler));
        Assert.False(string.IsNullOrEmpty(fehler));
        Assert.Throws<FormatException>(() => DatenPfad.Lies(text));
    }

    [Theory]
    [InlineData("posten/menge", null, "3")]
    [InlineData("posten/menge|0.00", null, "3.00")]
    [InlineData("fehlt|0.00| n/a", null, " n/a")]
    [InlineData("posten[2]/menge|#,##0.0", "de-DE", "10,0")]
    public void Bindung_FormatiertMitVorgabeUndKultur(string text, string? kultur, string erwartet)
    {
        var formate = kultur is null ? null : Formatangaben.Zu(kultur);

        Assert.Equal(erwartet, Bindung.Lies(text).Text(Daten, formate));
    }

    [Fact]
    public void Formatangaben_Zu_KenntNurBekannteKulturen()
    {
        Assert.Same(Formatangaben.DeCh, Formatangaben.Zu("de-CH"));
        Assert.Null(Formatangaben.Zu("xx-YY"));
    }

    [Fact]
    public void Platzhalter_ErsetztAttributeUndFindetSchluessel()
    {
        Assert.Equal("An Muster.", Platzhalter.Ersetze("An {{kunde}}.", Daten));
        Assert.Equal(["kunde", "a/b"], Platzhalter.Finde("{{ kunde }} und {{a/b}} {{offen"));
    }

    [Theory]
    [InlineData(3.0, DatenArt.Zahl, "3")]
    [InlineData(double.NaN, DatenArt.Text, "NaN")]
    public void Ausdrucksbindung_AlsDatenWert_NimmtNurEndlicheZahlen(double zahl, DatenArt art, string text)
    {
        var wert = Ausdrucksbindung.AlsDatenWert(AlnoTo.Formeln.FormelWert.Aus(zahl));

        Assert.Equal(art, wert.Art);
        Assert.Equal(text, wert.AlsText());
    }

    [Fact]
    public void Ausdrucksbindung_AlsDatenWert_MitternachtIstEinTag()
    {
        var tag = Ausdrucksbindung.AlsDatenWert(AlnoTo.Formeln.FormelWert.Aus(new DateTime(2026, 3, 1)));
        var zeit = Ausdrucksbindung.AlsDatenWert(AlnoTo.Formeln.FormelWert.Aus(new DateTime(2026, 3, 1, 8, 30, 0)));

        Assert.Equal(new DateOnly(2026, 3, 1), tag.Tag);
        Assert.Equal(new DateTimeOffset(2026, 3, 1, 8, 30, 0, TimeSpan.Zero), zeit.Zeitpunkt);
    }
}
