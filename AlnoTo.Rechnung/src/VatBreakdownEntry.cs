/*
 * Holds the figures for one VAT rate: the percentage, net base, VAT amount and gross, with
 * deconstruction and a text form. The values are stored without being computed or checked, so
 * NetAmount plus VatAmount need not equal GrossAmount.
 */
using System.Runtime.CompilerServices;
using System.Text;
using Resources;
namespace AlnoTo.Rechnung;

/// <summary>One VAT bucket: net base, VAT amount and resulting gross.</summary>
public sealed record VatBreakdownEntry
{
    public VatBreakdownEntry(decimal RatePercent, decimal NetAmount, decimal VatAmount, decimal GrossAmount)
    {
        this.RatePercent = RatePercent;
        this.NetAmount = NetAmount;
        this.VatAmount = VatAmount;
        this.GrossAmount = GrossAmount;
    }
    /// <summary>
    /// Record equality uses decimal equality, so a RatePercent of 8.1m equals 8.10m, although
    /// ToString prints them as "8.1" and "8.10" because decimal keeps its scale.
    /// </summary>
    public decimal RatePercent { get; init; }
    public decimal NetAmount { get; init; }
    public decimal VatAmount { get; init; }
    public decimal GrossAmount { get; init; }

    public void Deconstruct(out decimal RatePercent, out decimal NetAmount, out decimal VatAmount, out decimal GrossAmount)
    {
        RatePercent = this.RatePercent;
        NetAmount = this.NetAmount;
        VatAmount = this.VatAmount;
        GrossAmount = this.GrossAmount;
    }

    public override string ToString()
    {
        var stringBuilder = new StringBuilder();
        stringBuilder.Append(StringTable.GetString192());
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
        // Throws instead of overflowing the stack if printing recurses too deeply.
        RuntimeHelpers.EnsureSufficientExecutionStack();
        builder.Append(StringTable.GetString193());
        // The number is formatted with the current culture, so its decimal separator changes with
        // the system's locale.
        builder.Append(RatePercent.ToString());
        builder.Append(StringTable.GetString194());
        builder.Append(NetAmount.ToString());
        builder.Append(StringTable.GetString195());
        builder.Append(VatAmount.ToString());
        builder.Append(StringTable.GetString196());
        builder.Append(GrossAmount.ToString());
        return true;
    }
}
