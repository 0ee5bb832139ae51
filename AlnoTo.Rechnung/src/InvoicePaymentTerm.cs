/*
 * Holds an early-payment discount percentage and the number of days it applies, with tuple
 * deconstruction and a text form; nothing is validated, so the default struct is a 0 percent, 0
 * day term.
 */
using System.Text;
using Resources;
namespace AlnoTo.Rechnung;

/// <summary>
/// Payment term: optional early-payment discount within <see cref="Days"/> days.
/// </summary>
public readonly record struct InvoicePaymentTerm
{
    public InvoicePaymentTerm(decimal DiscountPercent, int Days)
    {
        this.DiscountPercent = DiscountPercent;
        this.Days = Days;
    }
    public decimal DiscountPercent { get; init; }
    public int Days { get; init; }

    public void Deconstruct(out decimal DiscountPercent, out int Days)
    {
        DiscountPercent = this.DiscountPercent;
        Days = this.Days;
    }

    public override string ToString()
    {
        var stringBuilder = new StringBuilder();
        stringBuilder.Append(StringTable.GetString189());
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
        builder.Append(StringTable.GetString190());
        // decimal.ToString uses the current culture, so a discount of 2.5 prints as "2,5" under a
        // German culture.
        builder.Append(DiscountPercent.ToString());
        builder.Append(StringTable.GetString191());
        builder.Append(Days.ToString());
        return true;
    }
}
