/*
 * Turns laid-out page scenes into the bytes of an EPUB package. Every scene is rendered to SVG
 * through one shared bookmark exporter and wrapped in its own XHTML page file. A navigation
 * document, a fixed stylesheet and the exporter's embedded resources (filtered by media type) are
 * added next. The files, a reading order with optional left/right hints and the metadata then go
 * to EpubBehaelter.Packe, and its bytes are returned with the exporter's warnings.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using Export;
using AlnoTo.Layout;
using Strings;

namespace AlnoTo.Layout.Web;

/// <summary>
/// Erzeugt aus einem aufgelösten LayoutDokument ein navigationsfähiges EPUB-Paket.
/// </summary>
public static class EpubSeiten
{
    /// <summary>
    /// The stylesheet makes pages fill the viewport without scrolling. Its line endings become
    /// plain newlines before encoding, so its bytes do not depend on the platform.
    /// </summary>
    private const string PaketStil =
        "html, body { margin: 0; padding: 0; width: 100%; height: 100%; overflow: hidden; }\r\n" +
        "svg { display: block; width: 100%; height: 100%; }\r\n" +
        ".papier { fill: #fff; }\r\n" +
        ".ziel { fill: none; }\r\n" +
        ".verweis { fill: transparent; }\r\n";

    public static EpubAusgabe Erzeuge(LayoutDocument dokument, EpubOptionen? optionen = null)
    {
        ArgumentNullException.ThrowIfNull(dokument);
        return Erzeuge(dokument.RenderSzenen(), optionen);
    }

    /// <summary>
    /// Pages must be rendered before the shared exporter's resources and bookmarks are read. An
    /// empty list throws before any work starts.
    /// </summary>
    public static EpubAusgabe Erzeuge(IReadOnlyList<Seitenszene> szenen, EpubOptionen? optionen = null)
    {
        ArgumentNullException.ThrowIfNull(szenen);
        if (szenen.Count == 0)
        {
            throw new ArgumentException("Ohne Seiten entsteht kein EPUB-Paket.", nameof(szenen));
        }

        optionen ??= new EpubOptionen();
        SceneBookmarkExporter buch = new(szenen, true);
        List<string> seitenTexte = new(szenen.Count);
        for (int i = 0; i < szenen.Count; i++)
        {
            StringBuilder text = new();
            // The writer receives one-based page numbers, while paths and indices stay zero-based.
            SvgWriter.WritePage(text, szenen[i], i + 1, buch, false);
            seitenTexte.Add(text.ToString());
        }

        SortedDictionary<string, byte[]> eingebetteteDateien = new(StringComparer.Ordinal);
        // This runs only after the page loop. The ordinal sorted map fixes the order in which
        // resources are added later, independent of culture.
        bool artefaktVerknuepft = buch.WriteResources(eingebetteteDateien);

        List<EpubDatei> dateien = new();
        List<EpubLeseschritt> leseordnung = new();

        for (int i = 0; i < szenen.Count; i++)
        {
            // The same zero-based reference names the page file and serves again as the link
            // target in the navigation lists, so links and files match.
            string pfad = DestinationRegistry.FormatPageRef(i);
            dateien.Add(new(
                pfad,
                Encoding.UTF8.GetBytes(Seitendokument(szenen[i], i, seitenTexte[i], optionen, artefaktVerknuepft)),
                "application/xhtml+xml",
                "svg"));
            // With spreads turned off, reading steps carry no property.
            string? doppelseite = optionen.Doppelseiten ? DoppelseitenSeite(i, optionen.TitelseiteEinzeln) : null;
            leseordnung.Add(new(pfad, doppelseite));
        }

        // The navigation document and the stylesheet become package files but are left out of the
        // reading order, which holds pages only.
        dateien.Add(new(
            StringTable.GetString114(),
            Encoding.UTF8.GetBytes(Textartefaktbuch(szenen.Count, buch, optionen)),
            "application/xhtml+xml",
            "scripted"));
        dateien.Add(new(
            StringTable.GetString116(),
            Encoding.UTF8.GetBytes(PaketStil.ReplaceLineEndings("\n")),
            "text/css"));

        foreach ((string pfad, byte[] inhalt) in eingebetteteDateien)
        {
            string? medientyp = MedientypFuer(pfad);
            if (medientyp is not null)
            {
                dateien.Add(new(pfad, inhalt, medientyp));
            }
            else
            {
                // A resource with an unrecognised extension stays out of the package and is
                // recorded under its path with a count of one.
                buch.GetWarningCounts()[StringTable.GetString119() + pfad] = 1;
            }
        }

        // A supplied identifier takes precedence; otherwise one is hashed from the page texts, so
        // identical content yields the same identifier.
        string kennung = optionen.Kennung ?? GeneriereKennung(seitenTexte);
        EpubMetadaten metadaten = new(
            optionen.Titel,
            optionen.Sprache,
            kennung,
            optionen.Geaendert ?? AktuellerZeitstempel())
        {
            Autor = optionen.Autor,
            Eigenschaften =
            [
                new KeyValuePair<string, string>(StringTable.GetString120(), StringTable.GetString121()),
                new KeyValuePair<string, string>(StringTable.GetString122(), StringTable.GetString123()),
                new KeyValuePair<string, string>(
                    StringTable.GetString124(),
                    optionen.Doppelseiten ? StringTable.GetString126() : StringTable.GetString125()),
            ],
        };

        byte[] behaelter = EpubBehaelter.Packe(metadaten, dateien, leseordnung);
        return new(behaelter, buch.GetWarnings());
    }

    /// <summary>
    /// The index is zero-based. Trace with a single title page: index 0 gives true != true, which
    /// is false, so right; index 1 gives left. When titelseiteEinzeln is false the result flips,
    /// and index 0 is left.
    /// </summary>
    private static string DoppelseitenSeite(int seite, bool titelseiteEinzeln)
    {
        bool ungerade = seite % 2 == 0;
        bool linksOderLinkseite = ungerade != titelseiteEinzeln;
        return linksOderLinkseite ? "left" : "right";
    }

    private static string Seitendokument(
        Seitenszene szene,
        int seite,
        string seitenText,
        EpubOptionen optionen,
        bool artefaktVerknuepft)
    {
        StringBuilder text = new();
        // The title carries the one-based number, so index 2 becomes "Titel, 3".
        Kopf(text, optionen, $"{optionen.Titel}, {seite + 1}");
        // The size is rounded to whole points and written with invariant formatting, so a width of
        // 595.28 becomes width:595pt.
        text.Append("<body><div class=\"seitenwurzel\" style=\"width:")
            .Append(Math.Round(szene.Groesse.WidthPoints).ToString(NumberFormatInfo.InvariantInfo))
            .Append("pt;height:")
            .Append(Math.Round(szene.Groesse.HeightPoints).ToString(NumberFormatInfo.InvariantInfo))
            .Append("pt\">")
            .Append(StringTable.GetString133());
        // This fragment is added only when writing the resources reported a link.
        if (artefaktVerknuepft)
        {
            text.Append(StringTable.GetString134());
        }
        return text.Append(StringTable.GetString135()).Append(seitenText).Append("</div></body></html>").ToString();
    }

    private static string Textartefaktbuch(int anzahl, SceneBookmarkExporter buch, EpubOptionen optionen)
    {
        StringBuilder text = new();
        Kopf(text, optionen, optionen.Titel);
        text.Append("<body>");

        // When bookmarks exist, each links to its page file followed by a fixed separator and the
        // bookmark's label. Without bookmarks, a labelled page list takes their place.
        if (buch.GetBookmarks().Count > 0)
        {
            buch.WriteBookmarks(text, lesezeichen =>
                DestinationRegistry.FormatPageRef(lesezeichen.Seite) + StringTable.GetString199() + buch.GetLabel(lesezeichen));
        }
        else
        {
            Seitenliste(text, anzahl, StringTable.GetString138());
        }

        // A second, unlabelled page list always follows, so its entries read 1, 2, 3 and so on.
        text.Append(StringTable.GetString139());
        Seitenliste(text, anzahl, string.Empty);
        return text.Append("</body></html>").ToString();
    }

    private static void Seitenliste(StringBuilder text, int anzahl, string beschriftung)
    {
        // Each entry pairs the zero-based page reference with the label and the one-based number;
        // index 4 with an empty label shows 5.
        text.Append(StringTable.GetString141());
        for (int i = 0; i < anzahl; i++)
        {
            text.Append(StringTable.GetString142())
                .Append(DestinationRegistry.FormatPageRef(i))
                .Append(StringTable.GetString88())
                .Append(beschriftung)
                .Append((i + 1).ToString(CultureInfo.InvariantCulture))
                .Append(StringTable.GetString143());
        }
        text.Append(StringTable.GetString144());
    }

    private static void Kopf(StringBuilder text, EpubOptionen optionen, string titel)
    {
        // The language and the title come from caller options, so each is escaped for its context
        // (attribute or element text).
        text.Append(StringTable.GetString145())
            .Append("<html xmlns=\"http://www.w3.org/1999/xhtml\" xml:lang=\"")
            .Append(MarkupFormat.EscapeAttribute(optionen.Sprache))
            .Append(StringTable.GetString147())
            .Append(MarkupFormat.EscapeAttribute(optionen.Sprache))
            .Append(StringTable.GetString148())
            .Append(StringTable.GetString149())
            .Append(MarkupFormat.EscapeXml(titel))
            .Append("</title></head>");
    }

    /// <summary>
    /// Medientyp einer eingebetteten Datei nach ihrer Endung; unbekannte Endungen ergeben null.
    /// </summary>
    private static string? MedientypFuer(string pfad)
    {
        // The extension is lower-cased first, so .PNG maps like .png.
        return Path.GetExtension(pfad).ToLowerInvariant() switch
        {
            ".txt" => "text/plain",
            ".jpeg" or ".jpg" => "image/jpeg",
            ".png" => "image/png",
            ".svg" => "image/svg+xml",
            ".css" => "text/css",
            ".woff" => "application/font-woff",
            ".otf" => "application/vnd.ms-opentype",
            ".webm" => "video/webm",
            string endung when endung == StringTable.GetString153() => StringTable.GetString163(),
            string endung when endung == StringTable.GetString160() => StringTable.GetString166(),
            _ => null
        };
    }

    private static string GeneriereKennung(IReadOnlyList<string> seitenTexte)
    {
        // SHA-256 over the concatenated page texts; the first 16 bytes become 32 lowercase hex
        // digits, split 8-4-4-4-12 into urn:uuid form.
        byte[] sha = SHA256.HashData(Encoding.UTF8.GetBytes(string.Concat(seitenTexte)));
        string hex = Convert.ToHexStringLower(sha.AsSpan(0, 16));
        return $"urn:uuid:{hex[..8]}-{hex[8..12]}-{hex[12..16]}-{hex[16..20]}-{hex[20..32]}";
    }

    private static DateTimeOffset AktuellerZeitstempel()
    {
        DateTimeOffset jetzt = DateTimeOffset.UtcNow;
        // The time is rebuilt at offset zero to drop fractions of a second, so 12:30:45.678 UTC
        // becomes 12:30:45.
        return new(jetzt.Year, jetzt.Month, jetzt.Day, jetzt.Hour, jetzt.Minute, jetzt.Second, TimeSpan.Zero);
    }
}

/// <summary>
/// Optionen für die EPUB-Erzeugung. Ohne Kennung wird eine deterministische aus dem Seiteninhalt
/// abgeleitet — gleicher Inhalt, gleiche Kennung, ohne Zeitbezug.
/// </summary>
public sealed record EpubOptionen
{
    public string Titel { get; init; } = "Publikation";

    public string Sprache { get; init; } = "und";

    public string? Autor { get; init; }

    public string? Kennung { get; init; }

    public DateTimeOffset? Geaendert { get; init; }

    /// <summary>
    /// This controls both the left/right hint on each reading step and which value the third
    /// metadata property gets.
    /// </summary>
    public bool Doppelseiten { get; init; } = true;

    /// <summary>
    /// This flips the parity in DoppelseitenSeite; when true, index 0 is placed on the right.
    /// </summary>
    public bool TitelseiteEinzeln { get; init; } = true;
}

/// <summary>
/// Ergebnis der EPUB-Erzeugung: die fertige Datei und die bei der Erzeugung gesammelten Funde.
/// </summary>
public sealed record EpubAusgabe(byte[] Datei, IReadOnlyList<string> Funde);
