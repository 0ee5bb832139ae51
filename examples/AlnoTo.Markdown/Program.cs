/*
 * Reads one Markdown or artefact input and prints what AlnoTo.Markdown produces from it. The
 * outputs are plain HTML, a page split into title, section anchors and body, highlighted code, a
 * page framed in site navigation, prebuilt page blocks, generated CSS and script, and download
 * listings. The page-based jobs all start from MarkdownWebseite.Umsetze and use its Titel,
 * Abschnitte and Html.
 */
using System.Text;
using AlnoTo.Markdown;

// Runs one job of AlnoTo.Markdown on the files named on the command line.
// dotnet run --project examples/AlnoTo.Markdown -- JOB INPUT...
if (args.Length < 1)
{
    // The usage text goes to standard error, and the process exits with 2.
    Console.Error.WriteLine("jobs: html FILE.md | webseite FILE.md | faerbung SPRACHE FILE | rahmen FILE.md | bausteine FILE.md |");
    Console.Error.WriteLine("      stil AKZENT AKZENT2 AKZENTDUNKEL AKZENT2DUNKEL | skript | downloads ARTEFAKTE ZIEL");
    return 2;
}

switch (args[0])
{
    case "html":
        Console.WriteLine(MarkdownToHtml.Convert(File.ReadAllText(args[1])));
        break;
    case "webseite":
    {
        Markdownseite seite = new MarkdownWebseite().Umsetze(File.ReadAllText(args[1]));
        Console.WriteLine("Titel: " + seite.Titel);
        // Abschnitte yields pairs of anchor and title, printed as "#anchor: title" lines before
        // the HTML.
        foreach (var (anker, titel) in seite.Abschnitte) Console.WriteLine($"Abschnitt #{anker}: {titel}");
        Console.WriteLine(seite.Html);
        break;
    }
    case "faerbung":
    {
        var html = new StringBuilder();
        // The first argument names the language, and the highlighted HTML is appended to the
        // builder rather than returned.
        Faerbung.Schreibe(args[1], File.ReadAllText(args[2]), html);
        Console.WriteLine(html);
        break;
    }
    case "rahmen":
    {
        Markdownseite seite = new MarkdownWebseite().Umsetze(File.ReadAllText(args[1]));
        // Each navigation entry is a triple of id, target path and label. Fassung is set through
        // the object initializer after construction.
        var rahmen = new WebseitenRahmen("Beispiel", "Beispiel – Start", "#7f5535",
            [("start", "index.html", "Start"), ("handbuch", "handbuch/index.html", "Handbuch"), ("downloads", "downloads.html", "Downloads")])
        {
            Fassung = "1.0",
        };
        // "handbuch" names one of the navigation ids above. Titel may be null, so the body block
        // falls back to an empty title.
        Console.WriteLine(rahmen.Seite(seite.Titel, "Eine Beispielseite", "../", "handbuch", false,
            WebseitenBausteine.Textseite(seite.Titel ?? "", "Beispiel", seite.Html)));
        break;
    }
    case "bausteine":
    {
        Markdownseite seite = new MarkdownWebseite().Umsetze(File.ReadAllText(args[1]));
        // The page is rendered as the "einstieg" entry of a two-entry handbook list.
        Console.WriteLine(WebseitenBausteine.Handbuchseite("einstieg", seite.Titel ?? "", "Handbuch", seite,
            [("einstieg", "Einstieg"), ("weiter", "Weiter")]));
        Console.WriteLine(WebseitenBausteine.Code("xml", "beispiel.xml", "<a href=\"x\">text</a>"));
        Console.WriteLine(WebseitenBausteine.Karte(WebseitenBausteine.Svg("<circle cx=\"12\" cy=\"12\" r=\"9\"/>"), "Karte", "Ein Satz."));
        break;
    }
    case "stil":
        // The four colour arguments are passed in the order accent, second accent, dark accent,
        // dark second accent.
        Console.WriteLine(WebseitenBausteine.Stil(args[1], args[2], args[3], args[4]));
        break;
    case "skript":
        Console.WriteLine(WebseitenBausteine.Skript);
        break;
    case "downloads":
    {
        var downloads = new WebseitenDownloads("Wellavik.Beispiel", [("beispiel", "Beispiel")], "beispiel");
        var meldungen = new List<string>();
        // Uebernimm reads from ARTEFAKTE and ZIEL and appends any notices to meldungen. Those
        // notices are printed before the listings.
        WebseitenDownloads.Downloads ergebnis = downloads.Uebernimm(args[1], args[2], meldungen);
        foreach (string meldung in meldungen) Console.WriteLine("Meldung: " + meldung);
        // Each listing takes a text that is used when its collection is empty.
        Console.WriteLine(downloads.Programme(ergebnis.Archive, "Keine Archive."));
        Console.WriteLine(WebseitenDownloads.Installationspakete(ergebnis.Installer));
        Console.WriteLine(WebseitenDownloads.Pakete(ergebnis.Pakete, "Keine Pakete."));
        break;
    }
    default:
        // An unknown job goes to standard error and exits with 2.
        Console.Error.WriteLine("unknown job " + args[0]);
        return 2;
}
return 0;
