// Runs the jobs of AlnoTo.Formeln on formula text, JSON or a date named on the command line.
// A formula argument may also name a file that holds the text. Context entries after the formula:
// [Feld]=Wert sets a field, A1=Wert a cell, NAME=A1:B2 a named reference; a value is a number,
// TRUE/FALSE, a date yyyy-MM-dd, #N/A-style error code or else text.
using System.Globalization;
using AlnoTo.Formeln;

if (args.Length == 0)
{
    Console.WriteLine("jobs: parse FORMEL | eval FORMEL [ZUWEISUNG...] | refs FORMEL [ZUWEISUNG...] | serial DATUM | date SERIENNUMMER"
        + " | functions [NAME] | filter FORMEL [ZUWEISUNG...] | condition FELD ART WERT [ZUWEISUNG...] | filter-json FORMEL | from-json JSON");
    return 1;
}

string Text(string arg) => File.Exists(arg) ? File.ReadAllText(arg).Trim() : arg;

// Builds the evaluation context from the assignment arguments that follow the formula.
FormelKontext Kontext(IEnumerable<string> zuweisungen)
{
    // The clock returns one constant instant, so anything that reads Uhr gets the same time on
    // every run.
    var kontext = new FormelKontext { Uhr = () => new DateTime(2025, 1, 15, 12, 0, 0) };
    foreach (var z in zuweisungen)
    {
        // An entry without '=' gives IndexOf -1 and the slice then throws. The catch below turns
        // this into a failure line and exit code 2.
        var gleich = z.IndexOf('=');
        // Only the first '=' splits, so in "[Note]=a=b" the key is "[Note]" and the value is
        // "a=b".
        var (schluessel, wert) = (z[..gleich], z[(gleich + 1)..]);
        // Keys are tested in order. A leading '[' means a field, with the brackets trimmed. A key
        // that FormelBezug.Lies reads as a single cell is stored under its row and column.
        // Anything else becomes a name, whose value must itself read as a reference.
        if (schluessel.StartsWith('[')) kontext.Felder[schluessel.Trim('[', ']')] = Wert(wert);
        else if (FormelBezug.Lies(schluessel) is { IstZelle: true } zelle) kontext.Zellen[(zelle.Zeile1, zelle.Spalte1)] = Wert(wert);
        else kontext.Namen[schluessel] = FormelBezug.Lies(wert) ?? throw new ArgumentException("no reference: " + wert);
    }
    return kontext;
}

FormelWert Wert(string s)
{
    // Order matters. Numbers are tried first with the invariant culture, so "1.5" is a number and
    // not text. "TRUE" and "FALSE" match only in upper case, so "true" stays text, and a date must
    // be exactly yyyy-MM-dd.
    if (double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out var zahl)) return zahl;
    if (s is "TRUE" or "FALSE") return s == "TRUE";
    if (DateTime.TryParseExact(s, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var datum)) return datum;
    // Each error kind except Keiner is compared by its code text. An exact match becomes an error
    // value; anything that matches nothing falls through as plain text.
    foreach (var fehler in Enum.GetValues<FormelFehler>())
        if (fehler != FormelFehler.Keiner && FormelWert.Code(fehler) == s) return FormelWert.Fehlerwert(fehler);
    return s;
}

// Shows the value's kind and text, and adds the message in parentheses only when one is set.
string Zeige(FormelWert w) => $"{w.Art}: {w.Text}" + (w.Meldung is { } m ? $" ({m})" : "");
// A single cell prints as one corner. A range prints both corners: row 2, column 1 to row 4,
// column 3 gives R2C1:R4C3.
string Bezug(FormelBezug b) => b.IstZelle ? $"R{b.Zeile1}C{b.Spalte1}" : $"R{b.Zeile1}C{b.Spalte1}:R{b.Zeile2}C{b.Spalte2}";

void Filter(FilterAusdruck filter, FormelKontext kontext)
{
    // Shared by the filter and condition jobs. It prints the concrete filter type, the fields the
    // filter reads, whether the context satisfies it, and its formula form.
    Console.WriteLine($"filter: {filter.GetType().Name}, fields: {string.Join(", ", filter.Felder)}");
    Console.WriteLine($"fulfilled: {filter.Erfuellt(kontext)}");
    Console.WriteLine($"formula: {filter.AlsFormel()}");
}

// Every job runs inside this try, so parse errors, bad arguments or unreadable files give a
// one-line failure and exit code 2. An empty argument list or an unknown job gives 1.
try
{
    switch (args[0])
    {
        case "parse":
        {
            var formel = Formel.Parse(Text(args[1]));
            Console.WriteLine($"valid: {formel.IstGueltig}");
            if (!formel.IstGueltig) Console.WriteLine($"error: {formel.Fehlermeldung} at {formel.FehlerStelle}");
            Console.WriteLine($"fields: {string.Join(", ", formel.Felder)}");
            Console.WriteLine($"references: {string.Join(", ", formel.Bezuege.Select(Bezug))}");
            Console.WriteLine($"names: {string.Join(", ", formel.Namen)}");
            Console.WriteLine($"functions: {string.Join(", ", formel.Funktionen)}");
            break;
        }
        case "eval":
            Console.WriteLine(Zeige(Formel.Auswerten(Text(args[1]), Kontext(args.Skip(2)))));
            break;
        case "refs":
            // Unlike parse, refs hands the context built from the assignments to AlleBezuege
            // before each reference is printed.
            Console.WriteLine(string.Join(", ", Formel.Parse(Text(args[1])).AlleBezuege(Kontext(args.Skip(2))).Select(Bezug)));
            break;
        case "serial":
            // DATUM is parsed with the invariant culture and its serial number is printed
            // invariantly. The date job reverses this and prints to the second.
            Console.WriteLine(Formel.ExcelSeriennummer(DateTime.Parse(args[1], CultureInfo.InvariantCulture)).ToString(CultureInfo.InvariantCulture));
            break;
        case "date":
            Console.WriteLine(Formel.ExcelDatum(double.Parse(args[1], CultureInfo.InvariantCulture)).ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture));
            break;
        case "functions":
            // With a NAME, the loop runs over a one-element collection holding that function, or
            // throws for an unknown name. Without one, every entry of FormelFunktionen.Alle is
            // printed, tab-separated.
            foreach (var f in args.Length > 1 ? [FormelFunktionen.Finde(args[1]) ?? throw new ArgumentException("unknown: " + args[1])] : FormelFunktionen.Alle)
                Console.WriteLine($"{f.Kategorie}\t{f.Signatur}\t{f.Beschreibung}");
            break;
        case "filter":
            Filter(FilterAusdruck.AusFormel(Text(args[1])), Kontext(args.Skip(2)));
            break;
        case "condition":
        {
            // ART must match a FilterArt member name exactly, because Enum.Parse is called without
            // ignoring case.
            var art = Enum.Parse<FilterArt>(args[2]);
            // Values are split on '|' and converted like context values, so "1|10" gives two
            // numbers.
            var werte = args[3].Split('|').Select(Wert).ToArray();
            // Zwischen takes the first two values and InListe takes all of them. Every other kind
            // uses only the first value, so extra values are ignored, and a missing second value
            // for Zwischen throws into the catch.
            FilterAusdruck filter = art switch
            {
                FilterArt.Zwischen => FilterBedingung.Zwischen(args[1], werte[0], werte[1]),
                FilterArt.InListe => FilterBedingung.InListe(args[1], werte),
                _ => new FilterBedingung(args[1], art, werte[0]),
            };
            // Context assignments start after the value list, at the fifth argument.
            Filter(filter, Kontext(args.Skip(4)));
            break;
        }
        case "filter-json":
            Console.WriteLine(FilterAusdruck.AusFormel(Text(args[1])).AlsJson());
            break;
        case "from-json":
            // AusJson can return null, and that case is printed as a no-filter message.
            var gelesen = FilterAusdruck.AusJson(Text(args[1]));
            Console.WriteLine(gelesen is null ? "(no filter)" : $"{gelesen.GetType().Name}: {gelesen.AlsFormel()}");
            break;
        default:
            Console.WriteLine("unknown job: " + args[0]);
            return 1;
    }
    return 0;
}
catch (Exception ausnahme)
{
    // Only the exception type name and its message are shown.
    Console.WriteLine($"failed: {ausnahme.GetType().Name}: {ausnahme.Message}");
    return 2;
}
