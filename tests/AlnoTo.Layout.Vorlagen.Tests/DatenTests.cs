/*
 * Tests how JSON, XML, CSV and DataContext inputs become DatenKnoten trees of named nodes with
 * attributes, content and children, and that faulty input surfaces as DatenQuelleException.
 */
using AlnoTo.Layout.Vorlagen;

namespace AlnoTo.Layout.Vorlagen.Tests;

public class DatenTests
{
    [Fact]
    public void JsonLies_MachtFelderZuAttributenUndListenZuGleichnamigenKindern()
    {
        // The root is named "daten". Scalar fields become attributes: true becomes "wahr" and null
        // an empty value. Each array element becomes a child named after its key, with a link back
        // to its parent.
        var wurzel = JsonDatenKnoten.Lies("""{"kunde":"Muster","aktiv":true,"leer":null,"posten":[{"preis":1.5},{"preis":2}]}""");

        Assert.Equal("daten", wurzel.Name);
        Assert.Equal("Muster", wurzel.Attribute["kunde"].Text);
        Assert.Equal("wahr", wurzel.Attribute["aktiv"].Text);
        Assert.True(wurzel.Attribute["leer"].IstLeer);
        Assert.Equal(["posten", "posten"], wurzel.Kinder.Select(k => k.Name));
        Assert.Equal(DatenArt.Zahl, wurzel.Kinder[1].Attribute["preis"].Art);
        Assert.Same(wurzel, wurzel.Kinder[0].Eltern);
    }

    [Theory]
    [InlineData("""{"a":""")]
    [InlineData("""{"a":{"b":{"c":{}}}}""")]
    [InlineData("""[1,2,3,4]""")]
    public void JsonLies_MeldetFehlerUndGrenzenAlsDatenQuelleException(string json)
    {
        // With a depth limit of 3 and a node limit of 4, each input must fail with
        // DatenQuelleException and not with another exception type.
        Assert.Throws<DatenQuelleException>(() => JsonDatenKnoten.Lies(json, "daten", new DatenGrenzen(MaxTiefe: 3, MaxKnoten: 4)));
    }

    [Fact]
    public void XmlLies_MachtAttributeZuFeldernUndTextZumInhalt()
    {
        // The namespace declaration does not become an attribute, whitespace between children
        // leaves the root's content empty, and the prefixed x:p is found by its local name p.
        var wurzel = XmlDatenKnoten.Lies("""<r xmlns:x="urn:x" nr="7"><kunde>Muster</kunde> <posten x:p="1"/></r>""");

        Assert.Equal("r", wurzel.Name);
        Assert.Equal(["nr"], wurzel.Attribute.Keys);
        Assert.True(wurzel.Inhalt.IstLeer);
        Assert.Equal("Muster", wurzel.Kinder[0].Inhalt.Text);
        Assert.Equal("1", wurzel.Kinder[1].Attribute["p"].Text);
    }

    /// <summary>
    /// A DTD declaring an entity, mismatched tags and an empty string are all refused.
    /// </summary>
    [Theory]
    [InlineData("<!DOCTYPE r [<!ENTITY e \"x\">]><r>&e;</r>")]
    [InlineData("<r><a></r>")]
    [InlineData("")]
    public void XmlLies_LehntDtdUndKaputtesXmlAb(string xml)
    {
        Assert.Throws<DatenQuelleException>(() => XmlDatenKnoten.Lies(xml));
    }

    [Fact]
    public void FromCsv_ErkenntSemikolonUndAnfuehrungszeichen()
    {
        // The header has a comma only inside a field name, so semicolon is taken as the separator.
        // Quoted fields may hold semicolons and doubled quotes, and names match regardless of
        // case. The short second row yields an empty Betrag, and 12,50 stays text.
        var quelle = DataMergeSource.FromCsv("Name;Ort,Teil;Betrag\r\n\"Huber; Sohn\";\"Bern \"\"Mitte\"\"\";12,50\r\nMeier\r\n");

        Assert.Equal(["Name", "Ort,Teil", "Betrag"], quelle.FieldNames);
        Assert.Equal(2, quelle.Records.Count);
        Assert.True(quelle.Records[0].TryGet("name", out var name));
        Assert.Equal("Huber; Sohn", name);
        Assert.True(quelle.Records[0].TryGet("Ort,Teil", out var ort));
        Assert.Equal("Bern \"Mitte\"", ort);
        Assert.True(quelle.Records[1].TryGet("Betrag", out var betrag));
        Assert.Equal("", betrag);
        Assert.Equal("12,50", quelle.Records[0].AlsDatenKnoten().Attribute["Betrag"].Text);
    }

    [Fact]
    public void DataContext_MergeUeberschreibtUndLaesstBeideUnveraendert()
    {
        // Merge returns a new context in which the argument's values win, while basis keeps b = 2.
        var basis = new DataContext().Set("a", "1").Set("b", "2");
        var zusammen = basis.Merge(new DataContext().Set("b", "3"));

        Assert.Equal("3", zusammen.Get("b"));
        Assert.Equal("2", basis.Get("b"));
        Assert.Equal("1", zusammen.AlsDatenKnoten().Attribute["a"].Text);
    }
}
