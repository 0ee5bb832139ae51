/*
 * Tests for the website layer: the page frame that wraps body HTML in head, navigation and footer,
 * the static HTML, CSS and script blocks, and the download step that copies build artefacts into a
 * site folder and turns them into Markdown tables. Rahmen builds a new frame for each call, so
 * settings such as Fassung, Vorhanden or Heimat changed in one test never reach another. The
 * download tests work in a unique temp folder and delete it in finally, so a failing assertion
 * still cleans up.
 */
using System.Security.Cryptography;
using System.Text;
using AlnoTo.Markdown;

namespace AlnoTo.Markdown.Tests;

public class WebseitenTests
{
    /// <summary>
    /// Three navigation entries of key, target and label; the key is what Seite's active-page
    /// argument is matched against, and the tests show relative targets getting the page's path
    /// prefix while the absolute URL is kept as given.
    /// </summary>
    private static WebseitenRahmen Rahmen() => new("Produkt", "Produkt – Start", "#123456",
        [("start", "index.html", "Start"), ("handbuch", "handbuch/index.html", "Handbuch"), ("extern", "https://x.de/", "Extern")]);

    [Fact]
    public void SeiteFramesContentWithNavigation()
    {
        WebseitenRahmen rahmen = Rahmen();
        // The version text holds a character that must be HTML-escaped; the footer check below
        // expects it as &lt;.
        rahmen.Fassung = "1<2";
        // An entry keyed by the stylesheet's file name adds a ?v= query to that link only;
        // seite.js has no entry and stays without one.
        rahmen.Fassungen["stil.css"] = "abc";

        // Arguments as the asserts bear out: title, description, a prefix put before relative
        // links and assets, the active key, a flag, and the body HTML. With the flag true the
        // active link carries aria-current="page".
        string seite = rahmen.Seite("A & B", "Beschreibung", "../", "handbuch", true, "<p>Inhalt</p>");

        Assert.StartsWith("<!doctype html>", seite);
        // The title is escaped and gets the product name appended after a middle dot.
        Assert.Contains("<title>A &amp; B · Produkt</title>", seite);
        Assert.Contains("<link rel=\"stylesheet\" href=\"../stil.css?v=abc\">", seite);
        Assert.Contains("<script src=\"../seite.js\" defer></script>", seite);
        Assert.Contains("<a href=\"../handbuch/index.html\" aria-current=\"page\">Handbuch</a>", seite);
        Assert.Contains("<a href=\"https://x.de/\">Extern</a>", seite);
        // Body HTML goes in unchanged, between newlines, inside main#inhalt.
        Assert.Contains("<main id=\"inhalt\">\n<p>Inhalt</p>\n</main>", seite);
        Assert.Contains("Fassung 1&lt;2", seite);
        // A null title falls back to the frame's start title alone, with no product suffix.
        Assert.Contains("<title>Produkt – Start</title>", Rahmen().Seite(null, "", "", "start", true, ""));
    }

    [Fact]
    public void SeiteHonoursVorhandenHeimatAndTreePosition()
    {
        WebseitenRahmen rahmen = Rahmen();
        // Vorhanden limits the navigation to the listed keys, so the Handbuch and external entries
        // drop out.
        rahmen.Vorhanden = ["start"];
        // Heimat takes the place of the path prefix for navigation and brand links, while assets
        // still use the prefix.
        rahmen.Heimat = "/v1/";

        string seite = rahmen.Seite("T", "", "../../", "start", false, "");

        Assert.DoesNotContain("Handbuch</a>", seite);
        // With the flag false the active entry is marked by class="aktiv" instead, and
        // aria-current moves to the brand link.
        Assert.Contains("<nav class=\"navigation\" aria-label=\"Hauptnavigation\"><a href=\"/v1/index.html\" class=\"aktiv\">Start</a></nav>", seite);
        Assert.Contains("<a class=\"marke\" href=\"/v1/index.html\" aria-current=\"page\">", seite);
        // No Fassungen entry is set here, so the stylesheet link has no ?v= query.
        Assert.Contains("href=\"../../stil.css\"", seite);
    }

    [Fact]
    public void BausteineBuildPagesBlocksStyleAndScript()
    {
        // The h2 "Teil" is what later shows up as the #teil anchor in the page's table of
        // contents.
        Markdownseite seite = new MarkdownWebseite().Umsetze("# T\n\n## Teil\n\nx");
        // Key "b" marks b.html as current in the side list; the label "B <1>" must come out
        // escaped.
        string handbuch = WebseitenBausteine.Handbuchseite("b", "Titel", "Text", seite, [("a", "A"), ("b", "B <1>")]);

        Assert.StartsWith("<div class=\"seitenkopf\"><div class=\"huelle\"><h1>Titel</h1><p>Text</p></div></div>", handbuch);
        Assert.Contains("<li><a href=\"b.html\" aria-current=\"page\">B &lt;1&gt;</a></li>", handbuch);
        Assert.Contains("<li><a href=\"#teil\">Teil</a></li>", handbuch);
        // A page whose Markdown has no headings gets the extra class ohne-seite.
        Assert.Contains("<div class=\"handbuch ohne-seite\">",
            WebseitenBausteine.Handbuchseite("a", "T", "", new MarkdownWebseite().Umsetze("x"), [("a", "A")]));
        // Code wraps a pre block in a window frame; caption and code are both escaped, and the
        // language ends up in data-sprache.
        Assert.Equal("<div class=\"fenster\"><div class=\"fenster-kopf\"><i></i><i></i><i></i><span>a&lt;b</span></div><pre class=\"code\" data-sprache=\"text\"><code>&lt;x&gt;</code></pre></div>",
            WebseitenBausteine.Code("text", "a<b", "<x>"));

        // The four colours fill the stylesheet template; no "{{" placeholder may be left over.
        string stil = WebseitenBausteine.Stil("#111111", "#222222", "#333333", "#444444");
        Assert.DoesNotContain("{{", stil);
        Assert.All(new[] { "#111111", "#222222", "#333333", "#444444", ".seitenkopf", ".fenster", "ht {" }, s => Assert.Contains(s, stil));
        Assert.Contains("getElementById('thema')", WebseitenBausteine.Skript);
    }

    [Fact]
    public void UebernimmCopiesNewestArtefactsWithChecksums()
    {
        // A fresh GUID folder per run keeps parallel or repeated runs from sharing files.
        string wurzel = Path.Combine(Path.GetTempPath(), "downloads-" + Guid.NewGuid().ToString("N"));
        try
        {
            string artefakte = Path.Combine(wurzel, "artefakte"), ziel = Path.Combine(wurzel, "site");
            Directory.CreateDirectory(Path.Combine(artefakte, "linux"));
            Directory.CreateDirectory(Path.Combine(artefakte, "pakete"));
            Directory.CreateDirectory(Path.Combine(ziel, "downloads"));
            // A stale file in the target downloads folder that Uebernimm is expected to remove.
            File.WriteAllText(Path.Combine(ziel, "downloads", "alt.zip"), "x");
            File.WriteAllText(Path.Combine(artefakte, "linux", "prog-1.9.3-linux-x64.tar.gz"), "alt");
            // 1.10.0 must beat 1.9.3: compared as Version it is newer, although it sorts lower as
            // plain text.
            File.WriteAllText(Path.Combine(artefakte, "linux", "prog-1.10.0-linux-x64.tar.gz"), "neu");
            // A higher version with the "-ohne-aot" suffix; only one archive is expected, so it
            // must not be picked.
            File.WriteAllText(Path.Combine(artefakte, "linux", "prog-2.0.0-linux-x64-ohne-aot.tar.gz"), "ohne");
            File.WriteAllText(Path.Combine(artefakte, "linux", "prog_1.10.0_arm64.deb"), "deb");
            File.WriteAllText(Path.Combine(artefakte, "pakete", "Wellavik.Kern.1.2.3-beta.1.nupkg"), "p");
            // Of the two packages only the first is expected in the result; this one is to be left
            // out.
            File.WriteAllText(Path.Combine(artefakte, "pakete", "Fremd.1.0.0.nupkg"), "f");
            var downloads = new WebseitenDownloads("Wellavik.Prog", [("prog", "Prog")], "prog");
            var meldungen = new List<string>();

            WebseitenDownloads.Downloads ergebnis = downloads.Uebernimm(artefakte, ziel, meldungen);

            WebseitenDownloads.Archiv archiv = Assert.Single(ergebnis.Archive);
            // Size 3 is the byte length of "neu", and Datei is relative to the target root.
            Assert.Equal((new Version(1, 10, 0), "linux-x64", "downloads/prog-1.10.0-linux-x64.tar.gz", 3L),
                (archiv.Fassung, archiv.Rid, archiv.Datei, archiv.Groesse));
            // The expected checksum is computed here on its own: lower-case hex SHA-256 of the
            // file content.
            string hash = Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes("neu")));
            Assert.Equal(hash, archiv.Sha256);
            // The checksum file has the sha256sum layout: hash, two spaces, file name, newline.
            Assert.Equal(hash + "  prog-1.10.0-linux-x64.tar.gz\n", File.ReadAllText(Path.Combine(ziel, archiv.Datei + ".sha256")));
            Assert.False(File.Exists(Path.Combine(ziel, "downloads", "alt.zip")));
            WebseitenDownloads.Installer deb = Assert.Single(ergebnis.Installer);
            Assert.Equal(("deb", "Linux ARM64"), (deb.Art, deb.Plattform));
            WebseitenDownloads.Paket paket = Assert.Single(ergebnis.Pakete);
            Assert.Equal(("Wellavik.Kern", "1.2.3-beta.1"), (paket.Kennung, paket.Fassung));
            Assert.True(File.Exists(Path.Combine(ziel, "nuget", "Wellavik.Kern.1.2.3-beta.1.nupkg")));
            // Platforms without an archive are reported; Linux x64 has one and must not be named.
            Assert.Contains(meldungen, m => m.StartsWith("Ohne Archiv") && m.Contains("Windows x64") && !m.Contains("Linux x64"));

            string tabelle = downloads.Programme(ergebnis.Archive, "keine");
            // 3 bytes show as "0 KB", consistent with rounding 3/1024 to the nearest whole number.
            Assert.Contains("| Linux x64 | [prog-1.10.0-linux-x64.tar.gz](downloads/prog-1.10.0-linux-x64.tar.gz) (0 KB, [SHA-256](downloads/prog-1.10.0-linux-x64.tar.gz.sha256)) |", tabelle);
            // Rows appear only for platforms that have an archive.
            Assert.DoesNotContain("| Windows", tabelle);
            Assert.Contains("| Linux ARM64 | – | [prog_1.10.0_arm64.deb]", WebseitenDownloads.Installationspakete(ergebnis.Installer));
            Assert.Contains("| [Wellavik.Kern](nuget/Wellavik.Kern.1.2.3-beta.1.nupkg) | 1.2.3-beta.1 |", WebseitenDownloads.Pakete(ergebnis.Pakete, "keine"));
        }
        finally
        {
            // Recursive delete removes the whole temp tree, artefacts and site alike.
            Directory.Delete(wurzel, true);
        }
    }

    [Fact]
    public void UebernimmWithoutArtefactsReportsAndClears()
    {
        string ziel = Path.Combine(Path.GetTempPath(), "downloads-" + Guid.NewGuid().ToString("N"));
        // A leftover nuget folder that the run is expected to remove.
        Directory.CreateDirectory(Path.Combine(ziel, "nuget"));
        try
        {
            var meldungen = new List<string>();
            var downloads = new WebseitenDownloads("P", [("p", "P")], null);
            // The source folder "fehlt" is never created.
            WebseitenDownloads.Downloads ergebnis = downloads.Uebernimm(Path.Combine(ziel, "fehlt"), ziel, meldungen);

            Assert.Empty(ergebnis.Archive);
            // Even with nothing to copy, earlier package output is cleared.
            Assert.False(Directory.Exists(Path.Combine(ziel, "nuget")));
            Assert.Contains("gibt es nicht", Assert.Single(meldungen));
            // With no archives, Programme returns the fallback text unchanged.
            Assert.Equal("keine", downloads.Programme(ergebnis.Archive, "keine"));
        }
        finally
        {
            Directory.Delete(ziel, true);
        }
    }

    /// <summary>
    /// 512 bytes is half a KB and gives 1 KB; 1_048_575 is one byte short of 1 MB, about 1023.999
    /// KB, shown as 1024 KB; 1_572_864 is 1.5 × 1_048_576 and gives MB with a German decimal comma.
    /// </summary>
    [Theory]
    [InlineData(512, "1 KB")]
    [InlineData(1_048_575, "1024 KB")]
    [InlineData(1_572_864, "1,5 MB")]
    public void GroesseFormats(long bytes, string text)
    {
        Assert.Equal(text, WebseitenDownloads.Groesse(bytes));
    }
}
