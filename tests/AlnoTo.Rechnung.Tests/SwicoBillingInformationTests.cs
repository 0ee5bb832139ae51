/*
 * Checks the Swico billing line built from an invoice: the order and format of its tags, escaping
 * of slashes and backslashes, and how optional tags are dropped to fit MaxLength.
 */
using AlnoTo.Rechnung;

namespace AlnoTo.Rechnung.Tests;

public class SwicoBillingInformationTests
{
    [Fact]
    public void Build_WritesTheTagsInOrder()
    {
        var line = SwicoBillingInformation.Build(InvoiceTests.Sample());

        // The date 2026-12-18 appears as 261218, the VAT number keeps only its digits, and /32/
        // pairs each rate with the gross from its Compute breakdown entry.
        Assert.Equal("//S1/10/2026-0042/11/261218/20/PO 7731/30/123456789/32/2.6:42.98;8.1:462.13/40/2:10;0:30", line);
    }

    [Fact]
    public void Build_EscapesSlashesAndBackslashes_AndWritesASingleRateAlone()
    {
        var invoice = new Invoice { Number = @"A/1\2" };
        invoice.Lines.Add(new InvoiceLine("x", 1, 10, 8.1m));

        Assert.Equal(@"//S1/10/A\/1\\2/32/8.1", SwicoBillingInformation.Build(invoice));
    }

    [Fact]
    public void Build_DropsOptionalTagsUntilItFits_AndNeedsANumber()
    {
        var invoice = InvoiceTests.Sample();
        invoice.CustomerReference = new string('R', 90);

        var line = SwicoBillingInformation.Build(invoice, invoice.Compute(), out var omitted);

        // The 90-character reference pushes the line past MaxLength, and dropping tag 20 alone is
        // enough to fit.
        Assert.Equal(["20"], omitted);
        Assert.True(line!.Length <= SwicoBillingInformation.MaxLength);
        Assert.DoesNotContain("/20/", line);
        Assert.Null(SwicoBillingInformation.Build(new Invoice()));
    }
}
