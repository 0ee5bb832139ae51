/*
 * Exercises the formula engine. Formel.Parse reports validity, the error position and the fields,
 * cell references, names and functions a formula uses. Formel.Auswerten evaluates text against a
 * FormelKontext that holds fields, cells keyed by (row, column), named ranges and a fixed clock.
 * Reference parsing, conversion between dates and Excel serial numbers, and the function catalogue
 * are covered too.
 */
using AlnoTo.Formeln;

namespace AlnoTo.Formeln.Tests;

public class FormelTests
{
    /// <summary>
    /// The clock is fixed at noon on 2025-01-15, a Wednesday, so TODAY() is stable. Cells A1:A3
    /// hold 1, 3 and 5, B1:B3 hold 10, 30 and 50, A4 is text and A5 is an error. Tab names A1:B3.
    /// </summary>
    private static FormelKontext Kontext()
    {
        var kontext = new FormelKontext { Uhr = () => new DateTime(2025, 1, 15, 12, 0, 0) };
        kontext.Felder["Netto"] = 150;
        kontext.Felder["Name"] = "Abend";
        kontext.Zellen[(1, 1)] = 1;
        kontext.Zellen[(2, 1)] = 3;
        kontext.Zellen[(3, 1)] = 5;
        kontext.Zellen[(1, 2)] = 10;
        kontext.Zellen[(2, 2)] = 30;
        kontext.Zellen[(3, 2)] = 50;
        kontext.Zellen[(4, 1)] = "x";
        kontext.Zellen[(5, 1)] = FormelWert.Fehlerwert(FormelFehler.NV);
        kontext.Namen["Tab"] = new FormelBezug(1, 1, 3, 2);
        return kontext;
    }

    [Fact]
    public void Parse_ReportsFieldsReferencesNamesAndFunctions()
    {
        // [Netto] and [netto] count as one field, kept in the first spelling. The bare word Rabatt
        // is reported as the name RABATT. Function names are upper-cased and listed in order of
        // appearance. A1:B2 becomes rows 1 to 2, columns 1 to 2, and $C$3 drops its dollar signs.
        var formel = Formel.Parse("=SUM(A1:B2, [Netto], [netto]) + Rabatt * abs(-$C$3)");

        Assert.True(formel.IstGueltig);
        Assert.Equal(["Netto"], formel.Felder);
        Assert.Equal([new FormelBezug(1, 1, 2, 2), new FormelBezug(3, 3)], formel.Bezuege);
        Assert.Equal(["RABATT"], formel.Namen);
        Assert.Equal(["SUM", "ABS"], formel.Funktionen);
    }

    /// <summary>
    /// Positions are zero-based character offsets into the raw text, leading blanks included. "
    /// =1+" fails at 5, its end. The unterminated string fails at 0, where it opens. In "1 2" the
    /// second number, at 2, is unexpected.
    /// </summary>
    [Theory]
    [InlineData("  =1+", 5)]
    [InlineData("(1", 2)]
    [InlineData("\"abc", 0)]
    [InlineData("1 2", 2)]
    public void Parse_InvalidFormula_GivesPositionAndEvaluatesToValueError(string text, int stelle)
    {
        var formel = Formel.Parse(text);

        Assert.False(formel.IstGueltig);
        Assert.Equal(stelle, formel.FehlerStelle);
        Assert.NotNull(formel.Fehlermeldung);
        // An invalid formula still evaluates, and always to the Wert error.
        Assert.Equal(FormelFehler.Wert, formel.Auswerten(Kontext()).Fehler);
    }

    /// <summary>
    /// Worked results: 1+2*3^2 is 1+2*9 = 19. -2^2 is -4, so unary minus binds looser than ^.
    /// "a"&amp;1+2 gives "a3" because + runs before &amp;. AVERAGE(Tab) is (1+3+5+10+30+50)/6 =
    /// 16.5. ROUND(-2.5) rounds away from zero. VLOOKUP(4, Tab, 2, 1) picks the row keyed 3, the
    /// largest key not above 4, giving 30. WEEKDAY mode 2 counts Monday as 1, so Wednesday gives 3.
    /// </summary>
    [Theory]
    [InlineData("1+2*3^2", "19")]
    [InlineData("-2^2", "-4")]
    [InlineData("\"a\"&1+2", "a3")]
    [InlineData("\"abc\"=\"ABC\"", "TRUE")]
    [InlineData("SUM(A1:A4)", "9")]
    [InlineData("AVERAGE(Tab)", "16.5")]
    [InlineData("IF([Netto]>100, \"gross\", 1/0)", "gross")]
    [InlineData("ROUND(-2.5)", "-3")]
    [InlineData("ROUND(1234.567,-2)", "1200")]
    [InlineData("VLOOKUP(4, Tab, 2, 1)", "30")]
    [InlineData("MID(\"abcdef\",3,2)", "cd")]
    [InlineData("SUBSTITUTE(\"a-b-c\",\"-\",\"+\",2)", "a-b+c")]
    [InlineData("TEXTJOIN(\"/\", TRUE, A1:A4)", "1/3/5/x")]
    [InlineData("DATE(2024,1,31)+30", "2024-03-01")]
    [InlineData("EDATE(DATE(2024,1,31),1)", "2024-02-29")]
    [InlineData("DATEDIF(DATE(2020,5,10),DATE(2024,5,9),\"Y\")", "3")]
    [InlineData("TEXT(DATE(2024,3,5),\"dd.mm.yyyy\")", "05.03.2024")]
    [InlineData("TEXT(DATE(2024,3,5),\"d\")", "5")]
    [InlineData("TEXT(1234.5,\"#,##0.00\")", "1,234.50")]
    [InlineData("WEEKDAY(TODAY(),2)", "3")]
    [InlineData("NETWORKDAYS(DATE(2025,1,6),DATE(2025,1,10),DATE(2025,1,8))", "4")]
    [InlineData("IFERROR(A5, \"ersatz\")", "ersatz")]
    [InlineData("ERROR.TYPE(1/0)", "2")]
    public void Auswerten_FollowsTheEvaluatorRules(string text, string erwartet)
    {
        // In the IF case the unchosen branch 1/0 does not spoil the result. DATE(2024,1,31)+30
        // reaches 1 March in the leap year, and EDATE clamps 31 January to 29 February. DATEDIF
        // counts whole years only, so one day short of four gives 3. NETWORKDAYS counts Monday to
        // Friday and drops the holiday on the 8th, leaving 4.
        Assert.Equal(erwartet, Formel.Auswerten(text, Kontext()).Text);
    }

    /// <summary>
    /// A4 is text and is skipped inside ranges, so AND(A1:A4, TRUE) is true, and OR still finds 2
    /// beside the text-only A4:A4. OR and AND over 1, 3 and 5 are both TRUE, so the comparison
    /// holds.
    /// </summary>
    [Theory]
    [InlineData("AND(A1:A4, TRUE)", true)]
    [InlineData("AND(A1, 0)", false)]
    [InlineData("OR(0, A4:A4, 2)", true)]
    [InlineData("OR(A1:A3) = AND(A1:A3)", true)]
    public void AndOr_TakeRangesCellByCellAndSkipText(string text, bool erwartet)
    {
        var wert = Formel.Auswerten(text, Kontext());

        Assert.Equal(FormelArt.Wahrheitswert, wert.Art);
        Assert.Equal(erwartet, wert.Wahrheitswert);
    }

    /// <summary>
    /// A range used in arithmetic gives Wert, and an error cell passes its NV on. 10^400 overflows
    /// to Zahl. DATE rejects 30 February with Zahl instead of rolling over. IFNA catches only NV,
    /// so the Div0 from 1/0 comes through. Without a fourth argument VLOOKUP finds no row for 9,
    /// and column 3 of the two-column Tab gives Bezug. The literal #REF! parses as the Bezug error.
    /// </summary>
    [Theory]
    [InlineData("1/0", FormelFehler.Div0)]
    [InlineData("\"abc\"+1", FormelFehler.Wert)]
    [InlineData("FOO(1)", FormelFehler.Name)]
    [InlineData("Unbekannt", FormelFehler.Name)]
    [InlineData("[Fehlt]", FormelFehler.Name)]
    [InlineData("A1:A3+1", FormelFehler.Wert)]
    [InlineData("A5+1", FormelFehler.NV)]
    [InlineData("VLOOKUP(9, Tab, 2)", FormelFehler.NV)]
    [InlineData("VLOOKUP(1, Tab, 3)", FormelFehler.Bezug)]
    [InlineData("10^400", FormelFehler.Zahl)]
    [InlineData("DATE(2024,2,30)", FormelFehler.Zahl)]
    [InlineData("AND(A4:A4)", FormelFehler.Wert)]
    [InlineData("IFNA(1/0, 0)", FormelFehler.Div0)]
    [InlineData("#REF!", FormelFehler.Bezug)]
    public void Auswerten_ReturnsErrorValues(string text, FormelFehler fehler)
    {
        var wert = Formel.Auswerten(text, Kontext());

        Assert.True(wert.IstFehler);
        Assert.Equal(fehler, wert.Fehler);
        // The text of an error value is its code as given by FormelWert.Code.
        Assert.Equal(FormelWert.Code(fehler), wert.Text);
    }

    [Fact]
    public void AlleBezuege_ResolvesNamesThroughTheContext()
    {
        // The name Tab is resolved through the context to its range, while the unknown name Fehlt
        // adds nothing.
        var formel = Formel.Parse("SUM(Tab, C3, Fehlt)");

        Assert.Equal([new FormelBezug(1, 1, 3, 2), new FormelBezug(3, 3)], formel.AlleBezuege(Kontext()));
        // Lies trims blanks, drops dollar signs and orders the corners, so C7:$B$6 gives rows 6 to
        // 7, columns 2 to 3. Text with anything after the reference gives null.
        Assert.Equal(new FormelBezug(6, 2, 7, 3), FormelBezug.Lies(" C7:$B$6 "));
        Assert.Null(FormelBezug.Lies("B6+1"));
    }

    /// <summary>
    /// Real dates skip serial 60: 28 February 1900 is 59 and 1 March is 61. The time of day becomes
    /// the fraction, so noon adds 0.5.
    /// </summary>
    [Theory]
    [InlineData("1900-01-01", 1)]
    [InlineData("1900-02-28", 59)]
    [InlineData("1900-03-01", 61)]
    [InlineData("2025-01-15T12:00:00", 45672.5)]
    public void ExcelSeriennummer_CountsTheLeapDayOf1900(string datum, double seriennummer)
    {
        var tag = DateTime.Parse(datum, System.Globalization.CultureInfo.InvariantCulture);

        Assert.Equal(seriennummer, Formel.ExcelSeriennummer(tag));
        Assert.Equal(tag, Formel.ExcelDatum(seriennummer));
    }

    [Fact]
    public void ExcelDatum_Serial60IsThe28thOfFebruary()
    {
        // Serial 60 has no day of its own and maps back to 28 February.
        Assert.Equal(new DateTime(1900, 2, 28), Formel.ExcelDatum(60));
    }

    [Fact]
    public void Funktionen_EveryListedFunctionIsKnownToTheEvaluator()
    {
        // Finde matches names regardless of case.
        Assert.Equal("SUM", FormelFunktionen.Finde("sum")?.Name);
        foreach (var funktion in FormelFunktionen.Alle)
        {
            // Calling without arguments may fail on the argument count, but never as an unknown name.
            var wert = Formel.Auswerten(funktion.Name + "()", Kontext());
            Assert.False(wert.Fehler == FormelFehler.Name, funktion.Name + ": " + wert.Meldung);
        }
    }
}
