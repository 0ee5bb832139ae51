/*
 * Turns OPC part names into relationship-part paths and resolves relationship targets against a
 * part's directory. It also reads relationship entries from a ZIP archive. A caller derives the
 * rels path with BeziehungsPfad and reads it with LiesBeziehungen. Each target then goes through
 * LoeseZiel, with Verzeichnis of the source part as the base, and FindeTeil opens the result.
 * Missing, oversized or malformed relationship parts give an empty list instead of an exception.
 */
using System.Buffers.Binary;
using System.IO.Compression;
using System.Xml;

namespace AlnoTo.Office;

/// <summary>
/// OPC/ZIP-Paketgrundlage für OOXML-Container. Die Pfadauflösung ist bewusst relativ zur
/// Wurzel, damit Zugriffe ohne Dateisystemmole (Web-Stream, Blazor-Datei) funktionieren.
/// </summary>
public static class OpcPaket
{
    /// <summary>
    /// This 16 MiB cap serves as the largest uncompressed entry length that LiesBeziehungen reads
    /// and as the character limit for the XML reader.
    /// </summary>
    public const long MaxBeziehungsBytes = 16L * 1024 * 1024;

    /// <summary>Verzeichnis eines OPC-Teils relativ zum Paketlayout; Root-Teile ergeben "".</summary>
    public static string Verzeichnis(string teil)
    {
        ArgumentNullException.ThrowIfNull(teil);
        // Only the last slash counts, so "word/media/a.png" gives "word/media" and "a.xml" gives
        // "".
        var sep = teil.LastIndexOf('/');
        return sep < 0 ? string.Empty : teil[..sep];
    }

    /// <summary>Pfad der zugehörigen _rels-Datei eines OPC-Teils.</summary>
    public static string BeziehungsPfad(string teil)
    {
        ArgumentNullException.ThrowIfNull(teil);
        // The leading slash is removed first, so "/word/document.xml" becomes
        // "word/_rels/document.xml.rels" and "doc.xml" becomes "_rels/doc.xml.rels".
        teil = teil.TrimStart('/');
        var dir = Verzeichnis(teil);
        var name = teil[(dir.Length == 0 ? 0 : dir.Length + 1)..];
        return dir.Length == 0
            ? $"_rels/{name}.rels"
            : $"{dir}/_rels/{name}.rels";
    }

    /// <summary>Löst einen Beziehungsziel-Pfad (".." und absolut) relativ zum Basis-Verzeichnis auf.</summary>
    public static string LoeseZiel(string basisVerzeichnis, string ziel)
    {
        ArgumentNullException.ThrowIfNull(basisVerzeichnis);
        ArgumentNullException.ThrowIfNull(ziel);
        ziel = ziel.Replace('\\', '/');
        var teile = new List<string>();
        // A target starting with "/" ignores the base; otherwise the base segments form the
        // starting stack, so base "word" with "../customXml/item1.xml" gives
        // "customXml/item1.xml".
        if (!ziel.StartsWith('/'))
        {
            teile.AddRange(basisVerzeichnis.Replace('\\', '/')
                .Split('/', StringSplitOptions.RemoveEmptyEntries));
        }
        foreach (var teil in ziel.Split('/', StringSplitOptions.RemoveEmptyEntries))
        {
            if (teil == ".")
            {
                continue;
            }
            if (teil == "..")
            {
                // A ".." above the root is dropped without error, so the result never begins with
                // "..".
                if (teile.Count > 0) teile.RemoveAt(teile.Count - 1);
            }
            else
            {
                teile.Add(teil);
            }
        }
        return string.Join('/', teile);
    }

    /// <summary>Findet einen ZIP-Eintrag ohne Groß-/Kleinschreibung und Slash-Prefix.</summary>
    public static ZipArchiveEntry? FindeTeil(ZipArchive archiv, string pfad)
    {
        ArgumentNullException.ThrowIfNull(archiv);
        ArgumentNullException.ThrowIfNull(pfad);
        pfad = pfad.TrimStart('/');
        // The exact, case-sensitive lookup runs first, and only on a miss are all entries scanned;
        // the first case-insensitive match wins.
        return archiv.GetEntry(pfad) ?? archiv.Entries.FirstOrDefault(
            e => string.Equals(e.FullName, pfad, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>Liest Relationships defensiv. Fehlende Teile sind semantisch erlaubt.</summary>
    public static IReadOnlyList<OpcBeziehung> LiesBeziehungen(ZipArchive archiv, string beziehungsPfad)
    {
        var eintrag = FindeTeil(archiv, beziehungsPfad);
        if (eintrag is null || eintrag.Length > MaxBeziehungsBytes)
        {
            return [];
        }

        // Only InvalidDataException and IOException from opening or decompressing become an empty
        // list; other exceptions propagate.
        try
        {
            using var stream = eintrag.Open();
            return LiesBeziehungen(stream);
        }
        catch (Exception ex) when (ex is InvalidDataException or IOException)
        {
            return [];
        }
    }

    /// <summary>Liest Relationships, ignoriert aber ungültige Einzeleinträge tolerant.</summary>
    public static IReadOnlyList<OpcBeziehung> LiesBeziehungen(Stream xml)
    {
        ArgumentNullException.ThrowIfNull(xml);
        var ergebnis = new List<OpcBeziehung>();
        try
        {
            using var reader = XmlReader.Create(xml, SichereLeseEinstellungen(MaxBeziehungsBytes));
            while (reader.Read())
            {
                if (reader.NodeType != XmlNodeType.Element || reader.LocalName != "Relationship")
                {
                    continue;
                }
                var id = reader.GetAttribute("Id");
                var ziel = reader.GetAttribute("Target");
                // Entries without Id or Target are skipped instead of failing the whole list. A
                // missing Type becomes "", and only TargetMode "External", in any letter case,
                // marks a target as external.
                if (string.IsNullOrEmpty(id) || string.IsNullOrEmpty(ziel))
                {
                    continue;
                }
                ergebnis.Add(new OpcBeziehung(id,
                    reader.GetAttribute("Type") ?? string.Empty,
                    ziel,
                    string.Equals(reader.GetAttribute("TargetMode"),
                        "External", StringComparison.OrdinalIgnoreCase)));
            }
        }
        catch (XmlException)
        {
            // Any XML error, including a DOCTYPE or exceeding the character limit from
            // SichereLeseEinstellungen, discards the entries read so far.
            return [];
        }
        return ergebnis;
    }

    /// <summary>Sichere XML-Leseeinstellungen ohne DTD, Netzwerkzugriff und unbegrenzte Dokumente.</summary>
    public static XmlReaderSettings SichereLeseEinstellungen(long maxZeichen) => new()
    {
        DtdProcessing = DtdProcessing.Prohibit,
        XmlResolver = null,
        MaxCharactersInDocument = maxZeichen,
        IgnoreComments = true,
        IgnoreProcessingInstructions = true
    };
}
