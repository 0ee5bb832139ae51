/*
 * Turns an invoice specification into a PDF. Text fields are filled from the request data through
 * placeholder substitution, and the page size is parsed. Enum options fall back to their defaults
 * with a warning, and lines and payment terms are copied across. The invoice's own check adds its
 * issues as warnings and can abort the run. An optional Swiss QR payment part is attached before
 * the composed flow is built. The caller's warnings list is appended to throughout and handed back
 * with the result. Any exception ends in a failed result carrying the exception type and message.
 */
namespace Wellavik.PDFTools.Generation;

using System;
using System.Collections.Generic;
using AlnoTo.Barcode;
using AlnoTo.Layout;
using AlnoTo.Layout.Pdf;
using AlnoTo.Layout.Vorlagen;
using AlnoTo.Rechnung;
using AlnoTo.Rechnung.QrBill;

public static partial class DocumentGenerator
{
    /// <summary>
    /// Erzeugt eine Rechnung aus der <c>invoice</c>-Angabe: Positionen, Rabatt, Zahlungsbedingungen
    /// und auf Wunsch der QR-Zahlteil. Die Hinweise der Rechnungspruefung sind Warnungen; ein
    /// Fehler darin (keine Positionen, keine Parteien) bricht ab.
    /// </summary>
    private static GenerationResult GenerateInvoice(GenerationRequest request, GenerationInvoice spec,
        List<string> warnings)
    {
        // Parsing, the invoice check, QR-bill creation, composing and building all run inside this
        // block, so none of them throws to the caller.
        try
        {
            DataContext data = new(request.Data);
            IDatenKnoten daten = data.AlsDatenKnoten("daten");
            // Turns null into an empty string, so line descriptions are never null; optional
            // fields test for null first, so that they stay null.
            string Sub(string? text) => text is null ? string.Empty
                : Platzhalter.Ersetze(text, daten, null);

            PageSize pageSize = ParsePageSize(request.Document.PageSize, out string? sizeWarning);
            // A non-null message here fails the whole generation before any invoice data is built.
            if (sizeWarning is not null)
            {
                return GenerationResult.Fail(sizeWarning);
            }

            Invoice invoice = new()
            {
                Number = spec.Number is null ? null : Sub(spec.Number),
                Date = ParseDate(spec.Date),
                ServiceDate = ParseDate(spec.ServiceDate),
                ServiceDateEnd = ParseDate(spec.ServiceDateEnd),
                CustomerReference = spec.CustomerReference is null ? null : Sub(spec.CustomerReference),
                Seller = BuildParty(spec.Seller, Sub),
                Buyer = BuildParty(spec.Buyer, Sub),
                Currency = string.IsNullOrWhiteSpace(spec.Currency) ? "CHF" : spec.Currency.Trim(),
                IntroText = spec.IntroText is null ? null : Sub(spec.IntroText),
                ClosingText = spec.ClosingText is null ? null : Sub(spec.ClosingText)
            };

            // Parsing is case-insensitive on the trimmed text and also accepts a numeric string;
            // an unmatched value leaves the invoice default in place and only adds a warning.
            if (!string.IsNullOrWhiteSpace(spec.VatMode))
            {
                if (Enum.TryParse(spec.VatMode.Trim(), true, out VatMode vatMode))
                {
                    invoice.VatMode = vatMode;
                }
                else
                {
                    warnings.Add($"Rechnung: unbekannte 'vatMode' '{spec.VatMode}' — es gilt exclusive.");
                }
            }
            if (!string.IsNullOrWhiteSpace(spec.Rounding))
            {
                if (Enum.TryParse(spec.Rounding.Trim(), true, out InvoiceRounding rounding))
                {
                    invoice.Rounding = rounding;
                }
                else
                {
                    warnings.Add($"Rechnung: unbekannte 'rounding' '{spec.Rounding}' — es wird nicht gerundet.");
                }
            }

            if (spec.Discount is { } discount)
            {
                // A non-zero percent wins and the amount is then ignored, e.g. Percent 5 with
                // Amount 20 gives a 5 % discount; a percent of 0 falls back to the amount, even
                // when that is 0 as well.
                invoice.Discount = discount.Percent != 0
                    ? InvoiceDiscount.OfPercent(discount.Percent, discount.Label)
                    : InvoiceDiscount.OfAmount(discount.Amount, discount.Label);
            }
            foreach (GenerationInvoiceLine line in spec.Lines)
            {
                invoice.Lines.Add(new InvoiceLine(Sub(line.Description), line.Quantity, line.UnitPrice,
                    line.VatRatePercent, line.Unit, line.DiscountPercent));
            }
            foreach (GenerationInvoicePaymentTerm term in spec.PaymentTerms)
            {
                invoice.PaymentTerms.Add(new InvoicePaymentTerm(term.DiscountPercent, term.Days));
            }

            InvoiceReport check = invoice.Check();
            // Every issue becomes a warning before usability is tested, so the failure message
            // below joins all warnings gathered so far, including the vatMode or rounding ones and
            // any the caller passed in.
            foreach (InvoiceIssue issue in check.Issues)
            {
                warnings.Add(issue.Location is null
                    ? $"Rechnung: {issue.Message}"
                    : $"Rechnung, {issue.Location}: {issue.Message}");
            }
            if (!check.IsUsable)
            {
                return GenerationResult.Fail("Die Rechnung ist unvollstaendig: " + string.Join(" ", warnings));
            }

            SwissQrBill? paymentPart = null;
            if (spec.Payment is { } payment)
            {
                // A payment part without an IBAN is skipped with a warning; the invoice is still
                // produced without a QR part.
                if (string.IsNullOrWhiteSpace(payment.Iban))
                {
                    warnings.Add("Rechnung: Zahlteil ohne 'iban' — uebersprungen.");
                }
                else
                {
                    paymentPart = invoice.ToQrBill(payment.Iban.Trim(), ParseReferenceType(payment.ReferenceType),
                        payment.Reference, payment.WithBillingInformation);
                }
            }

            FlowDocument flow = InvoiceComposer.Compose(invoice, new InvoiceLayoutOptions
            {
                PageSize = pageSize,
                PaymentPart = paymentPart
            });
            // The collected warnings travel with the successful result.
            return GenerationResult.Ok(flow.Build(), warnings);
        }
        catch (Exception ex)
        {
            // Example message: "FormatException: " followed by the exception text; warnings
            // gathered so far are not included.
            return GenerationResult.Fail($"{ex.GetType().Name}: {ex.Message}");
        }
    }
}
