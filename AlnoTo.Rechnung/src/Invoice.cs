/*
 * Holds the invoice as mutable properties and derives three results from them: totals through
 * InvoiceCalculator, a report of regulatory issues, and a Swiss QR-bill. Check and ToQrBill each
 * call Compute afresh, so they reflect the property values at call time. Check builds the Swico
 * billing information only to collect entries that would exceed the section limit, and ToQrBill
 * builds it again for the bill. ToQrBill throws when the seller or buyer is missing, while Check
 * records their absence as errors and carries on.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Helpers;
using AlnoTo.Barcode;

namespace AlnoTo.Rechnung;

/// <summary>
/// Swiss invoice: header, party data, lines, VAT mode and rounding. Build once, derive the
/// QR-bill (<c>ToQrBill</c>) and totals (<c>Compute</c>) from the same
/// instance; optionally run <see cref="Check"/> for regulatory hints first.
/// </summary>
public sealed class Invoice
{
    public string? Number { get; set; }
    public DateOnly? Date { get; set; }
    public DateOnly? ServiceDate { get; set; }
    public DateOnly? ServiceDateEnd { get; set; }

    public string? CustomerReference { get; set; }

    public InvoiceParty? Seller { get; set; }
    public InvoiceParty? Buyer { get; set; }

    /// <summary>
    /// Passed to the QR-bill unchanged.
    /// </summary>
    public string Currency { get; set; } = "CHF";
    public VatMode VatMode { get; set; }
    public InvoiceRounding Rounding { get; set; }
    public InvoiceDiscount Discount { get; set; }

    /// <summary>
    /// The get-only lists are filled by the caller and cannot be replaced.
    /// </summary>
    public IList<InvoiceLine> Lines { get; } = new List<InvoiceLine>();
    public IList<InvoicePaymentTerm> PaymentTerms { get; } = new List<InvoicePaymentTerm>();

    public string? IntroText { get; set; }
    public string? ClosingText { get; set; }

    /// <summary>Rounding and VAT split per the configured <see cref="VatMode"/> and <see cref="Rounding"/>.</summary>
    public InvoiceTotals Compute() => InvoiceCalculator.ComputeTotals(this);

    /// <summary>Non-blocking regulatory pre-check; issues as warnings/errors for the caller.</summary>
    public InvoiceReport Check()
    {
        // Every check runs and none stops early, so one report gathers all warnings, errors and
        // infos together.
        var report = new InvoiceReport();
        if (string.IsNullOrWhiteSpace(Number))
            report.AddIssue($"swico.{SwicoBillingInformation.KeyNumber}", InvoiceIssueSeverity.Warning,
                "Missing invoice number (business reference).", null);
        if (!Date.HasValue)
            report.AddIssue($"swico.{SwicoBillingInformation.KeyDate}", InvoiceIssueSeverity.Warning,
                "Missing invoice date; Swico data should carry a date.", null);
        if (Seller is null)
            report.AddIssue($"swico.{SwicoBillingInformation.KeyUidb}", InvoiceIssueSeverity.Error,
                "Missing seller/monquoter. Swico billing information requires the monquoter UID.", null);
        if (Buyer is null)
            report.AddIssue($"swico.{SwicoBillingInformation.KeyCust}", InvoiceIssueSeverity.Error,
                "Missing buyer/billee. Swico billing information requires the customer address.", null);
        if (Lines.Count == 0)
            report.AddIssue("invoice.lines", InvoiceIssueSeverity.Error, "Invoice has no line items.", null);
        for (var i = 0; i < Lines.Count; i++)
        {
            var line = Lines[i];
            if (string.IsNullOrWhiteSpace(line.Description))
                report.AddIssue("invoice.line", InvoiceIssueSeverity.Error,
                    "Missing description.", $"Line {i + 1}");
            if (line.VatRatePercent < 0)
                report.AddIssue("invoice.line.vat", InvoiceIssueSeverity.Error,
                    $"Negative VAT rate {line.VatRatePercent}%.", $"Line {i + 1}");
            // The bounds themselves are allowed: a 0% or 100% discount raises no warning.
            if (line.DiscountPercent is < 0 or > 100)
                report.AddIssue("invoice.line.discount", InvoiceIssueSeverity.Warning,
                    $"Discount percentage {line.DiscountPercent}% outside 0..100.", $"Line {i + 1}");
        }

        // Totals are computed even when line issues were found above. With no lines, VatTotal and
        // Total are 0, so neither check below fires.
        var totals = Compute();
        // Seller?. means a missing seller with nonzero VAT also raises this warning, in addition
        // to the missing-seller error.
        if (totals.VatTotal != 0 && string.IsNullOrWhiteSpace(Seller?.VatNumber))
            report.AddIssue("invoice.vat.number", InvoiceIssueSeverity.Warning,
                "VAT amounts present but seller has no VAT number.", null);
        if (totals.Total < 0)
            report.AddIssue("invoice.total", InvoiceIssueSeverity.Warning,
                $"Negative total ({totals.Total}). Swico invoices should not be negative; use a credit note.", null);

        // The built billing information is discarded here; only the list of failing entries is
        // used.
        SwicoBillingInformation.Build(this, totals, out var entryFailures);
        if (entryFailures.Count > 0)
            report.AddIssue("swico.section3", InvoiceIssueSeverity.Info,
                "Line(s) lead to an invalid Section 3 " + $"with more than {140} entries. " +
                "Line totals need to be aggregated upstream. Failing entries: " + string.Join(", ", entryFailures) +
                ".", null);

        // The Count guard is needed because All returns true for an empty list.
        if (PaymentTerms.Count > 0 && PaymentTerms.All(t => t.DiscountPercent == 0))
            report.AddIssue("swico.terms.discount", InvoiceIssueSeverity.Info,
                "All payment terms have 0% conditional discount; the discount block (DBR) is optional anyway.", null);
        return report;
    }

    /// <summary>Swiss QR-bill derived from this invoice: creditor = seller, debtor = buyer, amount = invoice total (null unless positive). Seller and buyer must be set.</summary>
    /// <param name="iban">Creditor's IBAN.</param>
    /// <param name="withBillingInformation">Include the Swico billing information (<see cref="SwicoBillingInformation"/>). The values always come from this invoice.</param>
    public SwissQrBill ToQrBill(string iban, SwissQrReferenceType referenceType = default,
        string? reference = null, bool withBillingInformation = true)
    {
        // Both parties are checked before any totals are computed.
        if (Seller is null) throw new InvalidOperationException("Seller is required for a QR-bill.");
        if (Buyer is null) throw new InvalidOperationException("Buyer is required for a QR-bill.");
        var totals = Compute();
        var bill = new SwissQrBill
        {
            Iban = iban,
            Creditor = Seller.ToQrAddress(),
            UltimateDebtor = Buyer.ToQrAddress(),
            Amount = totals.Total > 0 ? totals.Total : null,
            Currency = Currency,
            ReferenceType = referenceType,
            Reference = reference,
        };
        // Build runs again with the totals just computed, so the bill and its billing information
        // agree.
        if (withBillingInformation)
            bill.BillingInformation = SwicoBillingInformation.Build(this, totals);
        return bill;
    }
}
