/*
 * Computes invoice totals in three passes: line nets are grouped by VAT rate, the invoice-level
 * discount is split across those rates in proportion to their nets, and VAT is then worked out per
 * rate in exclusive or inclusive mode. The header net and VAT are summed from the per-rate
 * breakdown, never computed on the whole amount. Each intermediate amount is rounded to two
 * places, so the order of the steps decides the cents.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Helpers
{
    internal static class InvoiceCalculator
    {
        /// <summary>
        /// Commercial rounding: 2.345 becomes 2.35 and -2.345 becomes -2.35, where the default
        /// banker's rounding would give 2.34.
        /// </summary>
        internal static decimal RoundAmount(decimal value) =>
            Math.Round(value, 2, MidpointRounding.AwayFromZero);

        internal static AlnoTo.Rechnung.InvoiceTotals ComputeTotals(AlnoTo.Rechnung.Invoice invoice)
        {
            ArgumentNullException.ThrowIfNull(invoice);

            var netByRate = new Dictionary<decimal, decimal>(); // VAT rate -> merchandise net at that rate
            var merchandiseTotal = 0m;
            foreach (var line in invoice.Lines)
            {
                // Each line is rounded before and after its discount: 3 × 1.335 = 4.005 gives
                // 4.01, and a 10% discount then gives 3.609, which rounds to 3.61.
                var lineAmount = RoundAmount(line.Quantity * line.UnitPrice);
                var lineNet = line.DiscountPercent == 0 ? lineAmount : RoundAmount(lineAmount * (1 - line.DiscountPercent / 100m));
                merchandiseTotal += lineNet;
                // GetValueOrDefault yields 0 for a rate not seen yet, so the first line at a rate
                // starts that sum.
                netByRate[line.VatRatePercent] = netByRate.GetValueOrDefault(line.VatRatePercent) + lineNet;
            }

            // Invoice-level discount distributed to the VAT rates proportionally
            var discountTotal = 0m;
            if (invoice.Discount.IsSet)
                discountTotal = invoice.Discount.IsPercent ? RoundAmount(merchandiseTotal * invoice.Discount.Percent / 100m) : RoundAmount(invoice.Discount.Amount);

            // Rates are sorted ascending, so the residue share always falls on the highest rate.
            var rates = netByRate.Keys.OrderBy(e => e).ToList();
            var discountByRate = new Dictionary<decimal, decimal>(); // rate -> discount portion
            var distributed = 0m;
            for (var index = 0; index < rates.Count; index++)
            {
                decimal share;
                // With a single rate, that rate takes the whole discount. With no lines the loop
                // does not run, and discountTotal reaches the result without any breakdown entry.
                if (index == rates.Count - 1)
                    share = discountTotal - distributed; // last rate takes the residue so the shares sum exactly
                else
                {
                    // Example: a 10.00 discount, 200 at 2.6% and 100 at 8.1% (300 in total): 2.6%
                    // gets 10 × 200 / 300 = 6.666, which rounds to 6.67, and 8.1% gets 10 − 6.67 =
                    // 3.33.
                    share = merchandiseTotal == 0 ? 0 : RoundAmount(discountTotal * netByRate[rates[index]] / merchandiseTotal);
                    distributed += share;
                }
                discountByRate[rates[index]] = share;
            }

            // VAT per rate after discount; header VAT is the sum over rates
            var breakdown = new List<AlnoTo.Rechnung.VatBreakdownEntry>(rates.Count);
            foreach (var rate in rates)
            {
                var taxable = netByRate[rate] - discountByRate[rate];
                decimal net, vat, gross;
                if (invoice.VatMode == AlnoTo.Rechnung.VatMode.Exclusive)
                {
                    net = taxable; // base
                    // Exclusive mode: a taxable 96.67 at 8.1% gives 7.83027, which rounds to 7.83,
                    // so the gross is 104.50.
                    vat = RoundAmount(net * rate / 100m); // VAT
                    gross = net + vat; // gross
                }
                else
                {
                    gross = taxable; // gross total incl. VAT
                    // Inclusive mode: 108.10 at 8.1% gives 100.00 net. VAT is taken as the
                    // remainder, so net plus VAT always equals gross exactly.
                    net = RoundAmount(gross / (1 + rate / 100m)); // net
                    vat = gross - net; // VAT
                }

                breakdown.Add(new AlnoTo.Rechnung.VatBreakdownEntry(rate, net, vat, gross));
            }

            var netTotal = breakdown.Sum(e => e.NetAmount); // net sum over rates (taxable amounts)
            var vatTotal = breakdown.Sum(e => e.VatAmount); // header VAT = sum over rates
            var total = netTotal + vatTotal;
            // Rounds to the nearest 0.05 by scaling by 20: 104.53 × 20 = 2090.6, which rounds to
            // 2091, and 2091 / 20 = 104.55. The 0.02 difference is passed on as the rounding
            // adjustment.
            var payable = invoice.Rounding == AlnoTo.Rechnung.InvoiceRounding.FiveCentimes
                ? Math.Round(total * 20, 0, MidpointRounding.AwayFromZero) / 20
                : total;
            return new AlnoTo.Rechnung.InvoiceTotals(merchandiseTotal, discountTotal, netTotal, breakdown, vatTotal, total, payable - total, payable);
        }
    }
}
