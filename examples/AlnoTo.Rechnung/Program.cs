/*
 * Reads an invoice from a key-value text file through Read and runs one job on it: the totals, the
 * regulatory check, the Swico billing line, a laid-out flow document, or the QR-bill data and
 * payment part. The format and labels jobs work on a single value or language and need no invoice.
 * All jobs sit inside one try block, so any exception, such as a FormatException from an unknown
 * key, is printed by type and message with exit code 1, while usage errors give 2. Recording hands
 * out pages to the layout engine for the compose job and keeps them so their texts can be printed
 * afterwards.
 */
using System.Globalization;
using AlnoTo.Barcode;
using AlnoTo.Layout;
using AlnoTo.Rechnung;
using AlnoTo.Rechnung.QrBill;

// Runs the jobs of AlnoTo.Rechnung on an invoice file (see invoice.txt beside this program) or a value:
//   totals INVOICE            net, VAT per rate, rounding and the amount payable
//   check INVOICE             the regulatory pre-check
//   swico INVOICE             the Swico billing information (//S1/10/...)
//   compose INVOICE [LANG]    lay the invoice out as a flow document (de, fr, it, en) and print each page's texts
//   qrbill INVOICE IBAN       the QR-bill data and the payment part as a layout frame, drawn on a recording canvas
//   format iban|qrr|scor|amount VALUE   QR-bill formatting
//   labels LANG               the payment part's fixed labels in de, fr, it or en
if (args.Length < 2)
{
    // Every job takes at least one argument after its name, so fewer than two arguments means no
    // job can run.
    Console.Error.WriteLine("usage: totals|check|swico INVOICE | compose INVOICE [LANG] | qrbill INVOICE IBAN | format KIND VALUE | labels LANG");
    return 2;
}

try
{
    switch (args[0])
    {
        case "totals":
        {
            var invoice = Read(args[1]);
            // Compute runs once, and every figure printed below comes from this single result.
            var totals = invoice.Compute();
            Console.WriteLine($"lines {totals.LinesTotal}, discount {totals.DiscountAmount}, net {totals.NetTotal}");
            foreach (var vat in totals.Vat)
            {
                // One line is printed for each VAT rate in the totals, with that rate's net, tax
                // and gross amounts.
                Console.WriteLine($"  VAT {InvoiceFormatting.Percent(vat.RatePercent)}: net {vat.NetAmount}, VAT {vat.VatAmount}, gross {vat.GrossAmount}");
            }
            // Only the payable total goes through InvoiceFormatting.Amount together with the
            // currency; the other figures use decimal's default formatting.
            Console.WriteLine($"VAT {totals.VatTotal}, gross {totals.GrossTotal}, rounding {totals.RoundingDifference}, payable {invoice.Currency} {InvoiceFormatting.Amount(totals.Total)}");
            break;
        }
        case "check":
        {
            // Issues are listed whether or not the report says usable, and a location is shown in
            // brackets only when the issue has one.
            var report = Read(args[1]).Check();
            Console.WriteLine(report.IsUsable ? "usable" : "not usable");
            foreach (var issue in report.Issues)
            {
                Console.WriteLine($"  {issue.Severity} {issue.Code}{(issue.Location is null ? "" : $" ({issue.Location})")}: {issue.Message}");
            }
            break;
        }
        case "swico":
        {
            var invoice = Read(args[1]);
            // Build returns null when no line can be made, which the fallback text below puts down
            // to a missing invoice number or too long a line, and reports through omitted the tags
            // it left out.
            var line = SwicoBillingInformation.Build(invoice, invoice.Compute(), out var omitted);
            Console.WriteLine(line ?? "(none: no invoice number or too long)");
            if (omitted.Count > 0) { Console.WriteLine($"omitted tags: {string.Join(", ", omitted)}"); }
            break;
        }
        case "compose":
        {
            // German is used both when no third argument is given and for any code other than fr,
            // it or en.
            var labels = (args.Length > 2 ? args[2] : "de") switch
            {
                "fr" => InvoiceLabels.French(),
                "it" => InvoiceLabels.Italian(),
                "en" => InvoiceLabels.English(),
                _ => InvoiceLabels.German(),
            };
            var flow = InvoiceComposer.Compose(Read(args[1]), new InvoiceLayoutOptions { Labels = labels });
            // The per-page pass from BuildDocument goes to Durchlaufe together with the recording
            // output; the second out value is not needed here.
            var document = flow.BuildDocument(out var postPass, out _);
            // Recording receives the document so each new page can be created with the document's
            // fonts.
            var output = new Recording(document);
            document.Durchlaufe(output, out var report, postPass, null);
            for (int i = 0; i < output.Pages.Count; i++)
            {
                // Each recorded page's Szene is played back through SzenenAbspieler, and only the
                // AnzeigeText elements are kept for the printed line.
                var texts = SzenenAbspieler.Spiele(output.Pages[i].Szene).Elemente.OfType<AnzeigeText>().Select(t => t.Text);
                Console.WriteLine($"page {i + 1}: {string.Join(" | ", texts)}");
            }
            // The overflow count is taken from the report that Durchlaufe wrote.
            Console.WriteLine($"{output.Pages.Count} page(s), {report.Overflows.Count} overflow(s)");
            break;
        }
        case "qrbill":
        {
            // The IBAN comes from the command line, not from the invoice file.
            var bill = Read(args[1]).ToQrBill(args[2]);
            Console.WriteLine($"creditor {bill.Creditor.Name}, amount {bill.Currency} {bill.Amount}, billing information {bill.BillingInformation}");
            // Drawing at origin 0, 0 onto a separate recording canvas lets the command count below
            // cover exactly the payment part's drawing.
            var frame = new SwissQrBillFrame(bill).PlaceAtPageBottom();
            var canvas = new AufzeichnendeZeichenflaeche();
            frame.Draw(canvas, 0, 0);
            Console.WriteLine($"payment part {frame.NaturalSize.Width:0.##} x {frame.NaturalSize.Height:0.##} pt, {frame.PaymentPart.TextLines.Count} text lines, {canvas.Szene.Befehle.Count} drawing commands");
            // Newlines in the payload are shown as the two characters backslash and n, so the
            // whole payload prints on one line.
            Console.WriteLine($"payload: {frame.PaymentPart.Payload.Replace("\n", "\\n")}");
            break;
        }
        case "format":
        {
            // Only the amount is parsed, with the invariant culture so 1234.50 reads the same on
            // every machine; an unknown kind throws an ArgumentException that the catch below
            // prints.
            Console.WriteLine(args[1] switch
            {
                "iban" => SwissQrBillFormatting.FormatIban(args[2]),
                "qrr" => SwissQrBillFormatting.FormatQrReference(args[2]),
                "scor" => SwissQrBillFormatting.FormatCreditorReference(args[2]),
                "amount" => SwissQrBillFormatting.FormatAmount(decimal.Parse(args[2], CultureInfo.InvariantCulture)),
                _ => throw new ArgumentException($"unknown format '{args[1]}'"),
            });
            break;
        }
        case "labels":
        {
            // Codes map as in compose, with German for anything unrecognised.
            var language = args[1] switch
            {
                "fr" => SwissQrBillLanguage.French,
                "it" => SwissQrBillLanguage.Italian,
                "en" => SwissQrBillLanguage.English,
                _ => SwissQrBillLanguage.German,
            };
            // Every label the enum defines is printed, in the order GetValues returns them.
            foreach (var label in Enum.GetValues<SwissQrBillLabel>())
            {
                Console.WriteLine($"{label}: {SwissQrBillLabels.Get(label, language)}");
            }
            break;
        }
        default:
            Console.Error.WriteLine($"unknown job '{args[0]}'");
            return 2;
    }
    return 0;
}
catch (Exception e)
{
    // Only the exception's type name and message are shown, without a stack trace.
    Console.Error.WriteLine($"{e.GetType().Name}: {e.Message}");
    return 1;
}

// An invoice file: one "key: value" a line; parts of a value are separated by ';'.
//   number, date (yyyy-mm-dd), reference, currency, intro, closing
//   seller / buyer: name; street; house number; postal code; town; country[; VAT number]
//   line: description; quantity; unit price; VAT %[; discount %]
//   discount: 5%  or  discount: 20.00
//   rounding: 5   (to 0.05)      inclusive: yes   (line prices include VAT)
//   term: discount %; days
static Invoice Read(string path)
{
    // A fresh Invoice keeps its own defaults for keys the file omits; a repeated single-value key
    // overwrites the earlier one, while each line and term key adds an entry.
    var invoice = new Invoice();
    foreach (var raw in File.ReadAllLines(path))
    {
        var colon = raw.IndexOf(':');
        // Lines starting with # after leading blanks, and lines without any colon, are skipped;
        // only the first colon splits key from value, so a value may itself contain colons.
        if (raw.TrimStart().StartsWith('#') || colon < 0) { continue; }
        // Keys are trimmed and lowered, so Number and NUMBER match the same case.
        var key = raw[..colon].Trim().ToLowerInvariant();
        // Every part is trimmed: "line: Widget; 2; 12.50; 8.1" gives the parts Widget, 2, 12.50
        // and 8.1.
        var parts = raw[(colon + 1)..].Split(';').Select(p => p.Trim()).ToArray();
        // Trailing percent signs are stripped and the invariant culture is used, so 5% and 5 both
        // read as 5 and the decimal separator must be a dot.
        decimal Num(int i) => decimal.Parse(parts[i].TrimEnd('%'), CultureInfo.InvariantCulture);
        // Only the name is required; ElementAtOrDefault leaves any missing later part null.
        InvoiceParty Party() => new()
        {
            Name = parts[0], Street = parts.ElementAtOrDefault(1), HouseNumber = parts.ElementAtOrDefault(2),
            PostalCode = parts.ElementAtOrDefault(3), Town = parts.ElementAtOrDefault(4),
            Country = parts.ElementAtOrDefault(5), VatNumber = parts.ElementAtOrDefault(6),
        };
        switch (key)
        {
            case "number": invoice.Number = parts[0]; break;
            case "date": invoice.Date = DateOnly.Parse(parts[0], CultureInfo.InvariantCulture); break;
            case "reference": invoice.CustomerReference = parts[0]; break;
            case "currency": invoice.Currency = parts[0]; break;
            case "intro": invoice.IntroText = parts[0]; break;
            case "closing": invoice.ClosingText = parts[0]; break;
            case "seller": invoice.Seller = Party(); break;
            case "buyer": invoice.Buyer = Party(); break;
            case "line":
                // The discount percent is optional and is zero when the line has only four parts.
                invoice.Lines.Add(new InvoiceLine(parts[0], Num(1), Num(2), Num(3), DiscountPercent: parts.Length > 4 ? Num(4) : 0m));
                break;
            case "discount":
                // A trailing % selects a percentage discount, otherwise the number is a fixed
                // amount: "discount: 20.00" gives an amount of 20.00.
                invoice.Discount = parts[0].EndsWith('%') ? InvoiceDiscount.OfPercent(Num(0)) : InvoiceDiscount.OfAmount(Num(0));
                break;
            // Only the exact value 5 turns on five-centime rounding; any other value means none,
            // just as only "yes" selects inclusive prices below.
            case "rounding": invoice.Rounding = parts[0] == "5" ? InvoiceRounding.FiveCentimes : InvoiceRounding.None; break;
            case "inclusive": invoice.VatMode = parts[0] == "yes" ? VatMode.Inclusive : VatMode.Exclusive; break;
            // Days are parsed as decimal and cast to int, which drops the fraction: 30.9 becomes
            // 30.
            case "term": invoice.PaymentTerms.Add(new InvoicePaymentTerm(Num(0), (int)Num(1))); break;
            // An unknown key stops the read with a FormatException that names the key and the
            // file.
            default: throw new FormatException($"unknown key '{key}' in {path}");
        }
    }
    return invoice;
}

/// <summary>Records each laid-out page on the layout engine's recording canvas and runs the per-page pass on it.</summary>
sealed class Recording(LayoutDocument document) : IDokumentAusgabe
{
    /// <summary>
    /// Canvases are kept in creation order, so output page i is Pages[i].
    /// </summary>
    public List<AufzeichnendeZeichenflaeche> Pages { get; } = [];
    public PageBleed StandardAnschnitt => PageBleed.None;
    public PageBleed StandardMontage => PageBleed.None;
    /// <summary>
    /// null! only silences the nullable warning; no structure root is supplied.
    /// </summary>
    public StructureElement Strukturwurzel => null!;

    public IZeichenflaeche NeueSeite(PageSize groesse, PageBleed anschnitt, PageBleed montage, int drehung, bool druckbogen)
    {
        // Each page is a recording canvas of the requested size using the document's fonts; bleed,
        // rotation and the sheet flag are not used.
        var page = new AufzeichnendeZeichenflaeche(groesse, document.Fonts);
        Pages.Add(page);
        return page;
    }

    /// <summary>
    /// Page order, bookmarks, completion and named destinations have no effect on this recording.
    /// </summary>
    public void Seitenfolge(int[] folge) { }
    public void NachJederSeite(Action<IZeichenflaeche, int, int> rueckruf, int[]? folge, bool getaggt)
    {
        // The callback runs once per recorded page with its index and the page count, in recording
        // order; the given order and the tagging flag are not used.
        for (int i = 0; i < Pages.Count; i++) { rueckruf(Pages[i], i, Pages.Count); }
    }
    public void Lesezeichen(OutlineItem wurzel) { }
    public void Abschliessen() { }
    public void BenanntesZiel(string name, int seite, double x, double oben) { }
}
