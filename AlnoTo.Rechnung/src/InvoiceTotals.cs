/*
 * Carries the finished figures of an invoice, from the sum of line nets through discount, net,
 * per-rate VAT and gross to the rounding difference and the payable total, with deconstruction and
 * a text form. The constructor stores the values as given and does no arithmetic or consistency
 * check, so the figures agree with each other only if the caller computed them that way.
 */
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Text;
using Resources;
namespace AlnoTo.Rechnung;

/// <summary>
/// Summary of an invoice: line nets, discount, net, VAT breakdown, gross,
/// rounding difference and the amount to pay.
/// </summary>
public sealed record InvoiceTotals
{
    public InvoiceTotals(decimal LinesTotal, decimal DiscountAmount, decimal NetTotal, IReadOnlyList<VatBreakdownEntry> Vat, decimal VatTotal, decimal GrossTotal, decimal RoundingDifference, decimal Total)
    {
        this.LinesTotal = LinesTotal;
        this.DiscountAmount = DiscountAmount;
        this.NetTotal = NetTotal;
        // The list reference is stored as passed, so later changes to a mutable list that was
        // passed in are visible through this property.
        this.Vat = Vat;
        this.VatTotal = VatTotal;
        this.GrossTotal = GrossTotal;
        this.RoundingDifference = RoundingDifference;
        this.Total = Total;
    }
    public decimal LinesTotal { get; init; }
    public decimal DiscountAmount { get; init; }
    public decimal NetTotal { get; init; }
    /// <summary>
    /// Generated record equality compares this list with its default Equals, which for
    /// List&lt;T&gt; or arrays is reference equality, so two totals holding equal but separate VAT
    /// lists are not equal.
    /// </summary>
    public IReadOnlyList<VatBreakdownEntry> Vat { get; init; }
    public decimal VatTotal { get; init; }
    public decimal GrossTotal { get; init; }
    public decimal RoundingDifference { get; init; }
    public decimal Total { get; init; }

    /// <summary>
    /// The out parameters follow the constructor order, so positional deconstruction yields the
    /// same eight values in the same order.
    /// </summary>
    public void Deconstruct(out decimal LinesTotal, out decimal DiscountAmount, out decimal NetTotal, out IReadOnlyList<VatBreakdownEntry> Vat, out decimal VatTotal, out decimal GrossTotal, out decimal RoundingDifference, out decimal Total)
    {
        LinesTotal = this.LinesTotal;
        DiscountAmount = this.DiscountAmount;
        NetTotal = this.NetTotal;
        Vat = this.Vat;
        VatTotal = this.VatTotal;
        GrossTotal = this.GrossTotal;
        RoundingDifference = this.RoundingDifference;
        Total = this.Total;
    }

    public override string ToString()
    {
        var stringBuilder = new StringBuilder();
        stringBuilder.Append(StringTable.GetString197());
        stringBuilder.Append(StringTable.GetString39());
        if (PrintMembers(stringBuilder))
        {
            stringBuilder.Append(' ');
        }
        stringBuilder.Append('}');
        return stringBuilder.ToString();
    }

    private bool PrintMembers(StringBuilder builder)
    {
        // Guards against a stack overflow when printing recurses too deeply.
        RuntimeHelpers.EnsureSufficientExecutionStack();
        builder.Append(StringTable.GetString198());
        builder.Append(LinesTotal.ToString());
        builder.Append(StringTable.GetString199());
        builder.Append(DiscountAmount.ToString());
        builder.Append(StringTable.GetString160());
        builder.Append(NetTotal.ToString());
        builder.Append(StringTable.GetString200());
        // Appends the list object itself, so for List<T> or arrays the text shows the type name
        // and not the individual VAT buckets.
        builder.Append((object?)Vat);
        builder.Append(StringTable.GetString201());
        builder.Append(VatTotal.ToString());
        builder.Append(StringTable.GetString202());
        builder.Append(GrossTotal.ToString());
        builder.Append(StringTable.GetString162());
        builder.Append(RoundingDifference.ToString());
        builder.Append(StringTable.GetString163());
        builder.Append(Total.ToString());
        return true;
    }
}
