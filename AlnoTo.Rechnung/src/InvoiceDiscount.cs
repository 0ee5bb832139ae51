/*
 * Holds either a percentage or an absolute amount as a document-level discount. Each factory sets
 * one value and zeroes the other, and the flag records which one is active. Only the active value
 * decides whether a discount is set.
 */
namespace AlnoTo.Rechnung;

/// <summary>
/// A document-level discount, either a percentage or an absolute amount.
/// </summary>
public readonly record struct InvoiceDiscount
{
	/// <summary>
	/// A private constructor leaves the factories as the only way to set a value. The default
	/// struct value has the flag false and an amount of 0, so IsSet is false and it means no
	/// discount.
	/// </summary>
	private InvoiceDiscount(decimal percent, decimal amount, bool isPercent, string? label)
	{
		Percent = percent;
		Amount = amount;
		IsPercent = isPercent;
		Label = label;
	}

	/// <summary>
	/// Percentage discount; the amount is computed from the net of the lines.
	/// </summary>
	/// <param name="percent">Percentage as a number: 5 = five percent.</param>
	/// <param name="label">Optional custom label; null uses the localized generic label.</param>
	/// <returns>A discount descriptor.</returns>
	public static InvoiceDiscount OfPercent(decimal percent, string? label = null)
		=> new(percent, 0m, true, label);

	/// <summary>
	/// Absolute discount amount as a positive number.
	/// </summary>
	/// <param name="amount">Discount amount.</param>
	/// <param name="label">Optional custom label.</param>
	/// <returns>A discount descriptor.</returns>
	public static InvoiceDiscount OfAmount(decimal amount, string? label = null)
		=> new(0m, amount, false, label);

	/// <summary>
	/// Percentage when <see cref="IsPercent"/> is true.
	/// </summary>
	public decimal Percent { get; }

	/// <summary>
	/// Amount when <see cref="IsPercent"/> is false.
	/// </summary>
	public decimal Amount { get; }

	/// <summary>
	/// True when <see cref="Percent"/> holds the discount.
	/// </summary>
	public bool IsPercent { get; }

	/// <summary>
	/// Optional custom label; null uses the localized generic label.
	/// </summary>
	public string? Label { get; }

	/// <summary>
	/// True when either a percentage or an amount is set.
	/// </summary>
	public bool IsSet => IsPercent ? Percent != 0 : Amount != 0;
}
