/*
 * Tests the invoice model: Sample builds one two-line Swiss invoice that the totals, check and
 * QR-bill tests start from. SwicoBillingInformationTests also starts from it, so changing any of
 * its values changes expected numbers in both files. Compute is checked for the discount split,
 * VAT and rounding, Check for its ordered issue codes, and ToQrBill and InvoiceParty for what they
 * carry over.
 */
using AlnoTo.Barcode;
using AlnoTo.Rechnung;

namespace AlnoTo.Rechnung.Tests;

public class InvoiceTests
{
    /// <summary>
    /// Returns a new invoice on each call, so a test may change it without touching the others; it
    /// is internal so the billing-line tests can reuse it.
    /// </summary>
    internal static Invoice Sample()
    {
        var invoice = new Invoice
        {
            Number = "2026-0042",
            Date = new DateOnly(2026, 12, 18),
            CustomerReference = "PO 7731",
            Seller = new InvoiceParty { Name = "Muster AG", Street = "Bahnhofstrasse", HouseNumber = "1", PostalCode = "8001", Town = "Zuerich", Country = "CH", VatNumber = "CHE-123.456.789 MWST" },
            Buyer = new InvoiceParty { Name = "Hans Meier", Street = "Dorfweg", HouseNumber = "5", PostalCode = "3000", Town = "Bern", Country = "CH" },
            Discount = InvoiceDiscount.OfPercent(5),
            Rounding = InvoiceRounding.FiveCentimes,
        };
        invoice.Lines.Add(new InvoiceLine("Beratung", 3, 150, 8.1m));
        // This line's net is 2 × 24.50 = 49.00, less its own 10 % = 44.10; with 3 × 150 = 450.00
        // from the line above, that gives LinesTotal 494.10.
        invoice.Lines.Add(new InvoiceLine("Fachbuch", 2, 24.50m, 2.6m, DiscountPercent: 10));
        invoice.PaymentTerms.Add(new InvoicePaymentTerm(2, 10));
        invoice.PaymentTerms.Add(new InvoicePaymentTerm(0, 30));
        return invoice;
    }

    [Fact]
    public void Compute_SplitsTheDiscountOverTheRatesAndRoundsToFiveCentimes()
    {
        var totals = Sample().Compute();

        Assert.Equal(494.10m, totals.LinesTotal);
        // 5 % of 494.10 is 24.705, expected as 24.71; the net amounts below, 427.50 and 41.89, add
        // up to 494.10 − 24.71 = 469.39, so the whole discount is spread over both rates.
        Assert.Equal(24.71m, totals.DiscountAmount);
        Assert.Equal(new[]
        {
            new VatBreakdownEntry(2.6m, 41.89m, 1.09m, 42.98m),
            new VatBreakdownEntry(8.1m, 427.50m, 34.63m, 462.13m),
        }, totals.Vat);
        // Gross is 462.13 + 42.98 = 505.11; rounding to five centimes gives 505.10 and a
        // difference of −0.01.
        Assert.Equal(505.11m, totals.GrossTotal);
        Assert.Equal(-0.01m, totals.RoundingDifference);
        Assert.Equal(505.10m, totals.Total);
    }

    [Fact]
    public void Compute_InclusivePricesTakeTheVatOut()
    {
        // The 116.20 price already holds 8.1 % VAT; after the 8.10 discount the gross 108.10
        // splits into 100.00 net and 8.10 VAT.
        var invoice = new Invoice { VatMode = VatMode.Inclusive, Discount = InvoiceDiscount.OfAmount(8.10m) };
        invoice.Lines.Add(new InvoiceLine("Abo", 1, 116.20m, 8.1m));

        var totals = invoice.Compute();

        var vat = Assert.Single(totals.Vat);
        Assert.Equal(new VatBreakdownEntry(8.1m, 100.00m, 8.10m, 108.10m), vat);
        Assert.Equal(108.10m, totals.Total);
        Assert.Equal(0m, totals.RoundingDifference);
    }

    [Fact]
    public void Check_ReportsMissingDataBySwicoTag()
    {
        var invoice = new Invoice();
        invoice.Lines.Add(new InvoiceLine(" ", 1, 10, -1));

        var report = invoice.Check();

        Assert.False(report.IsUsable);
        Assert.Equal(
            ["swico.10", "swico.11", "swico.30", "swico.20", "invoice.line", "invoice.line.vat", "invoice.vat.number"],
            report.Issues.Select(i => i.Code));
        // Issues[^2] is invoice.line.vat, raised by the −1 rate, and it names the position of its
        // line.
        Assert.Equal("Line 1", report.Issues[^2].Location);
    }

    [Fact]
    public void Check_SampleIsUsable_AndTermsWithoutDiscountAreNoted()
    {
        var invoice = Sample();
        Assert.True(invoice.Check().IsUsable);
        Assert.Empty(invoice.Check().Issues);

        // Removing the first term leaves only the term whose first value is 0, which yields one
        // note of Info severity.
        invoice.PaymentTerms.RemoveAt(0);
        var issue = Assert.Single(invoice.Check().Issues);
        Assert.Equal("swico.terms.discount", issue.Code);
        Assert.Equal(InvoiceIssueSeverity.Info, issue.Severity);
    }

    [Fact]
    public void ToQrBill_TakesPartiesAmountAndBillingInformation()
    {
        var bill = Sample().ToQrBill("CH4431999123000889012", SwissQrReferenceType.Scor, "RF18539007547034");

        Assert.Equal("Muster AG", bill.Creditor.Name);
        Assert.Equal("Hans Meier", bill.UltimateDebtor!.Name);
        Assert.Equal(505.10m, bill.Amount);
        Assert.Equal(SwicoBillingInformation.Build(Sample()), bill.BillingInformation);
    }

    [Fact]
    public void ToQrBill_NeedsBothPartiesAndLeavesANonPositiveAmountOpen()
    {
        var invoice = Sample();
        // With no lines the total is not positive, so the bill is made without an amount.
        invoice.Lines.Clear();
        Assert.Null(invoice.ToQrBill("CH4431999123000889012").Amount);

        invoice.Buyer = null;
        Assert.Throws<InvalidOperationException>(() => invoice.ToQrBill("CH4431999123000889012"));
    }

    [Fact]
    public void Party_AddressLinesLeaveOutSwitzerland_AndQrAddressNeedsPostalCode()
    {
        var party = new InvoiceParty { Name = "A", Street = "Weg", PostalCode = "1000", Town = "B", Country = "de" };

        Assert.Equal(["A", "Weg", "1000 B", "DE"], party.AddressLines());
        // Only Country changes in this copy; lower-case "ch" is still left out, so the comparison
        // ignores case.
        Assert.Equal(["A", "Weg", "1000 B"], (party with { Country = "ch" }).AddressLines());
        Assert.Throws<InvalidOperationException>(() => (party with { PostalCode = " " }).ToQrAddress());
    }
}
