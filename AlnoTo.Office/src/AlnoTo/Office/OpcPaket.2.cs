using System.Buffers.Binary;
using System.IO.Compression;

// OPC/ECMA-376 Paket : Teile, Inhaltstypen und Beziehungen eines OOXML-Zip-Pakets.

namespace AlnoTo.Office;

/// <summary>
/// Hilfen zum OPC-Paket: Namen der Beziehungsteile, Aufloesung relativer Ziele, die
/// Beziehungen selbst - je Beziehung Art, Ziel und ob extern - sowie ein sicherer
/// XML-Leser, der keine DTDs und keine fremden Quelldateien braucht
/// (<see cref="SichereLeseEinstellungen"/>).
/// </summary>
public static class OpcPaket
{
    /// <summary>
    /// Obere Grenze fuer ein Beziehungsteil. Groessere Teile werden nicht gelesen.
    /// </summary>
    public const long MaxBeziehungsBytes = 16777216L;

    /// <summary>
    /// Verzeichnis eines Teils; fuer <c>xl/workbook.xml</c> ist es <c>xl</c>, fuer ein
    /// Teil im Paketwurzelverzeichnis die leere Zeichenkette.
    /// </summary>
    /// <param name="teil">Voller Teilname, ohne fuehrenden Schraegstrich.</param>
    /// <returns>Verzeichnisanteil ohne Trennzeichen.</returns>
    public static string Verzeichnis(string teil)
    {
        ArgumentNullException.ThrowIfNull(teil);
        int letzt = teil.LastIndexOf('/');
        return letzt < 0 ? string.Empty : teil[..letzt];
    }

    /// <summary>
    /// Name des zugeordneten Beziehungsteils: im Verzeichnis <c>_rels</c> neben dem Teil,
    /// mit angehaengter Endung <c>.rels</c>.
    /// </summary>
    /// <param name="teil">Voller Teilname.</param>
    /// <returns>Voller Name des zugeordneten Beziehungsteiles.</returns>
    public static string BeziehungsPfad(string teil)
    {
        ArgumentNullException.ThrowIfNull(teil);
        // Leading slashes are removed so "/xl/workbook.xml" and "xl/workbook.xml" give the same
        // name, "xl/_rels/workbook.xml.rels". A part at the root, "a.xml", gives
        // "_rels/a.xml.rels".
        teil = teil.TrimStart('/');
        string verz = Verzeichnis(teil);
        string name = teil[(verz.Length == 0 ? 0 : verz.Length + 1)..];
        return verz.Length == 0 ? "_rels/" + name + ".rels" : verz + "/_rels/" + name + ".rels";
    }

    /// <summary>
    /// Loest ein relatives Ziel am Verzeichnis des besitzenden Teils auf; ein absolutes
    /// Ziel, das mit einem Schraegstrich beginnt, wird auf das Paketwurzelverzeichnis
    /// bezogen. Ueberschreitet ein Ziel die Wurzel, wird es so auf die Wurzel begrenzt, dass
    /// kein Ueberschreiten bleibt.
    /// </summary>
    /// <param name="basisVerzeichnis">Verzeichnis des besitzenden Teils, ohne Trennzeichen.</param>
    /// <param name="ziel">Ziel, wie es im Teil steht.</param>
    /// <returns>Aufgeloester Paketpfad.</returns>
    public static string LoeseZiel(string basisVerzeichnis, string ziel)
    {
        ArgumentNullException.ThrowIfNull(basisVerzeichnis);
        ArgumentNullException.ThrowIfNull(ziel);
        // Backslashes are treated as separators so targets written with them resolve like
        // forward-slash ones.
        ziel = ziel.Replace('\\', '/');
        var stueck = new List<string>();
        // An absolute target ignores the base directory and starts at the package root.
        if (!ziel.StartsWith('/'))
        {
            stueck.AddRange(basisVerzeichnis.Replace('\\', '/').Split('/', StringSplitOptions.RemoveEmptyEntries));
        }

        // Dropping empty pieces collapses doubled slashes and the leading slash of absolute
        // targets.
        foreach (string s in ziel.Split('/', StringSplitOptions.RemoveEmptyEntries))
        {
            if (s == ".")
            {
                continue;
            }

            if (s == "..")
            {
                // A ".." at the root is dropped, so no target climbs above the package root. Base
                // "xl" with "../../docProps/app.xml" gives "docProps/app.xml".
                if (stueck.Count > 0)
                {
                    stueck.RemoveAt(stueck.Count - 1);
                }
            }
            else
            {
                stueck.Add(s);
            }
        }

        // The result never begins with a slash and is empty when every piece was removed. Base
        // "xl/worksheets" with target "../media/a.png" gives "xl/media/a.png".
        return string.Join('/', stueck);
    }

    /// <summary>
    /// Sucht einen Paketteil ohne Unterscheidung nach Gross- und Kleinschreibung; ein
    /// fuehrender Schraegstrich wird ignoriert.
    /// </summary>
    /// <param name="archiv">Paket.</param>
    /// <param name="pfad">Voller Teilname.</param>
    /// <returns>Der Eintrag, oder <c>null</c>.</returns>
    public static ZipArchiveEntry? FindeTeil(ZipArchive archiv, string pfad)
    {
        ArgumentNullException.ThrowIfNull(archiv);
        ArgumentNullException.ThrowIfNull(pfad);
        pfad = pfad.TrimStart('/');
        // The exact lookup runs first. The case-insensitive scan is a linear fallback and takes
        // the first match when several names differ only by case.
        return archiv.GetEntry(pfad)
            ?? archiv.Entries.FirstOrDefault(e => string.Equals(e.FullName, pfad, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Liest die Beziehungen eines Beziehungsteiles aus dem Paket. Fehlt der Teil, ist
    /// er groesser als <see cref="MaxBeziehungsBytes"/> oder nicht lesbar, kommt eine
    /// leere Liste zurueck.
    /// </summary>
    /// <param name="archiv">Paket.</param>
    /// <param name="beziehungsPfad">Voller Teilname des Beziehungsteiles.</param>
    public static IReadOnlyList<OpcBeziehung> LiesBeziehungen(ZipArchive archiv, string beziehungsPfad)
    {
        ZipArchiveEntry? eintrag = FindeTeil(archiv, beziehungsPfad);
        // Length is the uncompressed size the archive declares. The cap is 16 MiB.
        if (eintrag is null || eintrag.Length > MaxBeziehungsBytes)
        {
            return Array.Empty<OpcBeziehung>();
        }

        try
        {
            using Stream xml = eintrag.Open();
            return LiesBeziehungen(xml);
        }
        catch (Exception ex) when (ex is InvalidDataException or IOException)
        {
            return Array.Empty<OpcBeziehung>();
        }
    }

    /// <summary>
    /// Liest <c>Relationship</c>-Eintraege aus einem XML-Teil, mit den sicheren
    /// Einstellungen aus <see cref="SichereLeseEinstellungen"/>: keine DTD, keine externen
    /// Quellen; ungueltiges XML ergibt eine leere Liste.
    /// </summary>
    /// <param name="xml">Beziehungsteil.</param>
    /// <returns>Beziehungen in der Reihenfolge des Vorkommens.</returns>
    public static IReadOnlyList<OpcBeziehung> LiesBeziehungen(Stream xml)
    {
        ArgumentNullException.ThrowIfNull(xml);
        var ergebnis = new List<OpcBeziehung>();
        try
        {
            // The character cap matches the byte cap and still stops reading when the declared
            // entry length understates the real content. Going over it raises XmlException, which
            // is caught below.
            using var leser = System.Xml.XmlReader.Create(xml, SichereLeseEinstellungen(MaxBeziehungsBytes));
            while (leser.Read())
            {
                // Only the local name is compared, so the element matches under any prefix or
                // namespace.
                if (leser.NodeType != System.Xml.XmlNodeType.Element || leser.LocalName != "Relationship")
                {
                    continue;
                }

                string? id = leser.GetAttribute("Id");
                string? ziel = leser.GetAttribute("Target");
                if (string.IsNullOrEmpty(id) || string.IsNullOrEmpty(ziel))
                {
                    continue;
                }

                // A missing Type becomes an empty string. TargetMode counts as external only for
                // "External" in any letter case; anything else is internal.
                ergebnis.Add(new OpcBeziehung(id, leser.GetAttribute("Type") ?? string.Empty, ziel,
                    string.Equals(leser.GetAttribute("TargetMode"), "External", StringComparison.OrdinalIgnoreCase)));
            }
        }
        catch (System.Xml.XmlException)
        {
            // Any XML error discards the entries read so far, so callers get either the whole list
            // or none.
            return Array.Empty<OpcBeziehung>();
        }

        return ergebnis;
    }

    /// <summary>
    /// Erzeugt Leseeinstellungen fuer eingebettete XML-Paketteile. DTD-Verarbeitung ist aus,
    /// externe Quellen bleiben gesperrt, Kommentare und Verarbeitungsanweisungen entfallen,
    /// und ein Hoechstumfang stoppt Speicherfluten als normaler XML-Fehler.
    /// </summary>
    /// <param name="maxZeichen">Hoechstanzahl Zeichen im Dokument.</param>
    public static System.Xml.XmlReaderSettings SichereLeseEinstellungen(long maxZeichen) =>
        new()
        {
            DtdProcessing = System.Xml.DtdProcessing.Prohibit,
            XmlResolver = null,
            MaxCharactersInDocument = maxZeichen,
            IgnoreComments = true,
            IgnoreProcessingInstructions = true,
        };
}
