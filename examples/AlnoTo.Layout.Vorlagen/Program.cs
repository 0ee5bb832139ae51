using System.Globalization;
using AlnoTo.Layout;
using AlnoTo.Layout.Vorlagen;

// Runs the jobs of AlnoTo.Layout.Vorlagen on files and texts named on the command line.
// DATA is a .json, .xml or .csv file (a CSV gives its first record).
//   json FILE | xml FILE | csv FILE          read data, print the node tree (csv: the records)
//   pfad DATA PATH                           the nodes and the value a data path reaches
//   bindung DATA BINDING [CULTURE]           a path binding "pfad|format|vorgabe" as text
//   ausdruck DATA EXPRESSION [CULTURE]       a formula expression as text
//   platzhalter DATA TEXT [CULTURE]          replace the {{...}} placeholders of TEXT
//   pruefe TEXT [DATA]                       check the placeholders of TEXT
//   ablauf FLOW.json                         read a placement flow, list its steps
//   erzeuge FLOW.json DATA [NAME=TEXT]...    generate the document; each NAME=TEXT is a template of one text frame
//   instanziere TEXT [KEY=VALUE]...          instantiate a template of one text frame from name/value data
if (args.Length < 2)
{
    Console.Error.WriteLine("usage: json|xml|csv FILE | pfad DATA PATH | bindung DATA BINDING [CULTURE] | ausdruck DATA EXPR [CULTURE] | platzhalter DATA TEXT [CULTURE] | pruefe TEXT [DATA] | ablauf FLOW.json | erzeuge FLOW.json DATA [NAME=TEXT]... | instanziere TEXT [KEY=VALUE]...");
    return 2;
}

try
{
    switch (args[0])
    {
        case "json":
            Drucke(JsonDatenKnoten.Lies(File.ReadAllText(args[1])), 0);
            break;
        case "xml":
            Drucke(XmlDatenKnoten.Lies(File.ReadAllText(args[1])), 0);
            break;
        case "csv":
        {
            var quelle = DataMergeSource.FromCsv(File.ReadAllText(args[1]));
            Console.WriteLine("fields: " + string.Join(", ", quelle.FieldNames));
            foreach (var satz in quelle.Records)
            {
                Drucke(satz.AlsDatenKnoten(), 0);
            }
            break;
        }
        case "pfad":
        {
            var pfad = DatenPfad.Lies(args[2]);
            var daten = Lade(args[1]);
            Console.WriteLine($"nodes: {string.Join(", ", pfad.Knoten(daten).Select(k => k.Name))}");
            Console.WriteLine($"exists: {pfad.GibtEs(daten)}, value: {Zeige(pfad.Wert(daten))}");
            break;
        }
        case "bindung":
            Console.WriteLine(Bindung.Lies(args[2]).Text(Lade(args[1]), Kultur(args, 3)));
            break;
        case "ausdruck":
        {
            if (!Ausdrucksbindung.TryLies(args[2], out var ausdruck, out var fehler))
            {
                Console.Error.WriteLine(fehler);
                return 1;
            }
            Console.WriteLine(ausdruck.Text(Lade(args[1]), Kultur(args, 3)));
            break;
        }
        case "platzhalter":
            Console.WriteLine("keys: " + string.Join(", ", Platzhalter.Finde(args[2])));
            Console.WriteLine(Platzhalter.Ersetze(args[2], Lade(args[1]), Kultur(args, 3)));
            break;
        case "pruefe":
        {
            var funde = VorlagenPruefung.PruefeText(args[1], args.Length > 2 ? Lade(args[2]) : null);
            Console.WriteLine(funde.Count == 0 ? "no findings" : string.Join(Environment.NewLine, funde));
            break;
        }
        case "ablauf":
        {
            var ablauf = PlatzierablaufJson.Lies(File.ReadAllText(args[1]));
            Console.WriteLine($"page {ablauf.Seitengroesse.WidthPoints:0.##} x {ablauf.Seitengroesse.HeightPoints:0.##} pt, master page {ablauf.Musterseite ?? "-"}, culture {ablauf.Kultur?.ToString() ?? "-"}");
            foreach (var schritt in ablauf.Schritte)
            {
                Console.WriteLine(schritt);
            }
            break;
        }
        case "erzeuge":
        {
            var katalog = new TemplateCatalog();
            foreach (var angabe in args.Skip(3))
            {
                var teile = angabe.Split('=', 2);
                katalog.Define(new Template(teile[0], [new TextFrame(teile[1]) { FrameSize = new Size(200, 14), Sizing = SizingMode.Fixed }]));
            }
            var ergebnis = VorlagenGenerator.Erzeuge(new Vorlage(PlatzierablaufJson.Lies(File.ReadAllText(args[1])), katalog), Lade(args[2]));
            for (int i = 0; i < ergebnis.Dokument.Pages.Count; i++)
            {
                var seite = ergebnis.Dokument.Pages[i];
                Console.WriteLine($"page {i + 1}: {seite.Objects.Count} objects");
                foreach (var objekt in seite.Objects)
                {
                    Console.WriteLine(string.Create(CultureInfo.InvariantCulture,
                        $"  {objekt.GetType().Name} at ({objekt.X:0.##}|{objekt.Y:0.##}) size {objekt.FrameSize.Width:0.##} x {objekt.FrameSize.Height:0.##}{(objekt is TextFrame t ? ": " + t.Text : "")}"));
                }
            }
            foreach (var fund in ergebnis.Funde)
            {
                Console.WriteLine(fund);
            }
            Console.WriteLine($"overflows: {ergebnis.Bericht.Overflows.Count}");
            break;
        }
        case "instanziere":
        {
            var daten = new DataContext();
            foreach (var angabe in args.Skip(2))
            {
                var teile = angabe.Split('=', 2);
                daten.Set(teile[0], teile[1]);
            }
            var katalog = new TemplateCatalog().Define(new Template("vorlage", [new TextFrame(args[1])]));
            foreach (var objekt in TemplateInstantiator.Instantiate(new PartialInstance("vorlage"), katalog, daten))
            {
                Console.WriteLine(objekt is TextFrame t ? t.Text : objekt.GetType().Name);
            }
            break;
        }
        default:
            Console.Error.WriteLine($"unknown job '{args[0]}'");
            return 2;
    }
    return 0;
}
catch (Exception ex)
{
    Console.Error.WriteLine($"{ex.GetType().Name}: {ex.Message}");
    return 1;
}

static IDatenKnoten Lade(string datei) => Path.GetExtension(datei).ToLowerInvariant() switch
{
    ".xml" => XmlDatenKnoten.Lies(File.ReadAllText(datei)),
    ".csv" => DataMergeSource.FromCsv(File.ReadAllText(datei)).Records[0].AlsDatenKnoten(),
    _ => JsonDatenKnoten.Lies(File.ReadAllText(datei)),
};

static Formatangaben? Kultur(string[] args, int stelle)
    => args.Length > stelle ? Formatangaben.Zu(args[stelle]) ?? throw new ArgumentException($"unknown culture '{args[stelle]}'") : null;

static string Zeige(DatenWert wert) => wert.IstLeer ? "(empty)" : $"{wert.Art} {wert.AlsText()}";

static void Drucke(IDatenKnoten knoten, int tiefe)
{
    var einzug = new string(' ', tiefe * 2);
    var attribute = string.Join(", ", knoten.Attribute.Select(a => $"{a.Key}={Zeige(a.Value)}"));
    Console.WriteLine($"{einzug}{knoten.Name}{(knoten.Inhalt.IstLeer ? "" : " = " + Zeige(knoten.Inhalt))}{(attribute.Length > 0 ? " [" + attribute + "]" : "")}");
    foreach (var kind in knoten.Kinder)
    {
        Drucke(kind, tiefe + 1);
    }
}
