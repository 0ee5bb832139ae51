/*
 * Lays out the text lines and blank entry boxes of a QR-bill slip: first the receipt at x 5 mm,
 * then the payment part from x 67 mm, collected into two lists that callers read after Build.
 * Positions are worked out in millimetres measured downwards from the slip top. Baselines come
 * from adding the bold Helvetica ascent, and each position is flipped through Top into a distance
 * up from the bottom of the 105 mm slip when a line or box is stored. Each section stacks labelled
 * blocks downwards, threading a running y through PayeeBlock and PayeeBlankField. Whenever text or
 * a box runs past its section's limits or is shortened, a warning or notice goes into the shared
 * report.
 */
using AlnoTo.Barcode;
using AlnoTo.Fonts;
using AlnoTo.Rechnung.QrBill;

namespace Helpers;
internal sealed class LayoutBuilder
{
    /// <summary>
    /// Millimetres per typographic point (25.4 / 72); a 9 pt line pitch becomes 3.175 mm.
    /// </summary>
    private const double PointToMillimetre = 0.35277777777777775;
    private const string Ellipsis = "…";
    private readonly SwissQrBill _bill;
    private readonly SwissQrBillLayoutOptions _options;
    private readonly SwissQrBillLayoutReport _diagnostics;
    private readonly List<SwissQrBillTextLine> _lines = [];
    private readonly List<SwissQrBillBlankField> _blankFields = [];

    internal LayoutBuilder(SwissQrBill bill, SwissQrBillLayoutOptions options, SwissQrBillLayoutReport diagnostics)
    {
        _bill = bill;
        _options = options;
        _diagnostics = diagnostics;
    }

    /// <summary>
    /// Returns the live list rather than a copy, so it only holds content once Build has run.
    /// </summary>
    internal IReadOnlyList<SwissQrBillTextLine> GetTextLines() => _lines;

    internal IReadOnlyList<SwissQrBillBlankField> GetBlankFields() => _blankFields;

    /// <summary>
    /// The output lists are only ever appended to, so a second call adds a full second copy of
    /// every line and box.
    /// </summary>
    internal void Build()
    {
        ReceiptSection();
        PaymentPartSection();
    }
    private void ReceiptSection()
    {
        Label(SwissQrBillLabel.Receipt, 5);
        // Receipt blocks share the 68 mm lower limit, a 52 mm wrap width at 8 pt, 6 pt headings
        // and a 9 pt pitch.
        var y = 12D;
        const double maximumY = 68;
        const string field = "SI_BookAccMain";
        // The account block is first, so no gap is added above it; its first value line is the
        // formatted IBAN.
        y = PayeeBlock(Label(SwissQrBillLabel.AccountPayableTo), CreditorLines(52, 8), 5, y, maximumY, 6, 8, 9, field, true);

        var reference = SwissQrBillFormatting.FormatReference(_bill.ReferenceType, _bill.Reference);
        // An empty formatted reference means no reference block, and the next block follows the
        // account directly.
        if (reference.Length > 0)
        {
            y = PayeeBlock(Label(SwissQrBillLabel.Reference), [reference], 5, y, maximumY, 6, 8, 9, field, false);
        }

        var debtorLines = DebtorLines(52, 8);
        // Without an ultimate debtor a 52 × 20 mm box is reserved for the payer; neither branch's
        // end position is kept because the amount row sits at a fixed height.
        if (debtorLines is { Count: > 0 })
        {
            PayeeBlock(Label(SwissQrBillLabel.PayableBy), debtorLines, 5, y, maximumY, 6, 8, 9, field, false);
        }
        else
        {
            PayeeBlankField(Label(SwissQrBillLabel.PayableByNameAddress), 5, y, maximumY, 6, 9, field, 52, 20);
        }
        // The amount row is anchored at 68 mm, however far the blocks above reached.
        Field(5, 57, 82, 6, 8, 9, 30, 10, "SI_Amount");
        // Placed with its top at 82 mm, below the amount row, at x 57 mm.
        _lines.Add(new SwissQrBillTextLine(Label(SwissQrBillLabel.AcceptancePoint), 57, Top(Descender(82, 6)), 6, true, true));
    }

    private void PaymentPartSection()
    {
        Label(SwissQrBillLabel.PaymentPart, 67);
        // The amount row is at x 67 mm, while the text blocks start at x 118 mm, wrap to 87 mm at
        // 10 pt and stop at 100 mm.
        Field(67, 118, 90, 8, 10, 11, 40, 15, "SI_BookAccTitle");
        var y = 12D;
        const double maximumY = 100;
        const string field = "SI_BookAcc";
        y = PayeeBlock(Label(SwissQrBillLabel.AccountPayableTo), CreditorLines(87, 10), 118, y, maximumY, 8, 10, 11, field, true);
        var reference = SwissQrBillFormatting.FormatReference(_bill.ReferenceType, _bill.Reference);
        if (reference.Length > 0)
        {
            y = PayeeBlock(Label(SwissQrBillLabel.Reference), [reference], 118, y, maximumY, 8, 10, 11, field, false);
        }
        var infoLines = BillingLines(87, 10);
        if (infoLines is { Count: > 0 })
        {
            y = PayeeBlock(Label(SwissQrBillLabel.AdditionalInformation), infoLines, 118, y, maximumY, 8, 10, 11, field, false);
        }
        var debtorLines = DebtorLines(87, 10);
        if (debtorLines is { Count: > 0 })
        {
            y = PayeeBlock(Label(SwissQrBillLabel.PayableBy), debtorLines, 118, y, maximumY, 8, 10, 11, field, false);
        }
        else
        {
            y = PayeeBlankField(Label(SwissQrBillLabel.PayableByNameAddress), 118, y, maximumY, 8, 11, field, 65, 25);
        }
        if (_bill.UltimateCreditor is { } ultimate)
        {
            // This block's end is discarded, since nothing else is stacked below it in this
            // column.
            PayeeBlock(Label(SwissQrBillLabel.InFavourOf), Wrap(ultimate, 87, 10), 118, y, maximumY, 8, 10, 11, field, false);
        }

        AlternativeProcedures(67);
    }

    private void AlternativeProcedures(double x)
    {
        if (_bill.AlternativeProcedures.Count == 0)
        {
            return;
        }
        // Width runs from x to a 5 mm margin on a 210 mm width: from x 67 that is 138 mm.
        var width = 210 - x - 5;
        var lineY = 90D;
        const double maximumY = 100;
        const double fontSize = 7;
        // 2.963 mm equals 8.4 pt converted with PointToMillimetre.
        const double textPitch = 2.963333333333333;
        foreach (var procedure in _bill.AlternativeProcedures)
        {
            if (string.IsNullOrWhiteSpace(procedure))
            {
                // Blank entries are skipped without using a line slot.
                continue;
            }
            var baseline = Descender(lineY, fontSize);
            // The first procedure whose baseline passes 100 mm stops the loop with one warning;
            // later entries are dropped without further findings.
            if (baseline > maximumY)
            {
                _diagnostics.AddFinding(SwissQrBillRules.Layout, SwissQrBillFindingSeverity.Warning, SwissQrBillDiagnosticMessages.PreciseOverflow, nameof(SwissQrBill.AlternativeProcedures));
                return;
            }
            // Each procedure stays on one line, cut with an ellipsis if needed; the notice quotes
            // the full original text.
            var line = Fit(procedure, width, fontSize, false, out var shortened);
            if (shortened)
            {
                _diagnostics.AddFinding(SwissQrBillRules.SiAltPmtOverflow, SwissQrBillFindingSeverity.Notice, SwissQrBillFormatting.Quote + procedure + SwissQrBillDiagnosticMessages.AlternativeProcedureTruncated, nameof(SwissQrBill.AlternativeProcedures));
            }

            _lines.Add(new SwissQrBillTextLine(line, x, Top(baseline), fontSize, false, false));
            lineY += textPitch;
        }
    }

    /// <summary>
    /// Lays out the currency and amount row at a label baseline derived from 68 mm, with the amount
    /// column 12 mm right of the currency. A known amount is printed as text. Otherwise a blank box
    /// is reserved and checked against maximumX and maximumY; on overflow a warning is logged but
    /// the box is still added.
    /// </summary>
    private void Field(double x, double maximumX, double maximumY, double labelFont, double valueFont, double linePitch, double width, double height, string field)
    {
        var labelBaseline = Descender(68, labelFont);
        var valueBaseline = labelBaseline + linePitch * PointToMillimetre;
        _lines.Add(new SwissQrBillTextLine(Label(SwissQrBillLabel.Currency), x, Top(labelBaseline), labelFont, true, false));
        _lines.Add(new SwissQrBillTextLine(Label(SwissQrBillLabel.Amount), x + 12, Top(labelBaseline), labelFont, true, false));
        _lines.Add(new SwissQrBillTextLine(_bill.Currency, x, Top(valueBaseline), valueFont, false, false));
        if (_bill.Amount is { } amount)
        {
            _lines.Add(new SwissQrBillTextLine(SwissQrBillFormatting.FormatAmount(amount), x + 12, Top(valueBaseline), valueFont, false, false));
            return;
        }
        // The box top lies 0.4 of the value font size below the label baseline. On the receipt,
        // fieldX is 5 + 12 = 17 and 17 + 30 = 47 ≤ 57, so no horizontal warning.
        var fieldTop = labelBaseline + valueFont * PointToMillimetre * 0.4;
        var fieldX = x + 12;
        if (fieldX + width > maximumX)
        {
            _diagnostics.AddFinding(SwissQrBillRules.Layout, SwissQrBillFindingSeverity.Warning,
                SwissQrBillDiagnosticMessages.FieldExceedsHorizontal(width, height), field);
        }
        if (fieldTop + height > maximumY)
        {
            _diagnostics.AddFinding(SwissQrBillRules.Layout, SwissQrBillFindingSeverity.Warning,
                SwissQrBillDiagnosticMessages.FieldExceedsVertical(width, height), field);
        }
        // Y is the flipped bottom edge, fieldTop + height.
        _blankFields.Add(new SwissQrBillBlankField(fieldX, Top(fieldTop + height), width, height));
    }

    /// <summary>
    /// Section heading: 11 pt bold with its top 5 mm below the slip top.
    /// </summary>
    private void Label(SwissQrBillLabel label, double x) => _lines.Add(new SwissQrBillTextLine(Label(label), x, Top(Descender(5, 11)), 11, true, false));

    /// <summary>
    /// Stacks a heading and its value lines one pitch apart, and returns the last baseline reached
    /// for the next block to build on. Every block except the first gets one pitch of space above
    /// its heading. If the heading or a value line passes maximumY, the block reports one overflow
    /// and stops. The returned value then already lies past the limit, so each later block in the
    /// section reports its own overflow too. With a 9 pt pitch, a three-line creditor sits 3.175,
    /// 6.35 and 9.525 mm below the heading baseline.
    /// </summary>
    private double PayeeBlock(
        string header,
        IReadOnlyList<string> lines,
        double x,
        double y,
        double maximumY,
        double headingFont,
        double valueFont,
        double linePitch,
        string field,
        bool first)
    {
        var pitch = linePitch * PointToMillimetre;
        if (!first)
        {
            y += pitch;
        }
        var headingBaseline = Descender(y, headingFont);
        if (headingBaseline > maximumY)
        {
            FieldOverflow(header, field);
            return y;
        }
        _lines.Add(new SwissQrBillTextLine(header, x, Top(headingBaseline), headingFont, true, false));
        var lineY = headingBaseline;
        foreach (var value in lines)
        {
            lineY += pitch;
            if (lineY > maximumY)
            {
                FieldOverflow(header, field);
                break;
            }
            _lines.Add(new SwissQrBillTextLine(value, x, Top(lineY), valueFont, false, false));
        }
        return lineY;
    }

    /// <summary>
    /// Always adds a one-pitch gap, then a heading and a box whose top lies half the heading font
    /// size below the heading baseline. The heading is placed even past maximumY. A box reaching
    /// beyond the limit draws a warning but is still added. Returns the box's bottom edge so later
    /// blocks stack below it.
    /// </summary>
    private double PayeeBlankField(
        string header,
        double x,
        double y,
        double maximumY,
        double headingFont,
        double linePitch,
        string field,
        double width,
        double height)
    {
        var pitch = linePitch * PointToMillimetre;
        y += pitch;
        var headingBaseline = Descender(y, headingFont);
        _lines.Add(new SwissQrBillTextLine(header, x, Top(headingBaseline), headingFont, true, false));
        var fieldTop = headingBaseline + headingFont * PointToMillimetre * 0.5;
        if (fieldTop + height > maximumY)
        {
            _diagnostics.AddFinding(SwissQrBillRules.Layout, SwissQrBillFindingSeverity.Warning, SwissQrBillDiagnosticMessages.FieldHeight(header, width, height), field);
        }
        _blankFields.Add(new SwissQrBillBlankField(x, Top(fieldTop + height), width, height));
        return fieldTop + height;
    }

    /// <summary>
    /// One warning per overflowing block, keyed by its heading text and the field name.
    /// </summary>
    private void FieldOverflow(string header, string field) => _diagnostics.AddFinding(SwissQrBillRules.Layout, SwissQrBillFindingSeverity.Warning, SwissQrBillDiagnosticMessages.AdditionalInformationTruncated(header), field);

    private List<string> CreditorLines(double width, double fontSize)
    {
        // The IBAN is its own unwrapped line; a missing IBAN is formatted from an empty string,
        // and a missing creditor leaves the IBAN line alone.
        var lines = new List<string> { SwissQrBillFormatting.FormatIban(_bill.Iban ?? string.Empty) };
        if (_bill.Creditor is { } creditor)
        {
            lines.AddRange(Wrap(creditor, width, fontSize));
        }
        return lines;
    }

    private List<string> DebtorLines(double width, double fontSize) => _bill.UltimateDebtor is { } debtor ? Wrap(debtor, width, fontSize) : [];

    private List<string> Wrap(SwissQrAddress address, double width, double fontSize)
    {
        // Builds up to three logical lines (name, street, postal code and town), then word-wraps
        // each, so the result can be longer; an empty line such as an empty name wraps to nothing
        // and vanishes.
        var addressLines = new List<string>(3) { address.Name };
        if (address.IsStructured)
        {
            var line1 = address.AddressLine1;
            var line2 = address.AddressLine2;
            if (line1.Length > 0)
            {
                // The two parts are joined with a space only when the first is present; a second
                // part on its own is not shown.
                addressLines.Add(line2.Length > 0 ? line1 + SwissQrBillFormatting.Space + line2 : line1);
            }

            // Addresses matching either Swiss country code form omit the country; others get
            // country, comma and space before postal code and town.
            var swiss = address.Country is SwissQrBillFormatting.SwissAlpha2 or SwissQrBillFormatting.SwissNumeric;
            var postalAndTown = address.PostalCode + SwissQrBillFormatting.Space + address.Town;
            addressLines.Add(swiss ? postalAndTown : address.Country + SwissQrBillFormatting.CommaSpace + postalAndTown);
        }
        else
        {
            // Unstructured addresses keep their two free lines as given, skipping empty ones.
            if (address.AddressLine1.Length > 0)
            {
                addressLines.Add(address.AddressLine1);
            }
            if (address.AddressLine2.Length > 0)
            {
                addressLines.Add(address.AddressLine2);
            }
        }

        var result = new List<string>(addressLines.Count);
        foreach (var addressLine in addressLines)
        {
            result.AddRange(Wrap(addressLine, width, fontSize));
        }
        return result;
    }

    private List<string> BillingLines(double width, double fontSize)
    {
        // Message and billing information are wrapped separately, so the billing text starts on a
        // new line; blank values add nothing.
        var lines = new List<string>();
        if (!string.IsNullOrWhiteSpace(_bill.UnstructuredMessage))
        {
            lines.AddRange(Wrap(_bill.UnstructuredMessage, width, fontSize));
        }
        if (!string.IsNullOrWhiteSpace(_bill.BillingInformation))
        {
            lines.AddRange(Wrap(_bill.BillingInformation, width, fontSize));
        }
        return lines;
    }

    /// <summary>
    /// Greedy word wrap, measured in points with regular Helvetica against the width converted to
    /// points. Text is split on single spaces with empty entries dropped, so runs of spaces
    /// collapse to one. A word too wide for a line is cut into pieces, each the longest prefix that
    /// fits but at least one character. Its last piece stays open for the words that follow.
    /// </summary>
    private static List<string> Wrap(string text, double width, double fontSize)
    {
        var lines = new List<string>();
        if (string.IsNullOrEmpty(text))
        {
            return lines;
        }
        var maximum = SwissQrBillMetrics.ToPoints(width);
        var words = text.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        var current = string.Empty;
        foreach (var word in words)
        {
            var candidate = current.Length == 0 ? word : current + SwissQrBillFormatting.Space + word;
            if (Standard14Fonts.Measure(StandardFont.Helvetica, candidate, fontSize) <= maximum)
            {
                current = candidate;
                continue;
            }
            if (current.Length > 0)
            {
                lines.Add(current);
            }
            current = word;
            // A lone character that is still too wide stays as it is, which ends this loop.
            while (Standard14Fonts.Measure(StandardFont.Helvetica, current, fontSize) > maximum && current.Length > 1)
            {
                var provisionalLength = current.Length - 1;
                while (provisionalLength > 1 && Standard14Fonts.Measure(StandardFont.Helvetica, current[..provisionalLength], fontSize) > maximum)
                {
                    provisionalLength--;
                }
                lines.Add(current[..provisionalLength]);
                current = current[provisionalLength..];
            }
        }
        if (current.Length > 0)
        {
            lines.Add(current);
        }
        return lines;
    }

    /// <summary>
    /// Returns the text unchanged when it fits on one line. Otherwise it returns the longest prefix
    /// plus an ellipsis that fits, scanning down one character at a time. If no prefix fits, the
    /// bare ellipsis is returned without being measured.
    /// </summary>
    private static string Fit(string text, double widthMm, double fontSize, bool bold, out bool shortened)
    {
        var font = bold ? StandardFont.HelveticaBold : StandardFont.Helvetica;
        var maximum = SwissQrBillMetrics.ToPoints(widthMm);
        if (Standard14Fonts.Measure(font, text, fontSize) <= maximum)
        {
            shortened = false;
            return text;
        }

        shortened = true;
        for (var length = text.Length - 1; length > 0; length--)
        {
            var candidate = text[..length] + Ellipsis;
            if (Standard14Fonts.Measure(font, candidate, fontSize) <= maximum)
            {
                return candidate;
            }
        }
        return Ellipsis;
    }

    /// <summary>
    /// Turns a top position into a baseline by adding the bold Helvetica ascent scaled by the font
    /// size and converted to millimetres; the bold metric is used for every font.
    /// </summary>
    private static double Descender(double top, double fontSize) => top + (Standard14Fonts.Ascent(StandardFont.HelveticaBold) * fontSize * PointToMillimetre);
    /// <summary>
    /// Flips a distance from the top of the 105 mm slip into one from its bottom, e.g. 12 mm
    /// becomes 93 mm.
    /// </summary>
    private static double Top(double value) => 105 - value;

    /// <summary>
    /// Heading text in the language set in the options.
    /// </summary>
    private string Label(SwissQrBillLabel label) => SwissQrBillLabels.Get(label, _options.Language);
}
