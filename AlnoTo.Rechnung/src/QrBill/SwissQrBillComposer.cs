/*
 * Turns a SwissQrBill into positioned text lines and blank rectangles, in millimetres, for the
 * receipt on the left and the payment part on the right, without drawing anything. Compose fills
 * the receipt first and then the payment part. Each area stacks blocks of a bold heading and value
 * lines downward, using a running cursor measured from the top edge, and FromTop converts every
 * position into a height above the bottom edge. Standard Helvetica metrics decide line breaks in
 * Wrap and shortening in Fit. When something does not fit, a finding is added to the shared layout
 * report rather than thrown, and the element is dropped, cut or placed anyway.
 */
using AlnoTo.Barcode;
using AlnoTo.Fonts;

namespace AlnoTo.Rechnung.QrBill;

/// <summary>
/// Stellt einen zerlegten Zahlteil als Textzeilen und Leerfelder zusammen.
///
/// Der Aufbau haelt sich strikt an die festen Masse der Gestaltungsrichtlinien
/// (Anhang E): Links der Empfangsschein (62 mm breit), rechts der Zahlteil
/// (148 mm breit), ohne Trennung dazwischen. Alles, was der Debitor ausfuellt,
/// ist ein Leerfeld — nie beschriebbare Flaeche.
///
/// Die Klasse ist der einzige Ort, der den Anhang entfaltet, und teilt sich das
/// Ergebnis mit der Zeichenklasse, die es druckt. Reine Daten, kein PDF.
/// </summary>
internal sealed class SwissQrBillComposer
{
    /// <summary>Ein Punkt = 1/72 Zoll = 0,35277 Millimeter.</summary>
    private const double MillimetresPerPoint = 25.4 / 72.0;

    /// <summary>
    /// Single ellipsis character that Fit appends to a shortened text; Fit also returns it alone
    /// when no prefix fits beside it.
    /// </summary>
    private const string Ellipsis = "…";

    private readonly SwissQrBill _bill;
    private readonly SwissQrBillLayoutOptions _options;
    /// <summary>
    /// Findings are appended to this report, which the caller passed in and keeps; nothing here
    /// clears it.
    /// </summary>
    private readonly SwissQrBillLayoutReport _report;

    /// <summary>
    /// Filled only during Compose and never cleared, so calling Compose a second time appends a
    /// second copy of every line and field.
    /// </summary>
    private readonly List<SwissQrBillTextLine> _lines = [];
    private readonly List<SwissQrBillBlankField> _fields = [];

    internal SwissQrBillComposer(
        SwissQrBill bill,
        SwissQrBillLayoutOptions options,
        SwissQrBillLayoutReport report)
    {
        _bill = bill;
        _options = options;
        _report = report;
    }

    /// <summary>
    /// Exposes the live list rather than a copy, so it shows whatever has been added so far.
    /// </summary>
    internal IReadOnlyList<SwissQrBillTextLine> TextLines => _lines;

    internal IReadOnlyList<SwissQrBillBlankField> BlankFields => _fields;

    /// <summary>
    /// The receipt is composed first, so its lines, fields and findings come before those of the
    /// payment part in every list.
    /// </summary>
    internal void Compose()
    {
        ComposeReceipt();
        ComposePaymentPart();
    }

    // ------------------------------------------------------------------
    // Empfangsschein: x 5 bis 57 mm
    // ------------------------------------------------------------------

    private void ComposeReceipt()
    {
        // The title baseline sits 5 mm from the top plus the 11 pt bold ascent, at x 5 mm.
        AddTitle(SwissQrBillLabel.Receipt, 5);

        // Receipt sizes in points: 6 pt headings, 8 pt values and a 9 pt line pitch.
        const double heading = 6;
        const double value = 8;
        const double spacing = 9;
        const double right = 57;
        const string location = "Empfangsschein / Bereich Angaben";

        // The cursor is in millimetres from the top edge. Information starts at 12 mm, and block
        // baselines must stay at or above 68 mm, where the amount area begins.
        var cursor = 12.0;
        cursor = AddBlock(
            Label(SwissQrBillLabel.AccountPayableTo),
            AccountLines(wrapWidth: 52, fontSize: value),
            left: 5, cursor, bottom: 68, heading, value, spacing, location, first: true);

        // A blank reference formats to an empty string, and then the whole Reference block,
        // heading included, is left out.
        var reference = SwissQrBillFormatting.FormatReference(_bill.ReferenceType, _bill.Reference);
        if (reference.Length > 0)
        {
            cursor = AddBlock(
                Label(SwissQrBillLabel.Reference), [reference], left: 5, cursor, bottom: 68,
                heading, value, spacing, location, first: false);
        }

        // The receipt has no additional-information block, so the debtor follows the reference
        // directly; the wrap width 52 mm is 57 - 5.
        var debtorLines = DebtorLines(wrapWidth: 52, fontSize: value);
        // Without an ultimate debtor the list is empty, and the fixed-size blank field takes the
        // place of the address block.
        if (debtorLines is { Count: > 0 })
        {
            AddBlock(
                Label(SwissQrBillLabel.PayableBy), debtorLines, left: 5, cursor, bottom: 68,
                heading, value, spacing, location, first: false);
        }
        else
        {
            // Zwingend 52 × 20 mm.
            AddBlankFieldBlock(
                Label(SwissQrBillLabel.PayableByNameAddress), left: 5, cursor, bottom: 68,
                heading, spacing, location,
                fieldWidth: SwissQrBillMetrics.ReceiptDebtorFieldWidth,
                fieldHeight: SwissQrBillMetrics.ReceiptDebtorFieldHeight);
        }

        // The amount area always starts at the fixed 68 mm, whatever the cursor reached above; 82
        // mm, the start of the acceptance point area, is the lower limit for the amount field.
        ComposeAmountSection(
            left: 5, right, sectionBottom: 82, heading, value, spacing,
            fieldWidth: SwissQrBillMetrics.ReceiptAmountFieldWidth,
            fieldHeight: SwissQrBillMetrics.ReceiptAmountFieldHeight,
            location: "Empfangsschein / Bereich Betrag");

        // Right-aligned at x 57, so the label ends at the receipt's right margin; its baseline is
        // 82 mm plus the 6 pt bold ascent.
        _lines.Add(new SwissQrBillTextLine(
            Label(SwissQrBillLabel.AcceptancePoint), 57, FromTop(BaselineOf(82, heading)),
            heading, IsBold: true, IsRightAligned: true));
    }

    // ------------------------------------------------------------------
    // Zahlteil: x 67 bis 205 mm
    // ------------------------------------------------------------------

    private void ComposePaymentPart()
    {
        // The payment part's amount area spans x 67 to 118 at the fixed 68 mm. Composing it before
        // the information column therefore changes the order of entries but no coordinate.
        AddTitle(SwissQrBillLabel.PaymentPart, 67);
        ComposeAmountSection(
            left: 67, right: 118, sectionBottom: 90, heading: 8, value: 10, spacing: 11,
            fieldWidth: SwissQrBillMetrics.PaymentPartAmountFieldWidth,
            fieldHeight: SwissQrBillMetrics.PaymentPartAmountFieldHeight,
            location: "Zahlteil / Bereich Betrag");

        const double heading = 8;
        const double value = 10;
        const double spacing = 11;
        const double left = 118;
        const string location = "Zahlteil / Bereich Angaben";
        // 87 mm is 205 - 118, from the column start to the right margin.
        const double wrapWidth = 87.0;

        var cursor = 12.0;
        // The information column may reach down to 100 mm, the shared bottom of all areas.
        const double bottom = 100;

        cursor = AddBlock(
            Label(SwissQrBillLabel.AccountPayableTo), AccountLines(wrapWidth, value),
            left, cursor, bottom, heading, value, spacing, location, first: true);

        var reference = SwissQrBillFormatting.FormatReference(_bill.ReferenceType, _bill.Reference);
        if (reference.Length > 0)
        {
            cursor = AddBlock(
                Label(SwissQrBillLabel.Reference), [reference], left, cursor, bottom,
                heading, value, spacing, location, first: false);
        }

        // The result is never null: a blank message and blank billing information give an empty
        // list, and the block is skipped.
        var information = AdditionalInformationLines(wrapWidth, value);
        if (information is { Count: > 0 })
        {
            cursor = AddBlock(
                Label(SwissQrBillLabel.AdditionalInformation), information, left, cursor, bottom,
                heading, value, spacing, location, first: false);
        }

        var debtorLines = DebtorLines(wrapWidth, value);
        if (debtorLines is { Count: > 0 })
        {
            cursor = AddBlock(
                Label(SwissQrBillLabel.PayableBy), debtorLines, left, cursor, bottom,
                heading, value, spacing, location, first: false);
        }
        else
        {
            // Zwingend 65 × 25 mm.
            cursor = AddBlankFieldBlock(
                Label(SwissQrBillLabel.PayableByNameAddress), left, cursor, bottom,
                heading, spacing, location,
                fieldWidth: SwissQrBillMetrics.PaymentPartDebtorFieldWidth,
                fieldHeight: SwissQrBillMetrics.PaymentPartDebtorFieldHeight);
        }

        // This block is printed last in the column, so it is the first one dropped when space runs
        // out.
        var ultimateCreditor = _bill.UltimateCreditor;
        if (ultimateCreditor is not null)
        {
            AddBlock(
                Label(SwissQrBillLabel.InFavourOf), AddressLines(ultimateCreditor, wrapWidth, value),
                left, cursor, bottom, heading, value, spacing, location, first: false);
        }

        // The further-information lines start at x 67, below the amount area.
        ComposeFurtherInformation(left: 67);
    }

    /// <summary>
    /// Alternative Verfahren im Bereich Weitere Informationen: 7 pt, eine Zeile je
    /// Verfahren, ohne Ueberschrift.
    /// </summary>
    private void ComposeFurtherInformation(double left)
    {
        // Without procedures this adds no lines and no findings.
        if (_bill.AlternativeProcedures.Count == 0)
        {
            return;
        }

        const double size = SwissQrBillMetrics.FurtherInformationFontSize;
        // The line pitch is 1.2 × 7 pt = 8.4 pt, about 2.96 mm.
        const double spacing = size * 1.2 * MillimetresPerPoint;
        const double top = SwissQrBillMetrics.FurtherInformationSectionTop;
        const double bottom = SwissQrBillMetrics.SectionBottom;
        // 210 - 67 - 5 = 138 mm, leaving the 5 mm right margin.
        var width = 210 - left - 5;
        const string location = "Zahlteil / Bereich Weitere Informationen";

        var cursor = top;
        foreach (var entry in _bill.AlternativeProcedures)
        {
            // Blank entries are skipped without moving the cursor, so they leave no gap.
            if (string.IsNullOrWhiteSpace(entry))
            {
                continue;
            }

            var baseline = BaselineOf(cursor, size);
            // Only the baseline is compared with 100 mm. The first entry whose baseline would lie
            // lower stops the loop, with one warning covering it and all later entries.
            if (baseline > bottom)
            {
                _report.Add(
                    "QRBILL_SECTION_OVERFLOW", SwissQrBillFindingSeverity.Warning,
                    "Der Bereich 'Weitere Informationen' reicht nicht fuer alle alternativen "
                    + "Verfahren; mindestens eines wurde nicht gedruckt.",
                    location);
                break;
            }

            // Each procedure gets exactly one line; Fit shortens long entries instead of wrapping
            // them.
            var line = Fit(entry, width, size, bold: false, out var truncated);
            if (truncated)
            {
                _report.Add(
                    "QRBILL_TEXT_TRUNCATED", SwissQrBillFindingSeverity.Notice,
                    $"Das alternative Verfahren '{entry}' passt nicht in eine Zeile und wurde "
                    + "gekuerzt; die Kuerzung ist mit '...' gekennzeichnet.",
                    location);
            }

            _lines.Add(new SwissQrBillTextLine(
                line, left, FromTop(baseline), size, IsBold: false, IsRightAligned: false));
            cursor += spacing;
        }
    }

    // ------------------------------------------------------------------
    // Bereich Betrag: entweder die Waehrungs- und Betragsfelder oder gedruckte Betraege
    // ------------------------------------------------------------------

    private void ComposeAmountSection(
        double left, double right, double sectionBottom,
        double heading, double value, double spacing,
        double fieldWidth, double fieldHeight, string location)
    {
        // Both labels share a baseline at 68 mm plus the heading ascent: currency at left, amount
        // 12 mm further right.
        var labelBaseline = BaselineOf(68, heading);
        // The values sit one line pitch lower: 11 pt ≈ 3.88 mm in the payment part, 9 pt ≈ 3.18 mm
        // in the receipt.
        var valueBaseline = labelBaseline + spacing * MillimetresPerPoint;

        _lines.Add(new SwissQrBillTextLine(
            Label(SwissQrBillLabel.Currency), left, FromTop(labelBaseline),
            heading, IsBold: true, IsRightAligned: false));
        _lines.Add(new SwissQrBillTextLine(
            Label(SwissQrBillLabel.Amount), left + 12, FromTop(labelBaseline),
            heading, IsBold: true, IsRightAligned: false));

        _lines.Add(new SwissQrBillTextLine(
            _bill.Currency, left, FromTop(valueBaseline), value,
            IsBold: false, IsRightAligned: false));

        // When an amount is given, the printed value replaces the blank field and no size check
        // runs.
        if (_bill.Amount is { } amount)
        {
            _lines.Add(new SwissQrBillTextLine(
                SwissQrBillFormatting.FormatAmount(amount), left + 12, FromTop(valueBaseline),
                value, IsBold: false, IsRightAligned: false));
            return;
        }

        // Leerfeld: Fenster, in das der Debitor den Betrag von Hand schreibt.
        // Die Masse sind zwingend; ragt das Feld ueber den Abschnitt, bleibt das im Bericht.
        var fieldTop = labelBaseline + value * MillimetresPerPoint * 0.4;
        // The field lines up with the amount label. For the receipt, 5 + 12 + 30 = 47 mm stays
        // inside the right limit of 57 mm.
        var fieldLeft = left + 12;

        // Both checks only report; the field is added afterwards at its mandatory size in every
        // case.
        if (fieldLeft + fieldWidth > right)
        {
            _report.Add(
                "QRBILL_SECTION_OVERFLOW", SwissQrBillFindingSeverity.Warning,
                $"Das Betrags-Leerfeld ({fieldWidth} × {fieldHeight} mm) ragt ueber den rechten "
                + "Rand des Bereichs hinaus.",
                location);
        }

        if (fieldTop + fieldHeight > sectionBottom)
        {
            _report.Add(
                "QRBILL_SECTION_OVERFLOW", SwissQrBillFindingSeverity.Warning,
                $"Das Betrags-Leerfeld ({fieldWidth} × {fieldHeight} mm) ragt unten aus dem "
                + "Bereich Betrag heraus. Die Feldmasse sind zwingend und duerfen nicht "
                + "verkleinert werden.",
                location);
        }

        // The field's Y is its lower edge measured above the bottom (FromTop of top plus height),
        // so the rectangle is anchored at its lower-left corner.
        _fields.Add(new SwissQrBillBlankField(
            fieldLeft, FromTop(fieldTop + fieldHeight), fieldWidth, fieldHeight));
    }

    // ------------------------------------------------------------------
    // Bausteine
    // ------------------------------------------------------------------

    private void AddTitle(SwissQrBillLabel label, double left)
    {
        // Both titles use the same height and size; only x differs between receipt and payment
        // part.
        _lines.Add(new SwissQrBillTextLine(
            Label(label), left, FromTop(BaselineOf(5, SwissQrBillMetrics.TitleFontSize)),
            SwissQrBillMetrics.TitleFontSize, IsBold: true, IsRightAligned: false));
    }

    /// <param name="spacing">
    /// Abstand von Zeile zu Zeile und vor jedem weiteren Block, in Punkt.
    /// </param>
    /// <returns>Grundlinie der letzten Zeile; Ausgangspunkt des naechsten Blocks.</returns>
    private double AddBlock(
        string headingText, IReadOnlyList<string> values,
        double left, double cursor, double bottom,
        double headingSize, double valueSize, double spacing,
        string location, bool first)
    {
        // Points converted to millimetres, e.g. 9 pt × 0.3528 ≈ 3.175 mm.
        var gap = spacing * MillimetresPerPoint;
        if (!first)
        {
            // The first block starts right at the area top. Later blocks start one gap below the
            // cursor, which callers set to the previous block's last baseline.
            cursor += gap;
        }

        var headingBaseline = BaselineOf(cursor, headingSize);
        // If the heading itself falls below the limit, nothing of the block is printed. Cursor
        // plus gap is returned, so any later block sits lower still and is reported too.
        if (headingBaseline > bottom)
        {
            ReportOverflow(headingText, location);
            return cursor;
        }

        _lines.Add(new SwissQrBillTextLine(
            headingText, left, FromTop(headingBaseline), headingSize,
            IsBold: true, IsRightAligned: false));

        var valueBaseline = headingBaseline;
        foreach (var value in values)
        {
            // Each value line is one gap below the previous one, counted from the heading
            // baseline.
            valueBaseline += gap;
            if (valueBaseline > bottom)
            {
                ReportOverflow(headingText, location);
                // The remaining values are dropped. The returned baseline lies beyond the limit,
                // so any later block overflows at its heading.
                break;
            }

            _lines.Add(new SwissQrBillTextLine(
                value, left, FromTop(valueBaseline), valueSize, IsBold: false, IsRightAligned: false));
        }

        // With an empty value list this is the heading baseline.
        return valueBaseline;
    }

    /// <summary>
    /// Ein Block, in den kein Text gehoert, sondern ein Schreibfenster —
    /// "Zahlbar durch (Name/Adresse)" beim Empfangsschein und im Zahlteil.
    /// </summary>
    private double AddBlankFieldBlock(
        string headingText,
        double left, double cursor, double bottom,
        double headingSize, double spacing, string location,
        double fieldWidth, double fieldHeight)
    {
        var gap = spacing * MillimetresPerPoint;
        // A gap always comes first, since this block never opens an area.
        cursor += gap;

        // The heading is printed without an overflow check; only the field is measured against the
        // limit.
        var headingBaseline = BaselineOf(cursor, headingSize);
        _lines.Add(new SwissQrBillTextLine(
            headingText, left, FromTop(headingBaseline), headingSize,
            IsBold: true, IsRightAligned: false));

        // The field starts half the heading size below its baseline, e.g. 8 pt × 0.3528 × 0.5 ≈
        // 1.41 mm in the payment part.
        var fieldTop = headingBaseline + headingSize * MillimetresPerPoint * 0.5;
        if (fieldTop + fieldHeight > bottom)
        {
            _report.Add(
                "QRBILL_SECTION_OVERFLOW", SwissQrBillFindingSeverity.Warning,
                $"Das Leerfeld '{headingText}' ({fieldWidth} × {fieldHeight} mm) passt nicht mehr "
                + "in den Bereich. Die Feldmasse sind zwingend und duerfen nicht verkleinert "
                + "werden — kuerzen Sie stattdessen die vorangehenden Angaben.",
                location);
        }

        _fields.Add(new SwissQrBillBlankField(left, FromTop(fieldTop + fieldHeight), fieldWidth, fieldHeight));
        // Returns the field's lower edge, measured from the top, as the cursor for the next block.
        return fieldTop + fieldHeight;
    }

    /// <summary>
    /// AddBlock uses this both when a heading does not fit and when values are cut off, so the
    /// message covers both cases.
    /// </summary>
    private void ReportOverflow(string headingText, string location)
    {
        _report.Add(
            "QRBILL_SECTION_OVERFLOW", SwissQrBillFindingSeverity.Warning,
            $"Der Block '{headingText}' passt nicht mehr in den Bereich und wurde ganz oder "
            + "teilweise nicht gedruckt. Ein Zahlteil, auf dem eine zahlungsrelevante Angabe "
            + "fehlt, kann von der Bank abgelehnt werden.",
            location);
    }

    /// <summary>
    /// Kontonummer, dann die Adresse des Kreditors — in einem Block.
    /// </summary>
    private List<string> AccountLines(double wrapWidth, double fontSize)
    {
        // A null IBAN becomes an empty string, so the list always has at least one entry, even if
        // that entry is empty.
        List<string> lines = [SwissQrBillFormatting.FormatIban(_bill.Iban ?? string.Empty)];
        // Without a creditor the block holds only the IBAN line.
        if (_bill.Creditor is { } creditor)
        {
            lines.AddRange(AddressLines(creditor, wrapWidth, fontSize));
        }

        return lines;
    }

    private List<string> DebtorLines(double wrapWidth, double fontSize)
    {
        // Returns an empty list, never null, which is what the callers' Count test relies on.
        if (_bill.UltimateDebtor is not { } debtor)
        {
            return [];
        }

        return AddressLines(debtor, wrapWidth, fontSize);
    }

    /// <summary>
    /// Anzeigeform einer Adresse: Name, dann AdrLin1, AdrLin2, Country-PostCode TownName.
    /// CH und LI fuehren kein Laenderkennzeichen.
    /// </summary>
    private List<string> AddressLines(SwissQrAddress address, double wrapWidth, double fontSize)
    {
        // The name always comes first; an empty name produces no printed line, because Wrap
        // returns nothing for empty text.
        List<string> raw = [address.Name];
        if (address.IsStructured)
        {
            // Strasse und Hausnummer kommen in die erste Druckzeile, PLZ und Ort in
            // die zweite.
            var first = address.AddressLine1;
            var second = address.AddressLine2;
            // In the structured case AddressLine2 is printed only together with a non-empty
            // AddressLine1.
            if (first.Length > 0)
            {
                raw.Add(second.Length > 0 ? first + " " + second : first);
            }

            // For example, Country "DE", PostalCode "12345" and Town "Town" give "DE-12345 Town",
            // while "CH" or "LI" give "12345 Town".
            var prefix = address.Country is "CH" or "LI" ? string.Empty : address.Country + "-";
            raw.Add(prefix + address.PostalCode + " " + address.Town);
        }
        else
        {
            if (address.AddressLine1.Length > 0)
            {
                raw.Add(address.AddressLine1);
            }

            if (address.AddressLine2.Length > 0)
            {
                raw.Add(address.AddressLine2);
            }
        }

        // Each raw line is wrapped on its own, so a long street may take several lines but never
        // shares a line with the town.
        List<string> lines = new(raw.Count);
        foreach (var original in raw)
        {
            lines.AddRange(Wrap(original, wrapWidth, fontSize));
        }

        return lines;
    }

    private List<string> AdditionalInformationLines(double wrapWidth, double fontSize)
    {
        // The message comes before the billing information, and each is wrapped separately, so the
        // two never share a line.
        List<string> lines = [];
        if (!string.IsNullOrWhiteSpace(_bill.UnstructuredMessage))
        {
            lines.AddRange(Wrap(_bill.UnstructuredMessage, wrapWidth, fontSize));
        }

        if (!string.IsNullOrWhiteSpace(_bill.BillingInformation))
        {
            lines.AddRange(Wrap(_bill.BillingInformation, wrapWidth, fontSize));
        }

        return lines;
    }

    /// <summary>
    /// Bricht Text nach Wortfolge. Ein einzelnes Wort, das breiter ist, wird an
    /// Zeichen geschnitten — besser ein gemachter Schnitt als ein Ueberlaeufer.
    /// </summary>
    private static List<string> Wrap(string text, double widthMillimetres, double fontSize)
    {
        List<string> lines = [];
        if (string.IsNullOrEmpty(text))
        {
            return lines;
        }

        // The millimetre limit is converted to points, the unit Measure results are compared in.
        var maxWidth = SwissQrBillMetrics.ToPoints(widthMillimetres);
        // Splitting on spaces with RemoveEmptyEntries collapses runs of spaces; tabs and line
        // breaks stay inside words.
        var words = text.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        var current = string.Empty;

        foreach (var word in words)
        {
            // Greedy filling: words join the current line as long as the measured Helvetica width
            // stays within the limit.
            var candidate = current.Length == 0 ? word : current + " " + word;
            if (Standard14Fonts.Measure(StandardFont.Helvetica, candidate, fontSize) <= maxWidth)
            {
                current = candidate;
                continue;
            }

            if (current.Length > 0)
            {
                lines.Add(current);
            }

            // The word that did not fit opens a new line; if it is too wide even alone, it is cut
            // below.
            current = word;
            while (Standard14Fonts.Measure(StandardFont.Helvetica, current, fontSize) > maxWidth && current.Length > 1)
            {
                // Zeichen abnehmen, bis es passt; mindestens eins je Zeile weiter.
                var cut = current.Length - 1;
                // Searches downward for the longest prefix that fits. It stops at one character,
                // so each pass removes at least one character and the loop always ends.
                while (cut > 1 && Standard14Fonts.Measure(StandardFont.Helvetica, current[..cut], fontSize) > maxWidth)
                {
                    cut--;
                }

                lines.Add(current[..cut]);
                // The rest stays as the current line, so following words can still join it.
                current = current[cut..];
            }
        }

        // Flushes the last partial line; text of spaces only yields no lines.
        if (current.Length > 0)
        {
            lines.Add(current);
        }

        return lines;
    }

    /// <summary>
    /// Kuerzt eine Angabe, die in keine Zeile passt — etwa ein langes alternatives
    /// Verfahren.
    /// </summary>
    private static string Fit(string text, double widthMillimetres, double fontSize, bool bold, out bool truncated)
    {
        // The flag only picks the font; the one caller passes false.
        var font = bold ? StandardFont.HelveticaBold : StandardFont.Helvetica;
        var maxWidth = SwissQrBillMetrics.ToPoints(widthMillimetres);

        if (Standard14Fonts.Measure(font, text, fontSize) <= maxWidth)
        {
            truncated = false;
            return text;
        }

        truncated = true;

        // Tries prefixes from longest to shortest, one measurement each, and returns the first
        // that fits with the ellipsis; "ABCDEF" tries "ABCDE…", then "ABCD…", and so on.
        for (var cut = text.Length - 1; cut > 0; cut--)
        {
            var candidate = text[..cut] + Ellipsis;
            if (Standard14Fonts.Measure(font, candidate, fontSize) <= maxWidth)
            {
                return candidate;
            }
        }

        // Reached only when even a one-character prefix plus the ellipsis is too wide.
        return Ellipsis;
    }

    /// <summary>Oberkante des Textkastens → Grundlinie, gemessen an der fetten Helvetica.</summary>
    private static double BaselineOf(double top, double fontSize)
        => top + Standard14Fonts.Ascent(StandardFont.HelveticaBold) * fontSize * MillimetresPerPoint;

    /// <summary>Abstand von der oberen Kante → Hoehe ueber der unteren Kante.</summary>
    private static double FromTop(double top) => SwissQrBillMetrics.TotalHeight - top;

    /// <summary>
    /// The language comes from the options; SwissQrBillLabels.Get throws
    /// ArgumentOutOfRangeException for an undefined value, which would end Compose with an
    /// exception.
    /// </summary>
    private string Label(SwissQrBillLabel label) => SwissQrBillLabels.Get(label, _options.Language);
}
