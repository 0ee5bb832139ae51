using System.ComponentModel.DataAnnotations;
using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using AlnoTo.Fonts;
using AlnoTo.Grafik;
using AlnoTo.Layout;
using AlnoTo.Text;

namespace AlnoTo.Layout.Kdoc;

/// <summary>
/// Einstellungen und Grenzen des <c>.kdoc</c>-Dateiformats, ohne Bezug zu einer
/// Laufzeitumgebung.
/// Alle Teildateien liegen in einem Ordner, UTF-8, der JSON-Schicht entsprechend. 
/// </summary>
/// <remarks>
/// <para>
/// <b>Metadaten</b> heissen Eigenschaften, <b>Daten</b> heissen Werte: Ein Wert ist
/// auch dann ein Wert, wenn er als JSON-Objekt geschrieben wird.
/// </para>
/// </remarks>
public static class KdocFormat
{
    /// <summary>
    /// Aktuelle Generation des Dokumentwert-Wertschemas.
    /// Siehe <see cref="MinimumSupportedVersion"/>.
    /// </summary>
    public const int CurrentVersion = 1;

    /// <summary>
    /// Aelteste lesbare Version des Dokuments.
    /// </summary>
    public const int MinimumSupportedVersion = 1;

    /// <summary>
    /// Dateiendung des Ordners mit dem Dokument.
    /// </summary>
    public const string DirectoryExtension = ".kdoc";

    /// <summary>
    /// Name der Hauptdatei. Sie traegt die Formatversion.
    /// </summary>
    public const string DocumentPartName = "document.json";

    /// <summary>
    /// Name der <c>Stilsatz</c>-Datei.
    /// </summary>
    public const string StylesPartName = "styles.json";

    /// <summary>
    /// Name der <c>Grundfoliendatei</c>.
    /// </summary>
    public const string MastersPartName = "masters.json";

    /// <summary>
    /// Name der <c>Anmerkungsdatei</c>.
    /// </summary>
    public const string AnnotationsPartName = "annotations.json";

    /// <summary>
    /// Ordner mit den Seiten-Teilen.
    /// </summary>
    public const string PagesFolder = "pages/";

    /// <summary>
    /// Ordner der Ressourcen.
    /// </summary>
    public const string ResourcesFolder = "resources/";

    /// <summary>
    /// Schrift-Ressourcen.
    /// </summary>
    public const string FontsFolder = ResourcesFolder + "fonts/";

    /// <summary>
    /// Fremde DokumentFormate (-Fassungen) der Originaldateien (-zeilen) im Export/Import.
    /// </summary>
    public const string OriginalPartsFolder = ResourcesFolder + "original/";

    /// <summary>
    /// Name der Eigenschaft, die die Formatversion traegt.
    /// </summary>
    public const string VersionPropertyName = "formatVersion";

    /// <summary>
    /// So viele Bytes vom Kopf der Hauptdatei werden nach der Formatversion durchsucht.
    /// </summary>
    public const int VersionProbeBytes = 4096;

    /// <summary>
    /// Hoechste Schachtelungstiefe von Objekten.
    /// </summary>
    public const int MaxObjectDepth = 12;

    /// <summary>
    /// Hoechstzahl der Objekte je Behaelter.
    /// </summary>
    public const int MaxObjectsPerContainer = 10000;

    /// <summary>
    /// Hoechstzahl der Tabellenzellen.
    /// </summary>
    public const int MaxTableCells = 100000;

    /// <summary>
    /// Der Dateiname, unter dem die Schrift <paramref name="name"/> im Dokument liegt.
    /// </summary>
    public static string FontResourceName(string name) => FontsFolder + name;

    /// <summary>
    /// Der Dateiname, unter dem eine aus einem fremden Dokument uebernommene Anlage
    /// des Formats <paramref name="format"/> mit dem Pfad <paramref name="path"/> liegt.
    /// </summary>
    public static string OriginalPartResourceName(string format, string path) => OriginalPartsFolder + format + "/" + path;

    /// <summary>
    /// Der Dateiname, unter dem die einzubettende Schrift mit den Bytes <paramref name="data"/>
    /// im Dokument liegt: <c>eingebettet-</c>, die ersten 16 Hex-Ziffern des SHA-256
    /// der Bytes und die Endung <c>.ttf</c>.
    /// </summary>
    public static string EmbeddedFontName(System.ReadOnlySpan<byte> data)
    {
        // Sixteen hex digits are the first 8 bytes of the digest. The same font bytes always give
        // the same name, so one font embedded twice is stored once.
        string hash = System.Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(data)).Substring(0, 16).ToLowerInvariant();
        return "eingebettet-" + hash + ".ttf";
    }
    

    ///<summary>
    /// Der Dateiname einer Ressource mit dem Inhalt <paramref name="data" /> im Ordner
    /// <paramref name="folder"/>: Vorsilbe, Fingerabdruck aus SHA-256 und eine aus den
    /// Anfangsbytes erkannte Endung.
    ///</summary>
    public static string ContentResourceName(string folder, string prefix, System.ReadOnlySpan<byte> data)
    {
        // Digest
        string hash = System.Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(data)).Substring(0, 16).ToLowerInvariant();
        // Anhang nach den Anfangsbytes
        string ext;
        // The extension comes only from the leading signature bytes. Data shorter than a
        // signature, or unrecognised data, gets ".bin". Example: prefix "bild" in ResourcesFolder
        // gives "resources/bild-" plus 16 hex digits plus the extension.
        int n = data.Length;
        ext =  n >= 4 && data[0] == 0x89 && data[1] == 'P' && data[2] == 'N' && data[3] == 'G' ? ".png"
            : n >= 2 && data[0] == 0xFF && data[1] == 0xD8 ? ".jpg"
            : n >= 3 && data[0] == 'G' && data[1] == 'I' && data[2] == 'F' ? ".gif"
            : n >= 2 && data[0] == 'B' && data[1] == 'M' ? ".bmp"
            : n >= 4 && data[0] == 'I' && data[1] == 'I' && data[2] == 0x2A && data[3] == 0x00 ? ".tif"
            : n >= 4 && data[0] == 'M' && data[1] == 'M' && data[2] == 0x00 && data[3] == 0x2A ? ".tif"
            : n >= 12 && data[0] == 'R' && data[1] == 'I' && data[2] == 'F' && data[3] == 'F' && data[8] == 'W' && data[9] == 'E' && data[10] == 'B' && data[11] == 'P' ? ".webp"
            : ".bin";
        return folder + prefix + "-" + hash + ext;
    }

    /// <summary>
    /// Der Name einer Bildressource mit dem Inhalt <paramref name="data"/>; bei leerem
    /// Inhalt <see langword="null"/>.
    /// </summary>
    public static string? ImplicitImageName(System.ReadOnlySpan<byte> data)
    {
        // Empty data gets no name at all, so callers must handle null instead of storing an empty
        // resource.
        return !data.IsEmpty ? ContentResourceName(ResourcesFolder, "bild", data) : null;
    }

    /// <summary>
    /// Der Name des Teils der Seite mit dem Index <paramref name="pageIndex"/>
    /// (z. B. <c>pages/page-001.json</c> fuer Index 0).
    /// </summary>
    public static string PagePartName(int pageIndex)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(pageIndex);
        // The index is zero-based and the number one-based with at least three digits: index 0
        // gives "pages/page-001.json", index 999 gives "pages/page-1000.json".
        return PagesFolder + "page-" + (pageIndex + 1).ToString("000", CultureInfo.InvariantCulture) + ".json";
    }

    /// <summary>
    /// Liest die Formatversion aus dem Kopf einer Datei — ohne die ganze Datei zu
    /// lesen; durchsucht werden hoechstens <see cref="VersionProbeBytes"/> Bytes.
    /// </summary>
    /// <returns>
    /// <see langword="false"/>, wenn der Kopf leer ist, die Eigenschaft
    /// <see cref="VersionPropertyName"/> nicht enthaelt oder ihr keine Zahl folgt.
    /// </returns>
    public static bool TryReadVersion(ReadOnlySpan<byte> head, out int version)
    {
        version = 0;
        // Longer input is cut to the probe length, so callers may pass a whole file.
        ReadOnlySpan<byte> probe = head.Length > VersionProbeBytes ? head[..VersionProbeBytes] : head;
        if (probe.IsEmpty)
            return false;
        // This decoder replaces invalid bytes instead of throwing, so a multibyte character cut at
        // the probe boundary does not make the read fail.
        string text = new System.Text.UTF8Encoding(false, false).GetString(probe);
        const string Key = "\"" + VersionPropertyName + "\"";
        // The first occurrence of the quoted key anywhere in the head counts, even inside a nested
        // object or a string value.
        int keyAt = text.IndexOf(Key, StringComparison.Ordinal);
        if (keyAt < 0)
            return false;
        ReadOnlySpan<char> rest = text.AsSpan(keyAt + Key.Length);
        int i = SkipWhitespace(rest, 0);
        // Only spaces, tabs and line breaks may stand between key and colon. Anything else means
        // no version.
        if (i >= rest.Length || rest[i] != ':')
            return false;
        i = SkipWhitespace(rest, i + 1);
        int digitsStart = i;
        // Only unsigned ASCII digits are accepted. A quoted "1", a sign or a fraction gives false.
        while (i < rest.Length && char.IsAsciiDigit(rest[i]))
            i++;
        // Digits beyond the int range, such as "99999999999", make TryParse fail, and the result
        // is false with version 0.
        return i > digitsStart && int.TryParse(
            rest[digitsStart..i],
            CultureInfo.InvariantCulture,
            out version);
    }

    private static int SkipWhitespace(ReadOnlySpan<char> text, int index)
    {
        while (index < text.Length && text[index] is ' ' or '\t' or '\r' or '\n')
            index++;
        return index;
    }
}
