using System.Globalization;
using System.Text;

namespace AlnoTo.Layout.Kdoc;

/// <summary>
/// Liest und schreibt ein <c>.kdoc</c>-Dokument als Ordner mit Teildateien oder als
/// verschluesselten Container.
/// </summary>
public static class KdocFolder
{
    /// <summary>
    /// Gruenze: hoechstens 10000 Dateien im Dokumentverzeichnis.
    /// </summary>
    public const int MaxFiles = 10000;

    /// <summary>
    /// Gruenze 256 Mb
    /// </summary>
    public const long MaxTotalBytes = 268435456;

    /// <summary>
    /// Gruenze: 64 Mb.
    /// </summary>
    public const long MaxFileBytes = 67108864;

    /// <summary>
    /// Stanardendung für die verschluesselte Dokumentverpackung.
    /// </summary>
    public const string EncryptedExtension = ".kdocx";

    /// <summary>
    /// Prueft ein Dokument mit <see cref="KdocSerializer.Validate"/>.
    /// </summary>
    public static KdocValidationReport Validate(KdocDocument document)
        => KdocSerializer.Validate(document);

    /// <summary>
    /// Schreibt das Dokument in den Ordner <paramref name="directory"/>.
    /// </summary>
    public static void Save(KdocDocument document, string directory)
    {
        ArgumentNullException.ThrowIfNull(document);
        ArgumentNullException.ThrowIfNull(directory);

        // All parts are serialized before anything touches the disk, so a serialization failure
        // leaves the folder unchanged.
        KdocParts parts = KdocSerializer.Write(document);

        // The full path is used as root for ResolveInside, whose prefix check compares against
        // this exact string.
        string root = Path.GetFullPath(directory);
        Directory.CreateDirectory(root);

        // Existing files not among the parts are neither deleted nor checked. Only the names
        // written now are overwritten.
        foreach ((string name, string json) in parts.Texts)
        {
            // UTF-8 ohne BOM.
            WriteFile(root, name, Utf8NoBom.GetBytes(json));
        }
        foreach ((string name, ReadOnlyMemory<byte> content) in parts.Resources)
        {
            WriteFile(root, name, content.ToArray());
        }
    }

    /// <summary>
    /// Verschluesselt das Dokument mit <paramref name="password"/> zu einem Container.
    /// Benoetigt eine registrierte Verschluesselungs-Implementierung.
    /// </summary>
    public static byte[] Encrypt(KdocDocument document, string password)
    {
        ArgumentNullException.ThrowIfNull(document);
        // A null or empty password is rejected before anything is serialized.
        ArgumentException.ThrowIfNullOrEmpty(password);
        KdocParts parts = KdocSerializer.Write(document);
        return KdocVerschluesselung.Benoetigt().Verschluessele(parts, password);
    }


    /// <summary>
    /// Liest das <c>.kdoc</c>-Dokument aus <paramref name="container"/>
    /// Benoetigt eine registrierte Verschluesselungs-Implementierung.
    /// </summary>
    /// <param name="container">Der verschluesselte Container, nicht der Klartextjson!.</param>
    /// <param name="password">Das Zugangswort zu den Verschluesselungsparametern.</param>
    public static KdocDocument Decrypt(ReadOnlyMemory<byte> container, string password)
    {
        // The container is handed to the registered implementation as is. Only the password is
        // checked here.
        ArgumentException.ThrowIfNullOrEmpty(password);
        KdocParts parts = KdocVerschluesselung.Benoetigt().Entschluessele(container.Span, password);
        return KdocSerializer.Read(parts);
    }

    /// <summary>
    /// Schreibt das mit <paramref name="password"/> verschluesselte
    /// <c>.kdoc</c>-Dokument als Datei.
    /// </summary>
    public static void SaveEncrypted(KdocDocument document, string filePath, string password)
    {
        ArgumentNullException.ThrowIfNull(filePath);
        byte[] container = Encrypt(document, password);
        File.WriteAllBytes(Path.GetFullPath(filePath), container);
    }

    /// <summary>
    /// Liest das mit <paramref name="password"/> verschluesselte
    /// <c>.kdoc</c>-Dokument aus Datei evtl. mit der Endung <see cref="EncryptedExtension"/>.
    /// </summary>
    /// <param name="filePath">Die Datei mit dem verschluesselten Container.</param>
    /// <param name="password">Das Zugangswort zu den Verschluesselungsparametern.</param>
    public static KdocDocument LoadEncrypted(string filePath, string password)
    {
        ArgumentNullException.ThrowIfNull(filePath);
        string full = Path.GetFullPath(filePath);
        // A missing path, or one naming a directory, becomes a KdocException instead of an IO
        // exception from ReadAllBytes.
        if (!File.Exists(full))
            throw new KdocException($"'{filePath}' ist keine Datei.");
        return Decrypt(File.ReadAllBytes(full), password);
    }

    private static void WriteFile(string root, string partName, byte[] data)
    {
        // Every write goes through ResolveInside, so a part name can never place a file outside
        // root.
        string path = ResolveInside(root, partName);
        string? parent = Path.GetDirectoryName(path);
        // Part names with subfolders such as "pages/page-001.json" need their folder created
        // first.
        if (!string.IsNullOrEmpty(parent))
        {
            Directory.CreateDirectory(parent);
        }
        File.WriteAllBytes(path, data);
    }

    /// <summary>
    /// Liest die Formatversion des Dokuments in <paramref name="directory"/> aus der
    /// Datei <c>document.json</c> — ohne Teil und ohne Dokument zu lesen.
    /// </summary>
    /// <exception cref="KdocException">
    /// Der Ordner ist kein <c>.kdoc</c>-Dokument,
    /// oder es steht keine Formatversion darin.
    /// </exception>
    /// <param name="directory">
    /// Der Ordner des Dokuments.
    /// </param>
    public static int ReadVersion(string directory)
    {
        ArgumentNullException.ThrowIfNull(directory);

        string root = Path.GetFullPath(directory);
        string path = KdocFolder.ResolveInside(root, KdocFormat.DocumentPartName);

        if (!File.Exists(path))
        {
            throw new KdocException(
                $"'{directory}' ist kein .kdoc-Dokument: die Datei '{KdocFormat.DocumentPartName}' fehlt. " +
                "Sie ist die einzige Pflichtdatei und traegt die Formatversion.");
        }

        // Nur den Kopf lesen: die Versionseigenschaft steht vorne, und sie soll dem
        // Lader auch bei einem Dokument gelingen, das er nicht mehr lesen kann.
        byte[] buffer = new byte[KdocFormat.VersionProbeBytes];
        int read;
        using (FileStream stream = File.OpenRead(path))
        {
            // A file shorter than the probe is not an error: read then holds the actual count, and
            // only that many bytes are searched.
            read = stream.ReadAtLeast(buffer, buffer.Length, throwOnEndOfStream: false);
        }

        if (KdocFormat.TryReadVersion(buffer.AsSpan(0, read), out int version))
        {
            return version;
        }
        
        // Zweiter Weg ueber den Serializer, der die ganze Datei liest.
        KdocParts zweiter = new KdocParts { Texts = { [KdocFormat.DocumentPartName] = File.ReadAllText(path, System.Text.Encoding.UTF8) } };
        return KdocSerializer.PeekVersion(zweiter) ?? throw new KdocException(
            $"'{KdocFormat.DocumentPartName}' nennt keine Eigenschaft '{KdocFormat.VersionPropertyName}'. " +
            "Ohne sie laesst sich nicht sagen, ob portiert werden muss — sie gehoert als erste Eigenschaft in die Datei.");
        
    }

    /// <summary>Liest das <c>.kdoc</c>-Dokument aus dem Verzeichnis
    /// <paramref name="directory"/>.</summary>
    public static KdocDocument Load(string directory)
    {
        ArgumentNullException.ThrowIfNull(directory);
        return KdocSerializer.Read(ReadParts(directory));
    }

    /// <summary>
    /// Liest die Teile eines <c>.kdoc</c>-Dokuments aus dem Verzeichnis
    /// <paramref name="directory"/>.
    /// </summary>
    /// <exception cref="KdocException">
    /// Der Ordner ist kein <c>.kdoc</c>-Dokument oder ueberschreitet eine Grenze.
    /// </exception>
    public static KdocParts ReadParts(string directory)
    {
        ArgumentNullException.ThrowIfNull(directory);

        var parts = new KdocParts();

        // This is checked before the path is resolved, so a missing folder gets this message and
        // not one from ResolveInside.
        if (!Directory.Exists(directory))
        {
            throw new KdocException(
                $"'{directory}' ist kein Verzeichnis. Ein .kdoc-Dokument ist ein Verzeichnis mit den Teildateien darin.");
        }

        string root = Path.GetFullPath(directory);
        string documentFile = ResolveInside(root, KdocFormat.DocumentPartName);
        if (!File.Exists(documentFile))
        {
            throw new KdocException(
                $"'{directory}' ist kein .kdoc-Dokument: die Datei '{KdocFormat.DocumentPartName}' fehlt. " +
                "Sie ist die einzige Pflichtdatei.");
        }

        // The file limit counts every file, including those later skipped for an unsafe name.
        string[] files = Directory.GetFiles(root, "*", SearchOption.AllDirectories);
        if (files.Length > KdocFolder.MaxFiles)
        {
            throw new KdocException(
                $"Das Dokumentverzeichnis hat {Invariant(files.Length)} Dateien; erlaubt sind hoechstens {Invariant(KdocFolder.MaxFiles)}.");
        }

        long total = 0;
        // Ordinal order makes the read sequence, and so which size limit is reached first, the
        // same on every platform.
        foreach (string file in files.Order(StringComparer.Ordinal))
        {
            // Vorwaertsschraegstriche, unabhaengig vom Betriebssystem: der Dateiname
            // ist der Format-Name, nicht der Pfad in diesem Dateisystem.
            string name = Path.GetRelativePath(root, file).Replace('\\', '/');

            // Files whose relative name fails the entry-name check are skipped silently. They are
            // neither read nor added to total.
            if (!KdocValidator.IsSafeEntryName(name))
            {
                continue;
            }

            var info = new FileInfo(file);
            // The per-file limit is checked first and then the running sum. Example: four files of
            // 64 MiB each pass (exactly 268435456 bytes), but one more byte fails the total check.
            total += info.Length;
            if (info.Length > MaxFileBytes)
            {
                throw new KdocException(
                    $"Die Datei '{name}' ist {Invariant(info.Length)} Bytes gross; erlaubt sind hoechstens {Invariant(KdocFolder.MaxFileBytes)}.");
            }
            if (total > MaxTotalBytes)
            {
                throw new KdocException(
                    $"Das Dokumentverzeichnis ist groesser als {Invariant(KdocFolder.MaxTotalBytes)} Bytes.");
            }

            // Grundbytes
            byte[] bytes = File.ReadAllBytes(file);

            // The suffix check is ordinal and case-sensitive, so "X.JSON" is stored as a resource,
            // not as text.
            if (name.EndsWith(".json", StringComparison.Ordinal))
            {
                // Ein etwaiges BOM gehoert nicht zum Text des Teils.
                parts.Texts[name] = Utf8NoBom.GetString(bytes).TrimStart('\uFEFF');
            }
            else
            {
                parts.Resources[name] = bytes;
            }
        }

        return parts;
    }

    /// <summary>
    /// Setzt einen Teil-Namen — <c>pages/page-001.json</c>, <c>resources/bild.png</c>
    /// — unter <paramref name="root"/> in einen Pfad um und erzwingt, dass er dort
    /// bleibt.
    /// </summary>
    /// <param name="root">Das Verzeichnis, unter dem der Teil-Name liegen muss.</param>
    /// <param name="partName">Der Teil-Name mit Vorwaertsschraegstrichen.</param>
    /// <exception cref="KdocException">
    /// Der Teil-Name ist nicht zulaessig oder zeigt aus dem Verzeichnis heraus.
    /// </exception>
    public static string ResolveInside(string root, string partName)
    {
        // The name is checked before any path is built. The prefix test below additionally catches
        // what survives normalization by GetFullPath.
        if (!KdocValidator.IsSafeEntryName(partName))
        {
            throw new KdocException(
                $"'{partName}' ist kein zulaessiger Teil-Name: keine absoluten Pfade, kein '..', " +
                "keine Rueckwaertsschraegstriche. Ein solcher Name waere ein Pfadausbruch aus dem Dokumentverzeichnis.");
        }

        string candidate = Path.GetFullPath(Path.Combine(root, partName.Replace('/', Path.DirectorySeparatorChar)));
        // The trailing separator keeps a sibling such as "root-x" from passing as inside "root".
        string prefix = root.EndsWith(Path.DirectorySeparatorChar) ? root : root + Path.DirectorySeparatorChar;

        // The comparison is ordinal, so case must match exactly.
        if (!candidate.StartsWith(prefix, StringComparison.Ordinal))
        {
            throw new KdocException(
                $"'{partName}' zeigt aus dem Dokumentverzeichnis heraus. Ressourcen werden ausschliesslich innerhalb des Dokuments aufgeloest.");
        }

        return candidate;
    }

    private static string Invariant(long value)
    {
        return value.ToString(CultureInfo.InvariantCulture);
    }

    private static readonly System.Text.UTF8Encoding Utf8NoBom = new(false);
}
