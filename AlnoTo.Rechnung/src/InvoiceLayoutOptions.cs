using AlnoTo.Barcode;
using AlnoTo.Layout;
using AlnoTo.Rechnung.QrBill;

namespace AlnoTo.Rechnung;

/// <summary>
/// Layout settings for the invoice composition.
/// </summary>
public sealed record InvoiceLayoutOptions
{
	/// <summary>
	/// Page size. The default is <see cref="PageSize.A4"/>.
	/// </summary>
	public PageSize PageSize { get; init; } = PageSize.A4;

	/// <summary>
	/// Style of the document body. When null, a style is used whose bottom margin
	/// carries the payment part on the last page.
	/// </summary>
	public DocumentStyle? Style { get; init; }

	/// <summary>
	/// Localized labels; default labels are German.
	/// </summary>
	public InvoiceLabels Labels { get; init; } = InvoiceLabels.German();

	/// <summary>
	/// Group separator for amounts; the empty string disables grouping.
	/// </summary>
	public string GroupSeparator { get; init; } = "’";

	/// <summary>
	/// Payment part below the invoice on the last page. Null omits the Swiss QR invoice.
	/// </summary>
	public SwissQrBill? PaymentPart { get; init; }

	/// <summary>
	/// Options of the Swiss QR invoice rendering.
	/// </summary>
	public SwissQrBillLayoutOptions PaymentPartOptions { get; init; } = new();

	/// <summary>
	/// Logo shown at the invoice header. Null renders no logo.
	/// </summary>
	public ReadOnlyMemory<byte>? Logo { get; init; }

	/// <summary>
	/// Width of the logo in points.
	/// </summary>
	public double LogoWidth { get; init; } = 120;

	/// <summary>
	/// Height of the logo in points.
	/// </summary>
	public double LogoHeight { get; init; } = 40;

	/// <summary>
	/// Background of the table header cells.
	/// </summary>
	public IReadOnlyList<double> TableHeaderBackground { get; init; } = [0.92];
}
