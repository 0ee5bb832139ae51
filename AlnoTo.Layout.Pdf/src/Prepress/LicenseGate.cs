using System;

namespace AlnoTo.Layout.Pdf.Prepress;

/// <summary>
/// Wird ausgelöst, wenn ein Messstreifen lizenzpflichtige Norm-Felddaten einbindet, der Nutzer
/// die Lizenzpflicht aber noch nicht bestätigt hat (siehe <see cref="LicenseGate.Ensure"/>).
/// </summary>
public sealed class LicenseAcknowledgmentRequiredException : Exception
{
    /// <summary>Kennung der noch nicht bestätigten Lizenz.</summary>
    public string LicenseId { get; }

    /// <summary>Der anzuzeigende Hinweis — der am <see cref="MeasurementStrip"/> hinterlegte oder der Standardhinweis.</summary>
    public string Notice { get; }

    /// <summary>
    /// The notice doubles as the exception message, so logs show the same text the UI has to
    /// display.
    /// </summary>
    public LicenseAcknowledgmentRequiredException(string licenseId, string notice) : base(notice)
    {
        this.LicenseId = licenseId;
        this.Notice = notice;
    }
}

/// <summary>
/// Legt die Bestätigungen als je eine Datei unter einem Stammverzeichnis ab.
/// </summary>
public sealed class FileLicenseAcknowledgmentStore : ILicenseAcknowledgmentStore
{
    private readonly string root;

    public FileLicenseAcknowledgmentStore() : this(DefaultRoot())
    {
    }

    public FileLicenseAcknowledgmentStore(string root)
    {
        // Only the path is stored; the directory is created on the first Acknowledge. Until then a
        // missing root simply reads as nothing acknowledged.
        if (string.IsNullOrWhiteSpace(root))
        {
            throw new ArgumentException("Das Stammverzeichnis der Lizenzbestätigungen darf nicht leer sein.", nameof(root));
        }

        this.root = root;
    }

    /// <summary>
    /// Benutzerweites Stammverzeichnis: das Verzeichnis aus <c>WELLAVIK_HOME</c>, sonst
    /// <c>wellavik/license-acknowledgments</c> unter den lokalen Anwendungsdaten (ersatzweise
    /// unter dem temporären Verzeichnis).
    /// </summary>
    public static string DefaultRoot()
    {
        // The variable's value is used as the root as is, with no wellavik/license-acknowledgments
        // appended. A blank value falls through to the default.
        string? overridden = Environment.GetEnvironmentVariable("WELLAVIK_HOME");

        if (!string.IsNullOrWhiteSpace(overridden))
        {
            return overridden;
        }

        // GetFolderPath returns an empty string when the folder is unavailable, hence the
        // temp-directory fallback.
        string home = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);

        return System.IO.Path.Combine(
            string.IsNullOrEmpty(home) ? System.IO.Path.GetTempPath() : home,
            "wellavik",
            "license-acknowledgments");
    }

    public bool IsAcknowledged(string licenseId)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(licenseId);
        // Only the file's existence counts; its content is never read.
        return System.IO.File.Exists(this.PathFor(licenseId));
    }

    public void Acknowledge(string licenseId)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(licenseId);
        // Creating an existing directory does nothing and WriteAllText overwrites, so
        // acknowledging the same id again still leaves one file.
        System.IO.Directory.CreateDirectory(this.root);

        // Die Datei trägt die Kennung; der Dateiname ist die dateisystemtaugliche Form der Kennung.
        System.IO.File.WriteAllText(this.PathFor(licenseId), licenseId);
    }

    private string PathFor(string licenseId) =>
        System.IO.Path.Combine(this.root, FileNameFor(licenseId) + ".license");

    /// <summary>
    /// Every invalid file-name character becomes '_', so ids differing only in such characters
    /// share one file and count as one acknowledgment. The invalid set depends on the platform.
    /// </summary>
    private static string FileNameFor(string licenseId)
    {
        char[] invalid = System.IO.Path.GetInvalidFileNameChars();
        char[] characters = licenseId.ToCharArray();

        for (int i = 0; i < characters.Length; i++)
        {
            if (Array.IndexOf(invalid, characters[i]) >= 0)
            {
                characters[i] = '_';
            }
        }

        return new string(characters);
    }
}

/// <summary>
/// Stellt sicher, dass der Nutzer die in einem <see cref="MeasurementStrip"/> hinterlegte
/// Lizenzpflicht bestätigt hat, bevor die Norm-Felddaten des Messstreifens auf einen Druckbogen
/// kommen.
/// </summary>
public static class LicenseGate
{
    /// <summary>
    /// Standardhinweis, wenn der Messstreifen keinen eigenen Lizenzhinweis nennt.
    /// </summary>
    public const string DefaultNotice =
        "Dieser Messstreifen enthält lizenzpflichtige Norm-Felddaten. Die Verwendung setzt " +
        "eine gültige Lizenz des jeweiligen Rechteinhabers voraus. Bestätige die Lizenzpflicht, " +
        "um fortzufahren — diese Bestätigung wird auf diesem Gerät hinterlegt und der Hinweis " +
        "erscheint nicht erneut.";

    /// <summary>
    /// Prüft die Lizenzpflicht des Messstreifens gegen den Speicher. Ohne Lizenzpflicht des
    /// Streifens greift die Prüfung nicht; ohne angegebenen Speicher wird der
    /// <see cref="FileLicenseAcknowledgmentStore"/> unter dem Standardstammverzeichnis verwendet.
    /// </summary>
    /// <exception cref="LicenseAcknowledgmentRequiredException">
    /// Wenn die Lizenzpflicht des Messstreifens noch nicht bestätigt ist; die Exception trägt die
    /// Lizenzkennung und den Hinweis, die die Bedienoberfläche anzeigen muss.
    /// </exception>
    public static void Ensure(MeasurementStrip strip, ILicenseAcknowledgmentStore? store = null)
    {
        ArgumentNullException.ThrowIfNull(strip);

        // A strip without the obligation passes even when LicenseId is empty.
        if (!strip.RequiresLicense)
        {
            return;
        }

        if (string.IsNullOrWhiteSpace(strip.LicenseId))
        {
            throw new ArgumentException(
                "Der Messstreifen verlangt eine Lizenz, nennt aber keine Lizenzkennung " +
                $"({nameof(MeasurementStrip.LicenseId)}).",
                nameof(strip));
        }

        // A fresh store under DefaultRoot is created on each call, so WELLAVIK_HOME is read at
        // every check.
        store ??= new FileLicenseAcknowledgmentStore();

        // Ensure only checks. Recording the user's confirmation takes a separate Acknowledge call,
        // after which the same id passes on this device.
        if (!store.IsAcknowledged(strip.LicenseId))
        {
            throw new LicenseAcknowledgmentRequiredException(strip.LicenseId, strip.LicenseNotice ?? DefaultNotice);
        }
    }
}
