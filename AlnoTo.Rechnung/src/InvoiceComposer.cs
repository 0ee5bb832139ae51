/*
 * Turns an invoice into a flow document by computing its totals once and then appending blocks in
 * a fixed top-to-bottom order: header, recipient address, title and references, intro, line item
 * table, totals table, payment terms and closing text. The computed totals are shared by the line
 * table, which uses them to decide on a VAT column, and by the totals table. A Swiss QR payment
 * slip, when configured, is registered last as a footer callback that draws only on the final
 * page. Every block with nothing to show is skipped, together with its trailing spacer.
 */
using AlnoTo.Fonts;
using AlnoTo.Layout;
using AlnoTo.Rechnung.QrBill;

namespace AlnoTo.Rechnung;

/// <summary>
/// Renders an <see cref="Invoice"/> to a <see cref="FlowDocument"/>.
/// </summary>
public static class InvoiceComposer
{
	/// <summary>
	/// Composes the invoice document.
	/// </summary>
	/// <param name="invoice">Invoice to render.</param>
	/// <param name="options">Optional layout settings; null renders with the defaults.</param>
	/// <returns>The composed flow document.</returns>
	public static FlowDocument Compose(Invoice invoice, InvoiceLayoutOptions? options = null)
	{
		ArgumentNullException.ThrowIfNull(invoice);
		options ??= new InvoiceLayoutOptions();
		InvoiceLabels labels = options.Labels;
		var totals = invoice.Compute();

		// With a payment part, one margin grows from 56 to 320 points to make room for the slip
		// drawn in the footer. The style belongs to the whole document, so every page gets that
		// margin.
		var style = options.Style ?? (
			options.PaymentPart is null
				? new DocumentStyle(56, 56, 56, 56)
				: new DocumentStyle(56, 56, 320, 56));
		var document = new FlowDocument(options.PageSize, style);
		// Example: a 595-point-wide page with 56-point side margins leaves 483 points, which both
		// tables split into columns.
		double contentWidth = options.PageSize.WidthPoints - style.MarginLeft - style.MarginRight;

		var bodyStyle = new TextStyle(style.BodyFont, style.BodySize);
		var smallStyle = bodyStyle with { FontSize = style.BodySize - 2, Color = [0.35] };
		var boldStyle = bodyStyle with { Font = StandardFont.HelveticaBold };
		var rightStyle = bodyStyle with { Alignment = TextAlignment.Right };
		var boldRightStyle = boldStyle with { Alignment = TextAlignment.Right };

		// The order of these calls is the order of the blocks in the flow, since each one appends
		// to the end of the document.
		AppendHeader(document, invoice, options, smallStyle);
		AppendAddresses(document, invoice, bodyStyle);
		AppendTitleAndReferences(document, invoice, labels, bodyStyle, boldStyle);
		AppendIntro(document, invoice, bodyStyle);
		AppendLines(document, invoice, totals, options, contentWidth, bodyStyle, boldStyle, rightStyle);
		AppendTotals(document, invoice, totals, options, contentWidth, bodyStyle, boldStyle, rightStyle, boldRightStyle);
		AppendTerms(document, invoice, labels, bodyStyle, boldStyle, smallStyle);
		AppendClosing(document, invoice, bodyStyle);
		AppendPaymentPartFooter(document, options);
		return document;
	}

	private static void AppendHeader(FlowDocument document, Invoice invoice, InvoiceLayoutOptions options, TextStyle smallStyle)
	{
		if (options.Logo is { } logo)
		{
			document.Image(logo, options.LogoWidth, options.LogoHeight, ImageFit.Contain);
		}
		if (invoice.Seller is not { } seller)
		{
			return;
		}
		// Address lines come first, then contact lines, joined into one right-aligned paragraph in
		// the smaller grey style.
		var lines = seller.AddressLines().Concat(seller.ContactLines).ToList();
		document.Paragraph(string.Join('\n', lines), smallStyle with { Alignment = TextAlignment.Right });
		document.Spacer(18);
	}

	private static void AppendAddresses(FlowDocument document, Invoice invoice, TextStyle bodyStyle)
	{
		if (invoice.Buyer is not { } buyer)
		{
			return;
		}
		document.Paragraph(string.Join('\n', buyer.AddressLines()), bodyStyle);
		document.Spacer(24);
	}

	private static void AppendTitleAndReferences(FlowDocument document, Invoice invoice, InvoiceLabels labels, TextStyle bodyStyle, TextStyle boldStyle)
	{
		// A blank number leaves the title as the bare label rather than ending in a trailing
		// space.
		string number = string.IsNullOrWhiteSpace(invoice.Number) ? labels.Invoice : $"{labels.Invoice} {invoice.Number}";
		document.Paragraph(number, boldStyle with { FontSize = boldStyle.FontSize + 6 });
		document.Spacer(6);

		var rows = new List<string>();
		if (invoice.Date is { } date)
		{
			rows.Add($"{labels.InvoiceDate}: {InvoiceFormatting.Date(date)}");
		}
		if (invoice.ServiceDate is { } serviceStart)
		{
			string serviceText = invoice.ServiceDateEnd is { } serviceEnd
				? $"{InvoiceFormatting.Date(serviceStart)} - {InvoiceFormatting.Date(serviceEnd)}"
				: InvoiceFormatting.Date(serviceStart);
			rows.Add($"{labels.ServiceDate}: {serviceText}");
		}
		if (!string.IsNullOrWhiteSpace(invoice.CustomerReference))
		{
			rows.Add($"{labels.CustomerReference}: {invoice.CustomerReference}");
		}
		if (!string.IsNullOrWhiteSpace(invoice.Seller?.VatNumber))
		{
			rows.Add($"{labels.VatNumber}: {invoice.Seller.VatNumber}");
		}
		if (rows.Count > 0)
		{
			document.Paragraph(string.Join('\n', rows), bodyStyle);
		}
		// This spacer is always added, even when no reference rows exist, so the gap below the
		// title stays the same.
		document.Spacer(14);
	}

	private static void AppendIntro(FlowDocument document, Invoice invoice, TextStyle bodyStyle)
	{
		if (string.IsNullOrWhiteSpace(invoice.IntroText))
		{
			return;
		}
		document.Paragraph(invoice.IntroText!, bodyStyle);
		document.Spacer(10);
	}

	private static void AppendLines(FlowDocument document, Invoice invoice, InvoiceTotals totals, InvoiceLayoutOptions options, double contentWidth, TextStyle bodyStyle, TextStyle boldStyle, TextStyle rightStyle)
	{
		InvoiceLabels labels = options.Labels;
		// A VAT column appears only when the breakdown has more than one rate; with a single rate,
		// that rate is shown in the totals. The width fractions sum to 1 in both layouts.
		bool withVatColumn = totals.Vat.Count > 1;
		double[] widths = withVatColumn
			? Scale(contentWidth, [0.12, 0.46, 0.16, 0.10, 0.16])
			: Scale(contentWidth, [0.12, 0.54, 0.17, 0.17]);

		// The header row repeats on each page the table spans.
		var table = new TableFrame(widths)
		{
			HeaderRowCount = 1,
			RepeatHeader = true,
			InnerHorizontal = new TableLineStyle(0.4, [0.75]),
			OuterBottom = new TableLineStyle(0.8)
		};
		if (options.TableHeaderBackground is { } headerBackground)
		{
			table.HeaderBackground = headerBackground;
		}
		var headerCells = new List<TableCell>
		{
			TableCell.Text(labels.Quantity, boldStyle with { Alignment = TextAlignment.Right }),
			TableCell.Text(labels.Description, boldStyle),
			TableCell.Text(labels.UnitPrice, boldStyle with { Alignment = TextAlignment.Right })
		};
		if (withVatColumn)
		{
			headerCells.Add(TableCell.Text(labels.VatRate, boldStyle with { Alignment = TextAlignment.Right }));
		}
		headerCells.Add(TableCell.Text(labels.Amount, boldStyle with { Alignment = TextAlignment.Right }));
		table.AddRow([.. headerCells]);

		foreach (InvoiceLine line in invoice.Lines)
		{
			decimal lineTotal = LineTotal(line);
			// The unit is appended only when it is non-empty.
			string quantityText = line.Unit is { Length: > 0 } unit
				? $"{InvoiceFormatting.Quantity(line.Quantity)} {unit}"
				: InvoiceFormatting.Quantity(line.Quantity);
			// A nonzero line discount is shown as text after the description. The amount column
			// already contains the discounted total.
			string descriptionText = line.DiscountPercent == 0
				? line.Description
				: $"{line.Description} – {options.Labels.Discount} {InvoiceFormatting.Percent(line.DiscountPercent)}";

			var cells = new List<TableCell>
			{
				TableCell.Text(quantityText, rightStyle),
				TableCell.Text(descriptionText, bodyStyle),
				TableCell.Text(InvoiceFormatting.Amount(line.UnitPrice, options.GroupSeparator), rightStyle)
			};
			if (withVatColumn)
			{
				cells.Add(TableCell.Text(InvoiceFormatting.Percent(line.VatRatePercent), rightStyle));
			}
			cells.Add(TableCell.Text(InvoiceFormatting.Amount(lineTotal, options.GroupSeparator), rightStyle));
			table.AddRow([.. cells]);
		}

		document.Table(table);
		document.Spacer(10);
	}

	private static decimal LineTotal(InvoiceLine line)
	{
		// The net is rounded to cents first, then the discount is applied and rounded again.
		// Example: 3 × 19.95 = 59.85; with 10 % off this gives 53.865, which rounds away from zero
		// to 53.87.
		decimal net = Math.Round(line.Quantity * line.UnitPrice, 2, MidpointRounding.AwayFromZero);
		return line.DiscountPercent == 0
			? net
			: Math.Round(net * (1 - line.DiscountPercent / 100m), 2, MidpointRounding.AwayFromZero);
	}

	private static void AppendTotals(FlowDocument document, Invoice invoice, InvoiceTotals totals, InvoiceLayoutOptions options, double contentWidth, TextStyle bodyStyle, TextStyle boldStyle, TextStyle totalsStyle, TextStyle boldTotalsStyle)
	{
		InvoiceLabels labels = options.Labels;
		// The first column is an empty filler, so labels and amounts sit in the right part of the
		// width.
		double[] widths = Scale(contentWidth, [0.55, 0.27, 0.18]);
		var table = new TableFrame(widths);

		void AddTotalRow(string label, decimal amount, bool emphasize = false)
		{
			table.AddRow(
				TableCell.Empty(),
				TableCell.Text(label, emphasize ? boldTotalsStyle : totalsStyle),
				TableCell.Text(InvoiceFormatting.Amount(amount, options.GroupSeparator), emphasize ? boldTotalsStyle : totalsStyle));
		}

		// The subtotal and discount rows appear only for a set discount. The discount is printed
		// as a negative amount.
		if (invoice.Discount.IsSet)
		{
			AddTotalRow(labels.Subtotal, totals.LinesTotal);
			string discountLabel = invoice.Discount.Label
				?? (invoice.Discount.IsPercent ? $"{labels.Discount} {InvoiceFormatting.Percent(invoice.Discount.Percent)}" : labels.Discount);
			AddTotalRow(discountLabel, -totals.DiscountAmount);
		}
		// The net and per-rate rows are skipped entirely when no VAT is due. Rates whose VAT
		// amount is zero are left out.
		if (totals.VatTotal != 0)
		{
			AddTotalRow(labels.NetTotal, totals.NetTotal);
			foreach (VatBreakdownEntry entry in totals.Vat.Where(entry => entry.VatAmount != 0))
			{
				AddTotalRow(string.Format(System.Globalization.CultureInfo.InvariantCulture, labels.VatOnRate, InvoiceFormatting.Percent(entry.RatePercent)), entry.VatAmount);
			}
		}
		if (totals.RoundingDifference != 0)
		{
			AddTotalRow(labels.RoundingDifference, totals.RoundingDifference);
		}
		// This is the index the total row will receive. Example: subtotal and discount rows give
		// 2, so the rule goes under row 1. When the total is the only row, no rule is drawn.
		int totalRowIndex = table.RowCount;
		AddTotalRow($"{labels.Total} {invoice.Currency}", totals.Total, emphasize: true);
		if (totalRowIndex > 0)
		{
			table.SetRowBottomLine(totalRowIndex - 1, new TableLineStyle(0.8));
		}

		document.Table(table);
		document.Spacer(14);
	}

	private static void AppendTerms(FlowDocument document, Invoice invoice, InvoiceLabels labels, TextStyle bodyStyle, TextStyle boldStyle, TextStyle smallStyle)
	{
		if (invoice.PaymentTerms.Count == 0)
		{
			return;
		}
		// A term without a discount uses the net format with the days as its only argument.
		// Otherwise the percent is argument 0 and the days argument 1.
		var rows = invoice.PaymentTerms.Select(term => term.DiscountPercent == 0
			? string.Format(System.Globalization.CultureInfo.InvariantCulture, labels.NetWithinDays, term.Days)
			: string.Format(System.Globalization.CultureInfo.InvariantCulture, labels.DiscountWithinDays, InvoiceFormatting.Percent(term.DiscountPercent), term.Days));
		document.Paragraph(labels.PaymentTerms, boldStyle);
		document.Paragraph(string.Join('\n', rows), bodyStyle);
		document.Spacer(10);
	}

	private static void AppendClosing(FlowDocument document, Invoice invoice, TextStyle bodyStyle)
	{
		if (!string.IsNullOrWhiteSpace(invoice.ClosingText))
		{
			document.Paragraph(invoice.ClosingText!, bodyStyle);
		}
	}

	private static void AppendPaymentPartFooter(FlowDocument document, InvoiceLayoutOptions options)
	{
		if (options.PaymentPart is not { } paymentPart)
		{
			return;
		}
		// The callback runs for each page with a zero-based index and the page count, and draws
		// only when the index is that of the last page. The slip is composed at the sheet origin
		// each time the callback reaches that page.
		document.Footer((sheet, index, count) =>
		{
			if (index == count - 1)
			{
				SwissQrBillZeichner.Zeichne(sheet, SwissQrBillPaymentPart.Compose(paymentPart, options.PaymentPartOptions), 0, 0);
			}
		});
	}

	private static double[] Scale(double total, IReadOnlyList<double> relativeWidths)
	{
		var result = new double[relativeWidths.Count];
		double assigned = 0;
		for (int index = 0; index < relativeWidths.Count - 1; index++)
		{
			// Every width except the last is rounded to two decimals. The last takes the
			// remainder, so the columns add up to the total. Example: 483 with [0.55, 0.27, 0.18]
			// gives 265.65, 130.41 and 86.94.
			result[index] = Math.Round(total * relativeWidths[index], 2);
			assigned += result[index];
		}
		result[^1] = total - assigned;
		return result;
	}
}
