using System.IO.Compression;
using AlnoTo.Layout;
using AlnoTo.Layout.Web;

// Runs the jobs of AlnoTo.Layout.Web on files named on the command line:
//   epub TEXT OUT.epub [doppelseiten]   lay out a text file on A4 pages, write a fixed-layout EPUB
//   packe OUT.epub FILE...              pack the named files into an EPUB (nav.xhtml is the nav
//                                       document, the other .xhtml files are the reading order)
//   blaettern TEXT OUTDIR               lay out a text file, write the flip-book web viewer
// In TEXT a line starting with "# " is a heading, every other non-empty line a paragraph.
if (args.Length < 3)
{
    Console.Error.WriteLine("usage: epub TEXT OUT.epub [doppelseiten] | packe OUT.epub FILE... | blaettern TEXT OUTDIR");
    return 2;
}

switch (args[0])
{
    case "epub":
    {
        EpubOptionen optionen = new()
        {
            Titel = Path.GetFileNameWithoutExtension(args[1]),
            Doppelseiten = args.Length > 3 && args[3] == "doppelseiten",
        };
        EpubAusgabe epub = EpubSeiten.Erzeuge(Dokument(args[1]), optionen);
        File.WriteAllBytes(args[2], epub.Datei);
        Console.WriteLine($"{args[2]}: {epub.Datei.Length} bytes");
        Inhalt(epub.Datei);
        foreach (string fund in epub.Funde) Console.WriteLine("Fund: " + fund);
        break;
    }
    case "packe":
    {
        List<EpubDatei> dateien = [];
        List<EpubLeseschritt> lesefolge = [];
        foreach (string pfad in args[2..])
        {
            string name = Path.GetFileName(pfad);
            bool nav = name == "nav.xhtml";
            dateien.Add(new EpubDatei(name, File.ReadAllBytes(pfad), Medientyp(name), nav ? "nav" : null));
            if (!nav && name.EndsWith(".xhtml", StringComparison.Ordinal)) lesefolge.Add(new EpubLeseschritt(name));
        }
        byte[] bytes = EpubBehaelter.Packe(
            new EpubMetadaten(Path.GetFileNameWithoutExtension(args[1]), "de", "urn:beispiel:" + Path.GetFileName(args[1]),
                new DateTimeOffset(2026, 1, 1, 0, 0, 0, TimeSpan.Zero)),
            dateien, lesefolge);
        File.WriteAllBytes(args[1], bytes);
        Console.WriteLine($"{args[1]}: {bytes.Length} bytes");
        Inhalt(bytes);
        break;
    }
    case "blaettern":
    {
        WebAusgabe web = BlaetterSeiten.Erzeuge(Dokument(args[1]), new BlaetterOptionen { Titel = Path.GetFileNameWithoutExtension(args[1]) });
        foreach ((string pfad, byte[] inhalt) in web.Dateien)
        {
            string ziel = Path.Combine(args[2], pfad);
            Directory.CreateDirectory(Path.GetDirectoryName(ziel)!);
            File.WriteAllBytes(ziel, inhalt);
            Console.WriteLine($"{ziel}: {inhalt.Length} bytes");
        }
        foreach (string fund in web.Funde) Console.WriteLine("Fund: " + fund);
        break;
    }
    default:
        Console.Error.WriteLine("unknown job: " + args[0]);
        return 2;
}
return 0;

static LayoutDocument Dokument(string pfad)
{
    FlowDocument fluss = new(PageSize.A4);
    foreach (string zeile in File.ReadAllLines(pfad))
    {
        if (zeile.StartsWith("# ", StringComparison.Ordinal)) fluss.Heading(zeile[2..]);
        else if (zeile.Trim().Length > 0) fluss.Paragraph(zeile);
    }
    return fluss.ToLayoutDocument(out _);
}

static void Inhalt(byte[] epub)
{
    using ZipArchive zip = new(new MemoryStream(epub), ZipArchiveMode.Read);
    foreach (ZipArchiveEntry eintrag in zip.Entries)
        Console.WriteLine($"  {eintrag.FullName} ({eintrag.Length} bytes{(eintrag.CompressedLength == eintrag.Length && eintrag.FullName == "mimetype" ? ", stored" : "")})");
}

static string Medientyp(string name) => Path.GetExtension(name).ToLowerInvariant() switch
{
    ".xhtml" => "application/xhtml+xml",
    ".css" => "text/css",
    ".png" => "image/png",
    ".jpg" or ".jpeg" => "image/jpeg",
    ".svg" => "image/svg+xml",
    _ => "application/octet-stream",
};
