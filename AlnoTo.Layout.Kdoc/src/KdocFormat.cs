using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace AlnoTo.Layout.Kdoc;

/// <summary>
/// Dateinamen, Kennung und Modellwerte des KDOC-Formats.
/// </summary>
public static class KdocFormat {

    /// <summary>Dokumentversion, die dieser Programmstand erzeugt.</summary>
    public const int CurrentVersion = 1;

    /// <summary>Niedrigste Dokumentversion, die dieser Programmstand liest.</summary>
    public const int MinimumSupportedVersion = 1;

    /// <summary>Namenserweiterung des Dokumentenordners.</summary>
    public const string DirectoryExtension = ".kdoc";

    /// <summary>Name des Dokumentteils im JSON-Format.</summary>
    public const string DocumentPartName = "document.json";

    /// <summary>Name des Formateteils im JSON-Format.</summary>
    public const string StylesPartName = "styles.json";

    /// <summary>Name des Musterseitenteils im JSON-Format.</summary>
    public const string MastersPartName = "masters.json";

    /// <summary>Name des Anmerkungsteils im JSON-Format.</summary>
    public const string AnnotationsPartName = "annotations.json";

    /// <summary>Ordner der Seitenteile.</summary>
    public const string PagesFolder = "pages/";

    /// <summary>Ordner der Ressourcenteile.</summary>
    public const string ResourcesFolder = "resources/";

    /// <summary>Ordner der Schrifttypen.</summary>
    public const string FontsFolder = "resources/fonts/";

    /// <summary>Ordner der unveraenderten Originalteile.</summary>
    public const string OriginalPartsFolder = "resources/original/";

    /// <summary>Name der Versionsbezeichnung im Dokument.</summary>
    public const string VersionPropertyName = "formatVersion";

    /// <summary>Anzahl der Anfangsbytes, aus denen die Marke der Dokumentversion gelesen wird.</summary>
    public const int VersionProbeBytes = 4096;

    /// <summary>Hoechste Verschachtelungstiefe geschriebener Objekte.</summary>
    public const int MaxObjectDepth = 12;

    /// <summary>Hoechste Zahl geschriebener Objekte je Behaelter.</summary>
    public const int MaxObjectsPerContainer = 10_000;

    /// <summary>Hoechste Gesamtzahl der Zellen einer geschriebenen Tabelle.</summary>
    public const int MaxTableCells = 100_000;

    /// <summary>Name einer mitgefuehrten Schrifttypressource.</summary>
    public static string FontResourceName(string name) {
        return KdocFormat.FontsFolder + name;
    }

    /// <summary>Name einer mitgefuehrten Originalteil-Ressource.</summary>
    public static string OriginalPartResourceName(string format, string path) {
        return KdocFormat.OriginalPartsFolder + format + "/" + path;
    }

    /// <summary>
    /// Name einer eingebetteten Schrifttyp-Datei im KDOC-Dokument.
    /// Der Kennwert sind die ersten 16 Hexadezimalzeichen des SHA-256 der Schrifttypdaten, klein geschrieben.
    /// </summary>
    public static string EmbeddedFontName(ReadOnlySpan<byte> data) {
        // The 16 hex characters are the first 8 bytes of the hash. The name always ends in ".ttf",
        // whatever the data is.
        return KdocFormat.FontsFolder + System.Convert.ToHexString(SHA256.HashData(data)).Substring(0, 16).ToLowerInvariant() + ".ttf";
    }

    /// <summary>
    /// Benennt einen gemeinsam genutzten Resourceninhalt unter Ressourcen. Der Kennwert
    /// sind die ersten 16 Hexadezimalzeichen des SHA-256 der Byte-Folge, klein geschrieben;
    /// die Endung folgt aus der Dateikennung des Inhalts.
    /// </summary>
    public static string ContentResourceName(string folder, string prefix, ReadOnlySpan<byte> data) {
        // The hash covers the whole content, so identical bytes always get the same name and are
        // stored only once.
        string hash = System.Convert.ToHexString(SHA256.HashData(data)).Substring(0, 16).ToLowerInvariant();
        string extension;
        // The leading bytes are compared with fixed signatures in this order, and each test first
        // checks the length so short data cannot index out of range. Anything unmatched, including
        // empty data, gets ".bin".
        if (data.Length >= 4 && data[0] == 0x89 && data[1] == 0x50 && data[2] == 0x4E && data[3] == 0x47) {
            extension = ".png";
        } else if (data.Length >= 2 && data[0] == 0xFF && data[1] == 0xD8) {
            extension = ".jpg";
        } else if (data.Length >= 3 && data[0] == 0x47 && data[1] == 0x49 && data[2] == 0x46) {
            extension = ".gif";
        } else if (data.Length >= 2 && data[0] == 0x42 && data[1] == 0x4D) {
            extension = ".bmp";
        } else if (data.Length >= 4 && ((data[0] == 0x49 && data[1] == 0x49 && data[2] == 0x2A && data[3] == 0x00) || (data[0] == 0x4D && data[1] == 0x4D && data[2] == 0x00 && data[3] == 0x2A))) {
            extension = ".tiff";
        } else if (data.Length >= 12 && data[0] == 0x52 && data[1] == 0x49 && data[2] == 0x46 && data[3] == 0x46 && data[8] == 0x57 && data[9] == 0x45 && data[10] == 0x42 && data[11] == 0x50) {
            extension = ".webp";
        } else {
            extension = ".bin";
        }
        // For example, folder "resources/" and prefix "image" give "resources/image_" followed by
        // 16 hex characters and the extension.
        return folder + prefix + "_" + hash + extension;
    }

    /// <summary>Benennt einen Bildinhalt unter Ressourcen; null bei leerem Inhalt.</summary>
    public static string? ImplicitImageName(ReadOnlySpan<byte> data) {
        // Empty content gets no name, so no zero-length image resource is created.
        return data.IsEmpty ? null : ContentResourceName(KdocFormat.ResourcesFolder, "image", data);
    }

    /// <summary>Name des Seitenteils zum Seitenindex (ab 0).</summary>
    public static string PagePartName(int pageIndex) {
        ArgumentOutOfRangeException.ThrowIfNegative(pageIndex);
        // The stored number is one-based and zero-padded to six digits: index 0 becomes
        // "pages/000001.json".
        return KdocFormat.PagesFolder + (pageIndex + 1).ToString("D6", CultureInfo.InvariantCulture) + ".json";
    }

    /// <summary>
    /// Liest die Dokumentversion aus dem Anfang des document.json, ohne das ganze Dokument zu lesen.
    /// Als Wert werden nur ASCII-Ziffern zugelassen. Liefert <c>false</c>, wenn im Anfang keine
    /// vollstaendige Marke steht.
    /// </summary>
    public static bool TryReadVersion(ReadOnlySpan<byte> head, out int version) {
        version = 0;
        // Only the first VersionProbeBytes bytes are examined, even when the caller passes more.
        ReadOnlySpan<byte> window = head.Length > VersionProbeBytes ? head.Slice(0, VersionProbeBytes) : head;
        if (window.IsEmpty) { return false; }
        // Invalid UTF-8 is replaced instead of throwing, because the window may end in the middle
        // of a multi-byte character.
        string text = new UTF8Encoding(encoderShouldEmitUTF8Identifier: false, throwOnInvalidBytes: false).GetString(window);
        string marker = "\"formatVersion\"";
        // The first occurrence of the quoted name in the window is the one that counts.
        int name = text.IndexOf(marker, StringComparison.Ordinal);
        if (name < 0) { return false; }
        ReadOnlySpan<char> span = text.AsSpan(name + marker.Length);
        int i = SkipWhitespace(span, 0);
        if (i >= span.Length || span[i] != ':') { return false; }
        i = SkipWhitespace(span, i + 1);
        int start = i;
        // Only ASCII digits are accepted, so a sign or a quoted value makes the result false. A
        // digit run too long for int fails in TryParse.
        while (i < span.Length && char.IsAsciiDigit(span[i])) { i++; }
        // A marker without digits, for example one cut off at the end of the window, yields false,
        // and callers then parse the full document.
        if (i <= start) { return false; }
        int length = i - start;
        return int.TryParse(span.Slice(start, length), CultureInfo.InvariantCulture, out version);
    }

    private static int SkipWhitespace(ReadOnlySpan<char> text, int index) {
        // Skips exactly the four whitespace characters that JSON allows between tokens.
        while (index < text.Length && (text[index] == ' ' || text[index] == '\t' || text[index] == '\n' || text[index] == '\r')) { index++; }
        return index;
    }
}
