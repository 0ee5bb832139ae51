using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using AlnoTo.Imaging;
using AlnoTo.Layout;

namespace AlnoTo.Layout.Web;

/// <summary>
/// Der Sprung vom Dokument zum Buch: jede fertige Seite wird eine XHTML-Datei, Lesezeichen und Verweise
/// werden Sprungziele, Bilder und Schriften ihre Dateien. Die Seiten zeichnet <see cref="SvgSeite"/> aus den
/// fertigen Szenen; gemeinsame Dateien wie Bilder und Schriften liegen nur einmal im Buch.
/// </summary>
public static class EpubSeiten
{
    private const string Stil =
        "html, body { margin: 0; padding: 0; width: 100%; height: 100%; overflow: hidden; }\r\n" +
        "svg { display: block; width: 100%; height: 100%; }\r\n" +
        ".papier { fill: #fff; }\r\n" +
        ".ziel { fill: none; }\r\n" +
        ".verweis { fill: transparent; }\r\n";

    /// <summary>Erzeugt das Buch aus dem Dokument.</summary>
    public static EpubAusgabe Erzeuge(LayoutDocument dokument, EpubOptionen? optionen = null)
    {
        ArgumentNullException.ThrowIfNull(dokument);
        return Erzeuge(dokument.RenderSzenen(), optionen);
    }

    /// <summary>
    /// Aus den fertigen Szenen kommt das Buch; es braucht mindestens eine Seite.
    /// </summary>
    public static EpubAusgabe Erzeuge(IReadOnlyList<Seitenszene> szenen, EpubOptionen? optionen = null)
    {
        ArgumentNullException.ThrowIfNull(szenen);
        if (szenen.Count == 0)
        {
            throw new ArgumentException("Ein EPUB braucht mindestens eine Seite.", nameof(szenen));
        }

        optionen ??= new EpubOptionen();

        // Erst alle Seiten schreiben; der Satz sammelt dabei, was das Paket als Ganzes braucht.
        SeitenSatz satz = new(szenen, true);
        List<string> svg = new(szenen.Count);
        for (int i = 0; i < szenen.Count; i++)
        {
            StringBuilder html = new();
            SvgSeite.Schreibe(html, szenen[i], i + 1, satz, false);
            svg.Add(html.ToString());
        }

        // Die gesammelten gemeinsamen Dateien; das Ergebnis sagt, ob Schriften dabei sind.
        SortedDictionary<string, byte[]> mittel = new(StringComparer.Ordinal);
        bool mitSchriften = satz.Abschliessen(mittel);

        List<EpubDatei> dateien = new();
        List<EpubLeseschritt> lesefolge = new();

        for (int i = 0; i < szenen.Count; i++)
        {
            string datei = Sprungziele.Datei(i);
            dateien.Add(new EpubDatei(
                datei, Encoding.UTF8.GetBytes(Seite(szenen[i], i, svg[i], optionen, mitSchriften)), "application/xhtml+xml", "svg"));

            // Die Seitenlage nur bei Doppelseiten.
            lesefolge.Add(new EpubLeseschritt(
                datei, optionen.Doppelseiten ? Seitenlage(i, optionen.TitelseiteEinzeln) : null));
        }

        dateien.Add(new EpubDatei("nav.xhtml", Encoding.UTF8.GetBytes(Navigation(szenen.Count, satz, optionen)), "application/xhtml+xml", "nav"));
        dateien.Add(new EpubDatei("seite.css", Encoding.UTF8.GetBytes(Stil.ReplaceLineEndings("\n")), "text/css"));

        // Von allen Seiten gemeinsam benutzt, deshalb einmal. Nur mit bekanntem Medientyp: ein <item> ohne
        // media-type machte das Paket ungültig.
        foreach ((string pfad, byte[] bytes) in mittel)
        {
            if (Medientyp(pfad) is { } medientyp)
            {
                dateien.Add(new EpubDatei(pfad, bytes, medientyp));
            }
            else
            {
                satz.Funde["Datei ohne EPUB-Medientyp weggelassen: " + pfad] = 1;
            }
        }

        string titel = optionen.Titel;
        string sprache = optionen.Sprache;
        string kennung = optionen.Kennung ?? Kennung(svg);
        DateTimeOffset geaendert = optionen.Geaendert ?? Jetzt();

        byte[] bytes2 = EpubBehaelter.Packe(
            new EpubMetadaten(titel, sprache, kennung, geaendert)
            {
                Autor = optionen.Autor,
                Eigenschaften =
                [
                    // Feste Seiten: jede Seite ist fertig gesetzt.
                    new KeyValuePair<string, string>("rendition:layout", "pre-paginated"),

                    // Die Ausrichtung wählt das Lesegerät.
                    new KeyValuePair<string, string>("rendition:orientation", "auto"),

                    // Doppelseiten nur im Querformat, sonst keine.
                    new KeyValuePair<string, string>("rendition:spread", optionen.Doppelseiten ? "landscape" : "none"),
                ]
            },
            dateien,
            lesefolge);

        return new EpubAusgabe(bytes2, satz.FundListe());
    }

    // Gerade Seiten links, ungerade rechts; mit einzelner Titelseite umgekehrt.
    private static string? Seitenlage(int index, bool titelseite) =>
        (index % 2 == 0) != titelseite ? "page-spread-left" : "page-spread-right";

    // Eine Seite: Kopf, Seitenmaß als viewport, Stile, dann das SVG.
    private static string Seite(Seitenszene szene, int index, string svg, EpubOptionen optionen, bool mitSchriften)
    {
        StringBuilder html = new();
        Kopf(html, optionen, optionen.Titel + " – Seite " + (index + 1).ToString(CultureInfo.InvariantCulture));
        html.Append("<meta name=\"viewport\" content=\"width=")
            .Append(Math.Round(szene.Groesse.WidthPoints).ToString(CultureInfo.InvariantCulture))
            .Append(", height=")
            .Append(Math.Round(szene.Groesse.HeightPoints).ToString(CultureInfo.InvariantCulture))
            .Append("\"/>\n")
            .Append("<link rel=\"stylesheet\" type=\"text/css\" href=\"seite.css\"/>\n");

        if (mitSchriften)
        {
            html.Append("<link rel=\"stylesheet\" type=\"text/css\" href=\"schriften.css\"/>\n");
        }

        return html.Append("</head>\n<body>\n")
                   .Append(svg)
                   .Append("</body>\n</html>\n")
                   .ToString();
    }

    private static string Navigation(int seiten, SeitenSatz satz, EpubOptionen optionen)
    {
        StringBuilder html = new();
        Kopf(html, optionen, optionen.Titel);
        html.Append("</head>\n<body>\n")
            .Append("<nav epub:type=\"toc\" id=\"toc\">\n")
            .Append("<h1>Inhalt</h1>\n");

        if (satz.Lesezeichen.Count > 0)
        {
            // Jedes Lesezeichen zeigt auf seine Seitendatei und dort auf sein Sprungziel.
            satz.Inhaltsliste(html, e => Sprungziele.Datei(e.Seite) + "#" + satz.Id(e));
        }
        else
        {
            // Ohne Lesezeichen führt das Inhaltsverzeichnis die Seiten auf.
            SeitenListe(html, seiten, "Seite ");
        }

        html.Append("\n</nav>\n")
            .Append("<nav epub:type=\"page-list\" hidden=\"\">\n")
            .Append("<h1>Seiten</h1>\n");
        SeitenListe(html, seiten, string.Empty);

        return html.Append("\n</nav>\n</body>\n</html>\n").ToString();
    }

    // Eine Liste aller Seiten, je mit Vorsatz und Seitenzahl.
    private static void SeitenListe(StringBuilder html, int seiten, string vorsatz)
    {
        html.Append("<ol>");
        for (int i = 0; i < seiten; i++)
        {
            html.Append("<li><a href=\"").Append(Sprungziele.Datei(i)).Append("\">")
                .Append(vorsatz)
                .Append((i + 1).ToString(CultureInfo.InvariantCulture))
                .Append("</a></li>");
        }

        html.Append("</ol>");
    }

    // Der gemeinsame XHTML-Kopf; der head bleibt offen für weitere Angaben.
    private static void Kopf(StringBuilder html, EpubOptionen optionen, string titel)
    {
        // Keine Byte-Ordnung: der Strom trägt UTF-8 und die Deklarationen sagen das auch, der Strom wird nicht angerührt.
        html.Append("<?xml version=\"")
            .Append("1.0").Append("\" encoding=\"UTF-8\"?>\n<!DOCTYPE html>\n")
            .Append("<html xmlns=\"http://www.w3.org/1999/xhtml\" xmlns:epub=\"http://www.idpf.org/2007/ops\"")
            .Append(" xml:lang=\"").Append(Svg.Attr(optionen.Sprache)).Append("\" lang=\"").Append(Svg.Attr(optionen.Sprache)).Append("\">\n")
            .Append("<head>\n")
            .Append("<meta charset=\"utf-8\"/>\n")
            .Append("<title>").Append(Svg.Text(titel)).Append("</title>\n");
    }

    private static string? Medientyp(string pfad) => Path.GetExtension(pfad).ToLowerInvariant() switch
    {
        ".png" => "image/png",
        ".jpg" or ".jpeg" => "image/jpeg",
        ".gif" => "image/gif",
        ".webp" => "image/webp",
        ".svg" => "image/svg+xml",
        ".css" => "text/css",
        ".woff2" => "font/woff2",
        ".woff" => "font/woff",
        ".otf" => "font/otf",
        ".ttf" => "font/ttf",
        _ => null,
    };

    // Ohne vorgegebene Kennung: eine UUID-förmige Kennung aus dem Inhalt, damit dieselben Seiten dieselbe
    // Kennung bekommen.
    private static string Kennung(IEnumerable<string> seiten)
    {
        // Die ersten 16 Bytes des SHA-256 über alle Seiten.
        string nummer = Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(string.Concat(seiten))).AsSpan(0, 16));
        return $"urn:uuid:{nummer[..8]}-{nummer[8..12]}-{nummer[12..16]}-{nummer[16..20]}-{nummer[20..]}";
    }

    // Die aktuelle Zeit in UTC, auf ganze Sekunden gekürzt.
    private static DateTimeOffset Jetzt()
    {
        DateTimeOffset jetzt = DateTimeOffset.UtcNow;
        return new DateTimeOffset(jetzt.Year, jetzt.Month, jetzt.Day, jetzt.Hour, jetzt.Minute, jetzt.Second, TimeSpan.Zero);
    }
}
