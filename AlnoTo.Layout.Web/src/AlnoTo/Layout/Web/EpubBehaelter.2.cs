using System.Globalization;
using System.IO.Compression;
using System.Text;

namespace AlnoTo.Layout.Web;

/// <summary>
/// Der Behälter: Inhalt rein, gültiges EPUB 3 raus. Dieser Schritt macht das Zip und die Paketdatei,
/// die das Lesegerät aufsucht.
/// </summary>
public static class EpubBehaelter
{
    private const string OpfNs = "http://www.idpf.org/2007/opf";
    private const string DcNs = "http://purl.org/dc/elements/1.1/";

    /// <summary>
    /// Packt das Buch. <paramref name="dateien"/> sind die Dateien im Buch, <paramref name="lesefolge"/> die
    /// Reihenfolge der Seiten. Jeder Pfad darf nur einmal vorkommen, ein Navigationsdokument muss dabei sein,
    /// und die Lesefolge darf nur vorhandene Dateien nennen. Sonst Irrtum — ein EPUB, das ein strenges Gerät
    /// ablehnt, nützt niemandem.
    /// </summary>
    public static byte[] Packe(
        EpubMetadaten metadaten,
        IReadOnlyList<EpubDatei> dateien,
        IReadOnlyList<EpubLeseschritt> lesefolge)
    {
        ArgumentNullException.ThrowIfNull(metadaten);
        ArgumentNullException.ThrowIfNull(dateien);
        ArgumentNullException.ThrowIfNull(lesefolge);

        // Pfad → Kennung im Paket: nur Buchstaben, damit kein Pfad je ein Kennungszeichen sprengt.
        Dictionary<string, string> ids = new(StringComparer.Ordinal);
        foreach (EpubDatei datei in dateien)
        {
            if (!ids.TryAdd(datei.Pfad, "d" + (ids.Count + 1).ToString(CultureInfo.InvariantCulture)))
            {
                throw new ArgumentException($"Die Datei „{datei.Pfad}“ kommt doppelt vor.", nameof(dateien));
            }
        }

        if (!dateien.Any(d => Eigenschaften(d.Eigenschaften).Contains("nav")))
        {
            throw new ArgumentException("Ein EPUB 3 braucht ein Navigationsdokument (Eigenschaft „nav“).", nameof(dateien));
        }

        foreach (EpubLeseschritt schritt in lesefolge)
        {
            if (!ids.ContainsKey(schritt.Pfad))
            {
                throw new ArgumentException($"Die Lesefolge nennt „{schritt.Pfad}“, das es nicht gibt.", nameof(lesefolge));
            }
        }

        using MemoryStream speicher = new();
        using (ZipArchive zip = new(speicher, ZipArchiveMode.Create, leaveOpen: true))
        {
            // Das zuerst und unkomprimiert: so verlangt es die EPUB-Spezifikation.
            Schreibe(zip, "mimetype", "application/epub+zip"u8.ToArray(), CompressionLevel.NoCompression, metadaten.Geaendert);
            Schreibe(zip, "META-INF/container.xml", Encoding.UTF8.GetBytes(Container()), CompressionLevel.Optimal, metadaten.Geaendert);
            Schreibe(zip, "OEBPS/content.opf", Encoding.UTF8.GetBytes(Paket(metadaten, dateien, lesefolge, ids)), CompressionLevel.Optimal, metadaten.Geaendert);

            foreach (EpubDatei datei in dateien)
            {
                Schreibe(zip, "OEBPS/" + datei.Pfad, datei.Bytes, CompressionLevel.Optimal, metadaten.Geaendert);
            }
        }

        return speicher.ToArray();
    }

    private static string[] Eigenschaften(string? eigenschaften) =>
        eigenschaften?.Split(' ', StringSplitOptions.RemoveEmptyEntries) ?? [];

    private static string Container() =>
        "<?xml version=\"1.0\" encoding=\"UTF-8\"?>\n" +
        "<container version=\"1.0\" xmlns=\"urn:oasis:names:tc:opendocument:xmlns:container\">\n" +
        "<rootfiles><rootfile full-path=\"OEBPS/content.opf\" media-type=\"application/oebps-package+xml\"/></rootfiles>\n" +
        "</container>\n";

    private static string Paket(
        EpubMetadaten metadaten,
        IReadOnlyList<EpubDatei> dateien,
        IReadOnlyList<EpubLeseschritt> lesefolge,
        Dictionary<string, string> ids)
    {
        StringBuilder s = new();
        s.Append("<?xml version=\"") // der Strom trägt UTF-8; die Deklaration sagt das, der Strom wird nicht angerührt
         .Append("1.0").Append("\" encoding=\"UTF-8\"?>\n")
         .Append("<package xmlns=\"").Append(OpfNs).Append("\" version=\"3.0\" unique-identifier=\"kennung\" xml:lang=\"")
         .Append(Svg.Attr(metadaten.Sprache)).Append("\">\n")
         .Append("<metadata xmlns:dc=\"").Append(DcNs).Append("\">\n")
         .Append("<dc:identifier id=\"kennung\">").Append(Svg.Text(metadaten.Kennung)).Append("</dc:identifier>\n")
         .Append("<dc:title>").Append(Svg.Text(metadaten.Titel)).Append("</dc:title>\n")
         .Append("<dc:language>").Append(Svg.Text(metadaten.Sprache)).Append("</dc:language>\n");

        if (!string.IsNullOrEmpty(metadaten.Autor))
        {
            s.Append("<dc:creator>").Append(Svg.Text(metadaten.Autor)).Append("</dc:creator>\n");
        }

        // Ein EPUB 3 nennt seinen Stand: die Pflichtangabe, FXL eingeschlossen.
        s.Append("<meta property=\"dcterms:modified\">")
         .Append(metadaten.Geaendert.ToUniversalTime().ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture))
         .Append("</meta>\n");

        foreach ((string name, string wert) in metadaten.Eigenschaften)
        {
            s.Append("<meta property=\"").Append(Svg.Attr(name)).Append("\">").Append(Svg.Text(wert)).Append("</meta>\n");
        }

        s.Append("</metadata>\n<manifest>\n");
        foreach (EpubDatei datei in dateien)
        {
            s.Append("<item id=\"").Append(ids[datei.Pfad]).Append("\" href=\"").Append(Svg.Attr(datei.Pfad))
             .Append("\" media-type=\"").Append(Svg.Attr(datei.Medientyp)).Append('"');
            if (!string.IsNullOrEmpty(datei.Eigenschaften))
            {
                s.Append(" properties=\"").Append(Svg.Attr(datei.Eigenschaften)).Append('"');
            }

            s.Append("/>\n");
        }

        s.Append("</manifest>\n<spine>\n");
        foreach (EpubLeseschritt schritt in lesefolge)
        {
            s.Append("<itemref idref=\"").Append(ids[schritt.Pfad]).Append('"');
            if (!string.IsNullOrEmpty(schritt.Eigenschaften))
            {
                s.Append(" properties=\"").Append(Svg.Attr(schritt.Eigenschaften)).Append('"');
            }

            s.Append("/>\n");
        }

        return s.Append("</spine>\n</package>\n").ToString();
    }

    private static void Schreibe(ZipArchive zip, string pfad, byte[] bytes, CompressionLevel stufe, DateTimeOffset zeit)
    {
        ZipArchiveEntry eintrag = zip.CreateEntry(pfad, stufe);
        eintrag.LastWriteTime = zeit; // fester Zeitpunkt, sonst gäbe es derselben Sache verschiedene Fassungen

        using Stream strom = eintrag.Open();
        strom.Write(bytes);
    }
}

/// <summary>Was im Paket steht, neben den Dateien: Titel, Sprache, Kennung, Zeitpunkt und weitere Angaben.</summary>
/// <param name="Titel">Der Buchtitel.</param>
/// <param name="Sprache">Die Buchsprache, z. B. de.</param>
/// <param name="Kennung">Die dauerhafte Kennung des Buchs.</param>
/// <param name="Geaendert">Der festgelegte Zeitpunkt; sonst gäbe es verschiedene Fassungen derselben Sache.</param>
public sealed record EpubMetadaten(string Titel, string Sprache, string Kennung, DateTimeOffset Geaendert)
{
    /// <summary>Autorenangabe, wenn sie bekannt ist.</summary>
    public string? Autor { get; init; }

    /// <summary>Weitere <c>meta</c>-Angaben, z. B. das Layout oder das Aufklappen der Doppelseiten.</summary>
    public IReadOnlyList<KeyValuePair<string, string>> Eigenschaften { get; init; } = [];
}

/// <summary>Eine Datei im Buch.</summary>
/// <param name="Pfad">Wo die Datei im Buch liegt, wie die Lesefolge und die Verweise sie nennen.</param>
/// <param name="Bytes">Ihr Inhalt.</param>
/// <param name="Medientyp">Ihr Typ im Paket.</param>
/// <param name="Eigenschaften">Im Paket angegeben, z. B. <c>svg</c> oder <c>nav</c>.</param>
public sealed record EpubDatei(string Pfad, byte[] Bytes, string Medientyp, string? Eigenschaften = null);

/// <summary>Ein Schritt der Lesefolge: welche Datei als Nächste gezeigt wird.</summary>
/// <param name="Pfad">Die Datei, so wie sie in der Lesefolge steht.</param>
/// <param name="Eigenschaften">Zum Schritt angegeben, z. B. <c>page-spread-left</c> je nach Seitenlage.</param>
public sealed record EpubLeseschritt(string Pfad, string? Eigenschaften = null);
