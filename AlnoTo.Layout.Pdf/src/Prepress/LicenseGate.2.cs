namespace AlnoTo.Layout.Pdf.Prepress;

/// <summary>Die noch ausstehende Bestätigung einer Lizenzpflicht.</summary>
public sealed class LicenseAcknowledgmentRequiredException : Exception
{
    /// <summary>Erstellt die Ausnahme für die noch fehlende Bestätigung.</summary>
    public LicenseAcknowledgmentRequiredException(string licenseId, string notice)
        : base(notice)
    {
        LicenseId = licenseId;
        Notice = notice;
    }

    /// <summary>Die unter der Bestätigung geführte LicenseId.</summary>
    public string LicenseId { get; }

    /// <summary>Der anzuzeigende Hinweis.</summary>
    public string Notice { get; }
}

/// <summary>Das geräteweite Merken einer Lizenzbestätigung als Markerdatei je LicenseId.</summary>
public sealed class FileLicenseAcknowledgmentStore : ILicenseAcknowledgmentStore
{
    private readonly string _root;

    /// <summary>Eine Ablage im AppData des betriebssystemüblichen Standorts.</summary>
    public FileLicenseAcknowledgmentStore()
        : this(DefaultRoot())
    {
    }

    /// <summary>Eine Ablage am mitgegebenen Wurzelverzeichnis (vor allem für Tests).</summary>
    public FileLicenseAcknowledgmentStore(string root)
    {
        if (string.IsNullOrWhiteSpace(root))
        {
            throw new ArgumentException("Das Wurzelverzeichnis darf nicht leer sein.", nameof(root));
        }
        _root = root;
    }

    /// <summary>
    /// Das Wurzelverzeichnis: die Umgebungsvariable WELLAVIK_PDFTOOLS_LIZENZEN schlägt alles,
    /// sonst LocalApplicationData/Wellavik.PDFTools/Lizenzen.
    /// </summary>
    public static string DefaultRoot()
    {
        string? fromEnvironment = Environment.GetEnvironmentVariable("WELLAVIK_PDFTOOLS_LIZENZEN");
        // A whitespace-only value is treated as unset.
        if (!string.IsNullOrWhiteSpace(fromEnvironment))
        {
            return fromEnvironment;
        }
        string appData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        // Falls back to the temp folder when no LocalApplicationData path is reported.
        string basePath = string.IsNullOrEmpty(appData) ? Path.GetTempPath() : appData;
        return Path.Combine(basePath, "Wellavik.PDFTools", "Lizenzen");
    }

    /// <inheritdoc />
    public bool IsAcknowledged(string licenseId)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(licenseId);
        // Only the existence of the marker counts; its content is never read.
        return File.Exists(PathFor(licenseId));
    }

    /// <inheritdoc />
    public void Acknowledge(string licenseId)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(licenseId);
        Directory.CreateDirectory(_root);
        // CreateDirectory does nothing if the folder exists, and the marker is overwritten, so
        // repeated acknowledgment is harmless.
        File.WriteAllText(PathFor(licenseId), licenseId);
    }

    /// <summary>
    /// Characters invalid in file names become '_'. Ids differing only in such characters share one
    /// marker file and therefore one acknowledgment.
    /// </summary>
    private string PathFor(string licenseId) => Path.Combine(_root, Sanitize(licenseId) + ".ok");

    private static string Sanitize(string licenseId)
    {
        char[] invalid = Path.GetInvalidFileNameChars();
        char[] chars = licenseId.ToCharArray();
        for (int index = 0; index < chars.Length; index++)
        {
            if (Array.IndexOf(invalid, chars[index]) >= 0)
            {
                chars[index] = '_';
            }
        }
        return new string(chars);
    }
}

/// <summary>Der Hinweis-Pfad eines Messstreifens.</summary>
public static class LicenseGate
{
    /// <summary>Der Hinweistext, sofern der Streifen keinen mitgibt.</summary>
    public const string DefaultNotice =
        "Dieser Messstreifen enthält lizenzpflichtige Norm-Felddaten. Die Verwendung setzt eine " +
        "gültige Lizenz des jeweiligen Rechteinhabers voraus. Bestätige die Lizenzpflicht, um " +
        "fortzufahren — diese Bestätigung wird auf diesem Gerät hinterlegt und der Hinweis erscheint " +
        "nicht erneut.";

    /// <summary>
    /// Erzwingt die Bestätigung, sofern der Streifen lizenzpflichtige Felder führt und noch keine
    /// hinterlegt ist; ohne das Merkmal geschieht nichts.
    /// </summary>
    public static void Ensure(MeasurementStrip strip, ILicenseAcknowledgmentStore? store = null)
    {
        ArgumentNullException.ThrowIfNull(strip);
        // Strips without the flag never touch the store or the file system.
        if (!strip.RequiresLicense)
        {
            return;
        }
        // Checked before any store is touched, so a missing id fails as an argument error.
        if (string.IsNullOrWhiteSpace(strip.LicenseId))
        {
            throw new ArgumentException(
                "Ein lizenzpflichtiger Messstreifen muss eine LicenseId nennen, unter der die Bestätigung pro Gerät hinterlegt wird.",
                nameof(strip));
        }
        // The default store resolves its root, including the environment variable, anew on every
        // call.
        store ??= new FileLicenseAcknowledgmentStore();
        if (!store.IsAcknowledged(strip.LicenseId))
        {
            throw new LicenseAcknowledgmentRequiredException(
                strip.LicenseId,
                strip.LicenseNotice ?? DefaultNotice);
        }
    }
}
