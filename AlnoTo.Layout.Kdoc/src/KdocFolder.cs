using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using AlnoTo.Layout;

namespace AlnoTo.Layout.Kdoc;

/// <summary>
/// Datei- und Ordneroperationen des KDOC-Formats: Dokumentenordner lesen und schreiben
/// sowie verschluesselte Dokumentdateien.
/// </summary>
public static class KdocFolder {

    /// <summary>Hoechstzahl der Dateien, die beim Lesen eines Ordners angenommen werden (Schutz vor Dateiflut).</summary>
    public const int MaxFiles = 10_000;

    /// <summary>Hoechstgroesse des gesamten Ordners beim Lesen eines Ordners (Schutz vor Ueberfuellung, 256 MiB).</summary>
    public const long MaxTotalBytes = 256L * 1024 * 1024;

    /// <summary>Hoechstgroesse einer einzelnen Datei beim Lesen eines Ordners (Schutz vor zu grossen Dateien, 64 MiB).</summary>
    public const long MaxFileBytes = 64L * 1024 * 1024;

    /// <summary>Namenserweiterung einer verschluesselten KDOC-Datei.</summary>
    public const string EncryptedExtension = ".kdocx";

    /// <summary>Prueft ein Dokument.</summary>
    public static KdocValidationReport Validate(KdocDocument document) {
        return KdocSerializer.Validate(document);
    }

    /// <summary>Speichert das Dokument in dem angegebenen Dokumentenordner.</summary>
    public static void Save(KdocDocument document, string directory) {
        if (document == null) { throw new ArgumentNullException(nameof(document)); }
        if (directory == null) { throw new ArgumentNullException(nameof(directory)); }
        // Every part is serialized before any file is touched. Writing then goes texts first,
        // resources second.
        KdocParts parts = KdocSerializer.Write(document);
        string root = Path.GetFullPath(directory);
        Directory.CreateDirectory(root);
        // Files already in the folder that are not among the parts are left in place. A throw
        // partway through leaves the files written so far.
        foreach (KeyValuePair<string, string> text in parts.Texts) {
            string name = text.Key;
            string content = text.Value;
            // Utf8 emits no byte order mark, so the written JSON starts directly with its content.
            WriteFile(root, name, KdocFolder.Utf8.GetBytes(content));
        }
        foreach (KeyValuePair<string, ReadOnlyMemory<byte>> resource in parts.Resources) {
            string name = resource.Key;
            ReadOnlyMemory<byte> data = resource.Value;
            WriteFile(root, name, data.ToArray());
        }
    }

    /// <summary>Verschluesselt das Dokument mit dem Passwort in einen Stream-Container.</summary>
    public static byte[] Encrypt(KdocDocument document, string password) {
        if (document == null) { throw new ArgumentNullException(nameof(document)); }
        // Null or empty passwords throw here before anything is serialized.
        ArgumentException.ThrowIfNullOrEmpty(password);
        return KdocVerschluesselung.Benoetigt().Verschluessele(KdocSerializer.Write(document), password);
    }

    /// <summary>Entschluesselt einen geschuetzten Container in ein Dokument.</summary>
    public static KdocDocument Decrypt(ReadOnlyMemory<byte> container, string password) {
        ArgumentException.ThrowIfNullOrEmpty(password);
        return KdocSerializer.Read(KdocVerschluesselung.Benoetigt().Entschluessele(container.Span, password));
    }

    /// <summary>Speichert das Dokument als verschluesselte Datei.</summary>
    public static void SaveEncrypted(KdocDocument document, string filePath, string password) {
        ArgumentNullException.ThrowIfNull(filePath);
        // Encrypt checks the document and password first, so invalid arguments leave no file
        // behind.
        byte[] container = Encrypt(document, password);
        File.WriteAllBytes(Path.GetFullPath(filePath), container);
    }

    /// <summary>Laedt ein Dokument aus einer verschluesselten Datei. Wird geworfen, wenn die Datei fehlt.</summary>
    public static KdocDocument LoadEncrypted(string filePath, string password) {
        ArgumentNullException.ThrowIfNull(filePath);
        string full = Path.GetFullPath(filePath);
        // A missing file surfaces as KdocException rather than the file system's own exception.
        if (!File.Exists(full)) { throw new KdocException("Datei " + filePath + " nicht vorhanden."); }
        return KdocFolder.Decrypt(File.ReadAllBytes(full), password);
    }

    private static void WriteFile(string root, string partName, byte[] data) {
        string filePath = KdocFolder.ResolveInside(root, partName);
        string? directory = Path.GetDirectoryName(filePath);
        // Creates nested folders such as "pages" for a part named "pages/000001.json".
        if (!string.IsNullOrEmpty(directory)) { Directory.CreateDirectory(directory); }
        File.WriteAllBytes(filePath, data);
    }

    /// <summary>
    /// Liest die Dokumentversion aus dem Dokumentenordner, ohne ihn vollstaendig zu oeffnen.
    /// Der Formatkopf an den ersten Bytes des <c>document.json</c> genuegt; bei Dokumenten ohne
    /// Kopfmarke wird der Wert aus dem Inhalt bestimmt.
    /// </summary>
    public static int ReadVersion(string directory) {
        ArgumentNullException.ThrowIfNull(directory);
        string root = Path.GetFullPath(directory);
        string filePath = ResolveInside(root, KdocFormat.DocumentPartName);
        if (!File.Exists(filePath)) { throw new KdocException("Verzeichnis " + directory + " enthaelt kein " + KdocFormat.DocumentPartName + "."); }
        byte[] head = new byte[4096];
        int read;
        using (FileStream stream = File.OpenRead(filePath)) {
            // Reads at most 4096 bytes. A shorter file is accepted, because end of stream does not
            // throw here.
            read = stream.ReadAtLeast(head, head.Length, throwOnEndOfStream: false);
        }
        if (KdocFormat.TryReadVersion(head.AsSpan(0, read), out int version)) { return version; }
        // Fallback when the head holds no complete marker: the whole document.json is read and
        // parsed for the version.
        KdocParts parts = new KdocParts { Texts = { [KdocFormat.DocumentPartName] = File.ReadAllText(filePath, Encoding.UTF8) } };
        int? peeked = KdocSerializer.PeekVersion(parts);
        if (!peeked.HasValue) { throw new KdocException("formatVersion im document.json fehlt oder ist nicht ganzzahlig."); }
        return peeked.Value;
    }

    /// <summary>Laedt ein Dokument aus einem Dokumentenordner. Wird geworfen, wenn der Ordner fehlt.</summary>
    public static KdocDocument Load(string directory) {
        ArgumentNullException.ThrowIfNull(directory);
        return KdocSerializer.Read(KdocFolder.ReadParts(directory));
    }

    /// <summary>Liest die KDOC-Teile aus einem Dokumentenordner (rekursiv, POSIX-Teilenamen).</summary>
    public static KdocParts ReadParts(string directory) {
        ArgumentNullException.ThrowIfNull(directory);
        if (!Directory.Exists(directory)) { throw new KdocException("Verzeichnis " + directory + " existiert nicht."); }
        string root = Path.GetFullPath(directory);
        // document.json must exist before any other file is read, so a foreign folder fails early.
        if (!File.Exists(ResolveInside(root, KdocFormat.DocumentPartName))) { throw new KdocException("Verzeichnis " + directory + " enthaelt kein " + KdocFormat.DocumentPartName + "."); }
        string[] files = Directory.GetFiles(root, "*", SearchOption.AllDirectories);
        // The count covers all files found, including those skipped below for unsafe names.
        if (files.Length > MaxFiles) { throw new KdocException("Der Dokumentenordner enthaelt " + Format(files.Length) + " Dateien; erlaubt sind " + Format(10_000) + "."); }
        KdocParts parts = new KdocParts();
        long total = 0;
        // Ordinal sorting makes the visiting order, and therefore which limit fails first, the
        // same on every platform.
        foreach (string path in files.Order(StringComparer.Ordinal)) {
            string name = Path.GetRelativePath(root, path).Replace('\\', '/');
            // Files whose relative name fails the name check are skipped silently rather than
            // rejected.
            if (!KdocValidator.IsSafeEntryName(name)) { continue; }
            FileInfo fileInfo = new FileInfo(path);
            // Sizes come from file metadata before reading. For example, with five files of 60 MiB
            // the fifth raises the total to 300 MiB, which exceeds 256 MiB and throws before that
            // file is read.
            total += fileInfo.Length;
            if (fileInfo.Length > KdocFolder.MaxFileBytes) { throw new KdocException("Datei " + name + " ist " + Format(fileInfo.Length) + " Byte gross; erlaubt sind " + Format(64L * 1024 * 1024) + "."); }
            if (total > KdocFolder.MaxTotalBytes) { throw new KdocException("Der Dokumentenordner ist groesser als " + Format(256L * 1024 * 1024) + " Byte."); }
            byte[] data = File.ReadAllBytes(path);
            if (name.EndsWith(".json", StringComparison.Ordinal)) {
                // GetString keeps a leading U+FEFF, so it is trimmed here. Every other extension
                // becomes a binary resource.
                parts.Texts[name] = KdocFolder.Utf8.GetString(data).TrimStart('\uFEFF');
                continue;
            }
            parts.Resources[name] = data;
        }
        return parts;
    }

    /// <summary>Verbindet einen POSIX-Teilenamen sicher unter einem Wurzelordner.</summary>
    public static string ResolveInside(string root, string partName) {
        if (!KdocValidator.IsSafeEntryName(partName)) { throw new KdocException("Unzulaessiger Teilename " + partName + "."); }
        string normalized = partName.Replace('/', Path.DirectorySeparatorChar);
        string candidate = Path.GetFullPath(Path.Combine(root, normalized));
        // Comparing against the root plus a separator keeps a sibling such as "/a/doc2/x" from
        // passing for root "/a/doc". The comparison is ordinal and therefore case-sensitive.
        string rootWithSeparator = root.EndsWith(Path.DirectorySeparatorChar) ? root : root + Path.DirectorySeparatorChar;
        if (!candidate.StartsWith(rootWithSeparator, StringComparison.Ordinal)) { throw new KdocException("Der Teilename " + partName + " fuehrt aus dem Dokumentenordner heraus."); }
        return candidate;
    }

    private static string Format(long value) => value.ToString(CultureInfo.InvariantCulture);
    private static readonly UTF8Encoding Utf8 = new UTF8Encoding(encoderShouldEmitUTF8Identifier: false);
}
