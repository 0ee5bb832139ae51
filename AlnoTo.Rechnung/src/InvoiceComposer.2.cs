/*
 * Turns an invoice into a paged flow document by appending blocks in a fixed top-to-bottom order:
 * the optional logo, the seller header, the buyer address, the title and info lines, the intro
 * text, the item table, the totals table, the payment terms and the closing text. Compose computes
 * the totals once and passes them to the table writers together with the shared text styles and
 * the content width. Each Write method appends to the same FlowDocument, so their call order is
 * the order on the page. When a Swiss payment part is configured, a footer callback draws it on
 * the last page only, and the default margins leave room for it.
 */
using AlnoTo.Barcode;
using AlnoTo.Fonts;
using AlnoTo.Layout;
using AlnoTo.Rechnung.QrBill;

namespace AlnoTo.Rechnung;

/// <summary>
/// Composes an <see cref="Invoice"/> into a <see cref="FlowDocument"/>: the seller letterhead,
/// the buyer address block, the reference line, the item table and the totals — optionally with a
/// Swiss payment part at the bottom of the last page (<see cref="InvoiceLayoutOptions.PaymentPart"/>).
/// </summary>
public static class InvoiceComposer
{
    public static FlowDocument Compose(Invoice invoice, InvoiceLayoutOptions? options = null)
    {
        ArgumentNullException.ThrowIfNull(invoice);
        // A null options argument falls back to default options, so the labels, page size and
        // styles used below are never null here.
        options ??= new InvoiceLayoutOptions();
        InvoiceLabels l = options.Labels;

        InvoiceTotals totals = invoice.Compute();
        // An explicit style wins; otherwise all margins are 56 points, except that the third
        // becomes 320 when a payment part is set, so flowing content stays clear of the footer
        // overlay.
        DocumentStyle ds = options.Style ?? (options.PaymentPart is null
            ? new DocumentStyle(56, 56, 56, 56)
            : new DocumentStyle(56, 56, 320, 56));
        var doc = new FlowDocument(options.PageSize, ds);
        // Usable width between the side margins, e.g. 595 − 56 − 56 = 483 points; both tables
        // split this width into columns.
        double width = options.PageSize.WidthPoints - ds.MarginLeft - ds.MarginRight;
        var body = new TextStyle(ds.BodyFont, ds.BodySize);
        // Derived styles share the body font and size: small is two points smaller and grey 0.35,
        // used for the seller header.
        var small = body with { FontSize = ds.BodySize - 2, Color = [0.35] };
        var bold = body with { Font = StandardFont.HelveticaBold };
        var right = body with { Alignment = TextAlignment.Right };
        var rightBold = bold with { Alignment = TextAlignment.Right };

        // Absenderkopf mit Firmenlogo (rechtsbündig).
        if (options.Logo is { } logo)
            doc.Image(logo, options.LogoWidth, options.LogoHeight, ImageFit.Contain);
        if (invoice.Seller is { } seller)
        {
            // Address lines come first, then contact lines, one per row, right-aligned in the
            // small style.
            var kopfzeilen = seller.AddressLines().Concat(seller.ContactLines).ToList();
            doc.Paragraph(string.Join('\n', kopfzeilen), small with { Alignment = TextAlignment.Right });
            doc.Spacer(18);
        }

        // Buyer block.
        if (invoice.Buyer is { } buyer)
        {
            doc.Paragraph(string.Join('\n', buyer.AddressLines()), body);
            doc.Spacer(24);
        }

        // The calls append blocks in sequence, so reordering them reorders the page.
        WriteHeader(doc, invoice, l, body, bold);
        WriteIntro(doc, invoice, body);
        WriteLines(doc, invoice, totals, options, width, body, bold, right);
        WriteTotals(doc, invoice, totals, options, width, body, bold, right, rightBold);
        WritePaymentTerms(doc, invoice, l, body, bold, small);
        WriteClosing(doc, invoice, body);
        WritePaymentPart(doc, options);
        return doc;
    }

    private static void WriteHeader(FlowDocument doc, Invoice invoice, InvoiceLabels labels,
        TextStyle body, TextStyle bold)
    {
        // A blank invoice number leaves the title as the bare label, with no trailing space.
        string title = string.IsNullOrWhiteSpace(invoice.Number) ? labels.Invoice : $"{labels.Invoice} {invoice.Number}";
        doc.Paragraph(title, bold with { FontSize = bold.FontSize + 6 });
        doc.Spacer(6);

        var info = new List<string>();
        if (invoice.Date is { } date) info.Add($"{labels.InvoiceDate}: {InvoiceFormatting.Date(date)}");
        if (invoice.ServiceDate is { } service)
        {
            // With an end date the service date prints as a range like "01.03.2024 – 31.03.2024";
            // otherwise as a single date.
            string period = invoice.ServiceDateEnd is { } end
                ? $"{InvoiceFormatting.Date(service)} – {InvoiceFormatting.Date(end)}"
                : InvoiceFormatting.Date(service);
            info.Add($"{labels.ServiceDate}: {period}");
        }
        if (!string.IsNullOrWhiteSpace(invoice.CustomerReference)) info.Add($"{labels.CustomerReference}: {invoice.CustomerReference}");
        // The ! operator holds because a non-blank VatNumber implies that Seller is non-null.
        if (!string.IsNullOrWhiteSpace(invoice.Seller?.VatNumber)) info.Add($"{labels.VatNumber}: {invoice.Seller!.VatNumber}");
        // The info paragraph is omitted when all four fields are missing, but the 14-point spacer
        // is still added.
        if (info.Count > 0) doc.Paragraph(string.Join('\n', info), body);
        doc.Spacer(14);
    }

    private static void WriteIntro(FlowDocument doc, Invoice invoice, TextStyle body)
    {
        if (string.IsNullOrWhiteSpace(invoice.IntroText)) return;
        doc.Paragraph(invoice.IntroText!, body);
        doc.Spacer(10);
    }

    private static void WriteLines(FlowDocument doc, Invoice invoice, InvoiceTotals totals,
        InvoiceLayoutOptions options, double contentWidth, TextStyle body, TextStyle bold, TextStyle right)
    {
        InvoiceLabels l = options.Labels;
        // The VAT-rate column appears only when the breakdown has more than one entry; with a
        // single rate it would repeat the same value on every row.
        bool showVatColumn = totals.Vat.Count > 1;
        // With 483 points and four columns: 57.96, 260.82 and 82.11, and the last gets 483 −
        // 400.89 = 82.11.
        double[] widths = showVatColumn
            ? Verteile(contentWidth, 0.12, 0.46, 0.16, 0.10, 0.16)
            : Verteile(contentWidth, 0.12, 0.54, 0.17, 0.17);

        // The header row repeats on each page the table breaks across.
        var table = new TableFrame(widths)
        {
            HeaderRowCount = 1,
            RepeatHeader = true,
            // Hairline grid: rules between rows and at the bottom edge,
            // the header row gets its own fill when one is configured.
            InnerHorizontal = new TableLineStyle(0.4, [0.75]),
            OuterBottom = new TableLineStyle(0.8),
        };
        if (options.TableHeaderBackground is { } headerFill)
            table.HeaderBackground = headerFill;
        var header = new List<TableCell>
        {
            TableCell.Text(l.Quantity, bold with { Alignment = TextAlignment.Right }),
            TableCell.Text(l.Description, bold),
            TableCell.Text(l.UnitPrice, bold with { Alignment = TextAlignment.Right }),
        };
        if (showVatColumn) header.Add(TableCell.Text(l.VatRate, bold with { Alignment = TextAlignment.Right }));
        header.Add(TableCell.Text(l.Amount, bold with { Alignment = TextAlignment.Right }));
        table.AddRow(header.ToArray());

        foreach (InvoiceLine line in invoice.Lines)
        {
            decimal amount = Positionsbetrag(line);
            // A unit is appended only when it is non-empty, e.g. "2.5 h".
            string quantity = line.Unit is { Length: > 0 } unit
                ? $"{InvoiceFormatting.Quantity(line.Quantity)} {unit}"
                : InvoiceFormatting.Quantity(line.Quantity);
            // A non-zero line discount adds a second line under the description with the label and
            // rate, e.g. "Discount 10 %".
            string description = line.DiscountPercent == 0m
                ? line.Description
                : $"{line.Description}\n{options.Labels.Discount} {InvoiceFormatting.Percent(line.DiscountPercent)}";
            var cells = new List<TableCell>
            {
                TableCell.Text(quantity, right),
                TableCell.Text(description, body),
                TableCell.Text(InvoiceFormatting.Amount(line.UnitPrice, options.GroupSeparator), right),
            };
            if (showVatColumn) cells.Add(TableCell.Text(InvoiceFormatting.Percent(line.VatRatePercent), right));
            cells.Add(TableCell.Text(InvoiceFormatting.Amount(amount, options.GroupSeparator), right));
            table.AddRow(cells.ToArray());
        }
        doc.Table(table);
        doc.Spacer(10);
    }

    /// <summary>
    /// Gives the line amount shown in the table; the totals come from invoice.Compute, not from
    /// this. The gross amount is rounded to cents first and then the discounted amount, both away
    /// from zero: 3 × 19.95 = 59.85, and with 10 % off 53.865 becomes 53.87.
    /// </summary>
    private static decimal Positionsbetrag(InvoiceLine line)
    {
        decimal raw = Math.Round(line.Quantity * line.UnitPrice, 2, MidpointRounding.AwayFromZero);
        return line.DiscountPercent == 0m
            ? raw
            : Math.Round(raw * (1m - line.DiscountPercent / 100m), 2, MidpointRounding.AwayFromZero);
    }

    private static void WriteTotals(FlowDocument doc, Invoice invoice, InvoiceTotals totals,
        InvoiceLayoutOptions options, double contentWidth, TextStyle body, TextStyle bold,
        TextStyle right, TextStyle rightBold)
    {
        InvoiceLabels l = options.Labels;
        // Three columns: an empty spacer, the right-aligned label and the amount.
        var table = new TableFrame(Verteile(contentWidth, 0.55, 0.27, 0.18));

        // Subtotal and discount rows appear only for a non-zero discount; the amount is negated so
        // it prints as a deduction.
        if (invoice.Discount.IsSet)
        {
            AddTotalLine(l.Subtotal, totals.LinesTotal);
            string discountLabel = invoice.Discount.Label
                ?? (invoice.Discount.IsPercent
                    ? $"{l.Discount} {InvoiceFormatting.Percent(invoice.Discount.Percent)}"
                    : l.Discount);
            AddTotalLine(discountLabel, -totals.DiscountAmount);
        }
        // Net total and per-rate VAT rows appear only when some VAT is due, and rates with zero
        // VAT, such as exempt lines, are left out.
        if (totals.VatTotal != 0m)
        {
            AddTotalLine(l.NetTotal, totals.NetTotal);
            foreach (VatBreakdownEntry entry in totals.Vat.Where(v => v.VatAmount != 0m))
                AddTotalLine(string.Format(System.Globalization.CultureInfo.InvariantCulture,
                    l.VatOnRate, InvoiceFormatting.Percent(entry.RatePercent)), entry.VatAmount);
        }
        if (totals.RoundingDifference != 0m)
            AddTotalLine(l.RoundingDifference, totals.RoundingDifference);

        // Captures the total row's index before adding it; when no rows precede the total, no rule
        // is set, since index −1 does not exist.
        int totalRow = table.RowCount;
        AddTotalLine($"{l.Total} {invoice.Currency}", totals.Total, bold: true);
        // Rule above the total row.
        if (totalRow > 0) table.SetRowBottomLine(totalRow - 1, new TableLineStyle(0.8));
        doc.Table(table);
        doc.Spacer(14);

        // ----- local helpers --------------------------------------------------
        void AddTotalLine(string label, decimal amount, bool bold = false) =>
            table.AddRow(
                TableCell.Empty(),
                TableCell.Text(label, bold ? rightBold : right),
                TableCell.Text(InvoiceFormatting.Amount(amount, options.GroupSeparator), bold ? rightBold : right));
    }

    private static void WritePaymentTerms(FlowDocument doc, Invoice invoice, InvoiceLabels labels,
        TextStyle body, TextStyle bold, TextStyle small)
    {
        if (invoice.PaymentTerms.Count == 0) return;
        // NetWithinDays receives the days as argument 0; DiscountWithinDays receives the formatted
        // percent as argument 0 and the days as argument 1, both formatted with the invariant
        // culture.
        IEnumerable<string> terms = invoice.PaymentTerms.Select(t => t.DiscountPercent == 0m
            ? string.Format(System.Globalization.CultureInfo.InvariantCulture, labels.NetWithinDays, t.Days)
            : string.Format(System.Globalization.CultureInfo.InvariantCulture, labels.DiscountWithinDays,
                InvoiceFormatting.Percent(t.DiscountPercent), t.Days));
        doc.Paragraph(labels.PaymentTerms, bold);
        doc.Paragraph(string.Join('\n', terms), body);
        doc.Spacer(10);
    }

    private static void WriteClosing(FlowDocument doc, Invoice invoice, TextStyle body)
    {
        if (!string.IsNullOrWhiteSpace(invoice.ClosingText))
            doc.Paragraph(invoice.ClosingText!, body);
    }

    /// <summary>
    /// Placed on the last page only: a plain footer overlay, so it doesn't consume flow space.
    /// </summary>
    private static void WritePaymentPart(FlowDocument doc, InvoiceLayoutOptions options)
    {
        SwissQrBill? bill = options.PaymentPart;
        if (bill is null) return;
        // The footer callback runs for every page, with a zero-based page index.
        doc.Footer((canvas, page, pageCount) =>
        {
            // Only the last page, index pageCount − 1, gets the payment part.
            if (page != pageCount - 1) return;
            // The payment part is composed inside the callback, at draw time, from the bill and
            // its options.
            var part = AlnoTo.Rechnung.QrBill.SwissQrBillPaymentPart.Compose(bill, options.PaymentPartOptions);
            SwissQrBillZeichner.Zeichne(canvas, part, 0, 0);
        });
    }

    /// <summary>
    /// Splits <paramref name="gesamt"/> by the given proportions; the last part absorbs
    /// the rounding remainder so the columns always add up exactly.
    /// </summary>
    private static double[] Verteile(double gesamt, params IReadOnlyList<double> anteile)
    {
        var ergebnis = new double[anteile.Count];
        double rest = 0;
        for (int i = 0; i < anteile.Count - 1; i++)
        {
            // Every part except the last is rounded to two decimals with Math.Round's default
            // banker's rounding, and the last takes what remains, so the widths add up exactly to
            // the total.
            ergebnis[i] = Math.Round(gesamt * anteile[i], 2);
            rest += ergebnis[i];
        }
        ergebnis[^1] = gesamt - rest;
        return ergebnis;
    }
}
