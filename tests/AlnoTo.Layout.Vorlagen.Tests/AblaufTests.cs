/*
 * Tests for the JSON reader of placement sequences. One test parses page, culture, master page and
 * five kinds of step, then checks the typed steps it yields. A theory feeds malformed inputs and
 * requires the thrown PlatzierablaufException to name the faulty place or reason. A last test
 * checks that deep nesting is refused.
 */
using AlnoTo.Barcode;
using AlnoTo.Layout.Vorlagen;

namespace AlnoTo.Layout.Vorlagen.Tests;

public class AblaufTests
{
    [Fact]
    public void Lies_LiestSeiteKulturUndSchritte()
    {
        // Omitted fields fall back to defaults. The page-number step gets the text "{page}", and
        // the sum without "art" becomes a plain sum beside the counting one.
        var ablauf = PlatzierablaufJson.Lies("""
            {"seite":{"breite":300,"hoehe":400},"kultur":"de-CH","musterseite":"M","schritte":[
              {"art":"feld","text":"x","breite":100,"groesse":9,"ausrichtung":"rechts"},
              {"art":"bedingung","pfad":"a","gleich":"1","dann":[{"art":"umbruch"}]},
              {"art":"barcode","symbologie":"code39","inhalt":"A1","balkenhoehe":20,"klarschrift":false},
              {"art":"wiederholung","pfad":"p","element":"z","spalten":[{"breite":100,"hoehe":200}],
               "ueberlauf":["melden",{"kuerzen":"..."}],"sortierung":{"pfad":"n","absteigend":true},
               "summen":[{"name":"s","pfad":"n"},{"name":"c","art":"anzahl"}]},
              {"art":"seitenzahl","breite":50}]}
            """);

        Assert.Equal(300, ablauf.Seitengroesse.WidthPoints);
        // The culture name maps to a shared Formatangaben instance, so the test checks identity,
        // not equality.
        Assert.Same(Formatangaben.DeCh, ablauf.Kultur);
        Assert.Equal("M", ablauf.Musterseite);
        var feld = Assert.IsType<FeldSchritt>(ablauf.Schritte[0]);
        Assert.Equal(9, feld.Stil.FontSize);
        Assert.Equal(TextAlignment.Right, feld.Stil.Alignment);
        Assert.IsType<UmbruchSchritt>(Assert.Single(Assert.IsType<BedingungSchritt>(ablauf.Schritte[1]).Dann));
        var barcode = Assert.IsType<BarcodeSchritt>(ablauf.Schritte[2]);
        Assert.Equal((BarcodeSymbology.Code39, 20, false), (barcode.Symbologie, barcode.Balkenhoehe, barcode.Klarschrift));
        var wiederholung = Assert.IsType<WiederholungSchritt>(ablauf.Schritte[3]);
        // Overflow rules keep their list order, and the object form carries its truncation text.
        Assert.Equal([UeberlaufRegel.Melden, UeberlaufRegel.Kuerzen("...")], wiederholung.Ueberlauf);
        Assert.True(wiederholung.Sortierung!.Absteigend);
        Assert.Equal([SummenArt.Summe, SummenArt.Anzahl], wiederholung.Summen.Select(s => s.Art));
        Assert.Equal("{page}", Assert.IsType<SeitenzahlSchritt>(ablauf.Schritte[4]).Text);
    }

    /// <summary>
    /// Each case pairs bad input with a message fragment. The inputs cover an unknown step kind or
    /// property, a missing width, a numeric-string symbology, a fractional bar height, an empty
    /// column list, a sum without a path, a path with a doubled slash, an unrecognised culture, a
    /// page without height, and cut-off JSON.
    /// </summary>
    [Theory]
    [InlineData("""{"schritte":[{"art":"kreis"}]}""", "schritte[0].art")]
    [InlineData("""{"schritte":[{"art":"feld","text":"x"}]}""", "'breite' fehlt")]
    [InlineData("""{"schritte":[{"art":"umbruch","farbe":"rot"}]}""", "unbekannte Eigenschaft 'farbe'")]
    [InlineData("""{"schritte":[{"art":"barcode","symbologie":"1","inhalt":"x"}]}""", ".symbologie")]
    [InlineData("""{"schritte":[{"art":"barcode","symbologie":"Qr","inhalt":"x","balkenhoehe":40.5}]}""", ".balkenhoehe")]
    [InlineData("""{"schritte":[{"art":"wiederholung","pfad":"p","element":"z","spalten":[]}]}""", "mindestens eine Spalte")]
    [InlineData("""{"schritte":[{"art":"wiederholung","pfad":"p","element":"z","spalten":[{"breite":1,"hoehe":1}],"summen":[{"name":"s"}]}]}""", "'pfad' fehlt")]
    [InlineData("""{"schritte":[{"art":"bedingung","pfad":"a//b","dann":[]}]}""", "schritte[0].pfad")]
    [InlineData("""{"kultur":"xx","schritte":[]}""", "kultur")]
    [InlineData("""{"seite":{"breite":10},"schritte":[]}""", "'hoehe' fehlt")]
    [InlineData("""{"schritte":[""", "kein gültiges JSON")]
    public void Lies_NenntDieFehlerstelle(string json, string teil)
    {
        var fehler = Assert.Throws<PlatzierablaufException>(() => PlatzierablaufJson.Lies(json));

        Assert.Contains(teil, fehler.Message);
    }

    [Fact]
    public void Lies_BegrenztDieVerschachtelung()
    {
        // Builds 66 nested condition steps, each adding an array and an object to the JSON depth,
        // around an empty innermost "dann". The reader must stop with a "zu tief" message.
        var json = """{"schritte":""" + string.Concat(Enumerable.Repeat("""[{"art":"bedingung","pfad":"a","dann":""", 66))
            + "[]" + string.Concat(Enumerable.Repeat("}]", 66)) + "}";

        Assert.Contains("zu tief", Assert.Throws<PlatzierablaufException>(() => PlatzierablaufJson.Lies(json)).Message);
    }
}
