/*
 * Lays out a sample invoice through InvoiceComposer and the layout engine, capturing each page on
 * a recording canvas, and checks the text it produced. Other tests check the Swiss QR-bill label
 * lookup and the formatting of IBANs, references and amounts.
 */
using AlnoTo.Barcode;
using AlnoTo.Layout;
using AlnoTo.Rechnung;
using AlnoTo.Rechnung.QrBill;

namespace AlnoTo.Rechnung.Tests;

public class ComposeAndQrBillTests
{
    [Fact]
    public void Compose_LaysTheInvoiceOutWithFormattedLabels()
    {
        var flow = InvoiceComposer.Compose(InvoiceTests.Sample(), new InvoiceLayoutOptions { Labels = InvoiceLabels.English() });
        // BuildDocument must run first, since the postPass it yields is handed to Durchlaufe.
        var document = flow.BuildDocument(out var postPass, out _);
        var output = new Recording(document);
        document.Durchlaufe(output, out var report, postPass, null);

        var page = Assert.Single(output.Pages);
        // Replays the page's Szene and joins every AnzeigeText with single spaces, so a phrase
        // split across text elements can still match.
        var text = string.Join(" ", SzenenAbspieler.Spiele(page.Szene).Elemente.OfType<AnzeigeText>().Select(t => t.Text));
        // No overflows means the whole invoice fitted on the single page.
        Assert.Empty(report.Overflows);
        Assert.Contains("Invoice 2026-0042", text);
        Assert.Contains("VAT 8.1% 34.63", text);
        Assert.Contains("2% discount within 10 days", text);
        Assert.Contains("Payable within 30 days", text);
        Assert.Contains("Total CHF 505.10", text);
    }

    [Theory]
    [InlineData(SwissQrBillLabel.Receipt, SwissQrBillLanguage.German, "Empfangsschein")]
    [InlineData(SwissQrBillLabel.PayableByNameAddress, SwissQrBillLanguage.French, "Payable par (nom/adresse)")]
    [InlineData(SwissQrBillLabel.InFavourOf, SwissQrBillLanguage.English, "In favour of")]
    public void Labels_FollowTheLabelOrder(SwissQrBillLabel label, SwissQrBillLanguage language, string expected)
    {
        Assert.Equal(expected, SwissQrBillLabels.Get(label, language));
    }

    [Fact]
    public void Labels_RejectUnknownValues()
    {
        // 12 and 4 lie outside the defined values, and each argument is range-checked on its own.
        Assert.Throws<ArgumentOutOfRangeException>(() => SwissQrBillLabels.Get((SwissQrBillLabel)12, SwissQrBillLanguage.German));
        Assert.Throws<ArgumentOutOfRangeException>(() => SwissQrBillLabels.Get(SwissQrBillLabel.Amount, (SwissQrBillLanguage)4));
    }

    [Fact]
    public void Formatting_GroupsIbanReferencesAndAmounts()
    {
        // Spaces are removed and the characters regrouped in fours from the left, so the last
        // group holds the single remaining digit.
        Assert.Equal("CH44 3199 9123 0008 8901 2", SwissQrBillFormatting.FormatIban("CH44 3199912300 0889012"));
        // The 27-digit QR reference is grouped as two digits, then fives.
        Assert.Equal("21 00000 00003 13947 14300 09017", SwissQrBillFormatting.FormatQrReference("210000000003139471430009017"));
        Assert.Equal("RF18 5390 0754 7034", SwissQrBillFormatting.FormatReference(SwissQrReferenceType.Scor, "RF18539007547034"));
        // A blank reference formats to an empty string.
        Assert.Equal("", SwissQrBillFormatting.FormatReference(SwissQrReferenceType.Qrr, " "));
        Assert.Equal("1 234 567.50", SwissQrBillFormatting.FormatAmount(1234567.5m));
        // QR-bill amounts use a space as thousands separator and two decimals, and a minus sign
        // stays in front; InvoiceFormatting uses an apostrophe instead.
        Assert.Equal("-123.00", SwissQrBillFormatting.FormatAmount(-123m));
        Assert.Equal("-1'234.50", InvoiceFormatting.Amount(-1234.5m));
    }

    /// <summary>Records each laid-out page on the layout engine's recording canvas.</summary>
    private sealed class Recording(LayoutDocument document) : IDokumentAusgabe
    {
        /// <summary>
        /// Pages are kept in the order NeueSeite created them; bookmarks, named targets and page
        /// order are ignored.
        /// </summary>
        public List<AufzeichnendeZeichenflaeche> Pages { get; } = [];
        public PageBleed StandardAnschnitt => PageBleed.None;
        public PageBleed StandardMontage => PageBleed.None;
        public StructureElement Strukturwurzel => null!;

        public IZeichenflaeche NeueSeite(PageSize groesse, PageBleed anschnitt, PageBleed montage, int drehung, bool druckbogen)
        {
            // Each page gets its own recording canvas, sharing the document's fonts.
            var page = new AufzeichnendeZeichenflaeche(groesse, document.Fonts);
            Pages.Add(page);
            return page;
        }

        public void Seitenfolge(int[] folge) { }
        public void NachJederSeite(Action<IZeichenflaeche, int, int> rueckruf, int[]? folge, bool getaggt)
        {
            // Calls the callback once for each recorded page with its index and the page total,
            // ignoring folge and getaggt.
            for (int i = 0; i < Pages.Count; i++) { rueckruf(Pages[i], i, Pages.Count); }
        }
        public void Lesezeichen(OutlineItem wurzel) { }
        public void Abschliessen() { }
        public void BenanntesZiel(string name, int seite, double x, double oben) { }
    }
}
