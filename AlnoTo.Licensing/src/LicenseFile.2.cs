using System.Linq;

namespace AlnoTo.Licensing;

/// <summary>
/// Sucht Lizenzdateien an bekannten Orten und liefert alle gueltigen
/// Lizenzen daraus; Dateien ueber <see cref="MaxBytes" /> werden nicht
/// gelesen.
/// </summary>
public static class LicenseFile
{
    /// <summary>Umgebungsvariable mit dem vollen Pfad einer Lizenzdatei.</summary>
    public const string PathEnvironmentVariable = "WELLAVIK_LICENSE";

    /// <summary>Dateiname der Lizenzdatei unter LocalAppData\Wellavik.</summary>
    public const string DefaultFileName = "lizenz.kpl";

    /// <summary>Umgebungsvariable des Vorgaengers mit dem Pfad einer Lizenzdatei.</summary>
    public const string LegacyPdfToolsVariable = "WELLAVIK_PDFTOOLS_LICENSE";

    /// <summary>Groesste eingelesene Lizenzdatei (1 MiB).</summary>
    public const int MaxBytes = 1024 * 1024;

    /// <summary>
    /// Pfadkandidaten in dieser Reihenfolge: ${WELLAVIK_LICENSE},
    /// LocalAppData\Wellavik\lizenz.kpl, ${WELLAVIK_PDFTOOLS_LICENSE},
    /// LocalAppData\Wellavik.PDFTools\wellavik-pdftools.license. Leere Angaben und
    /// Doppelnennungen (ohne Gross-/Kleinschreibung) entfallen.
    /// </summary>
    public static IReadOnlyList<string> CandidatePaths()
    {
        // The order sets the search order. The first mention of a path wins its place, and later
        // duplicates that differ only in case are dropped.
        List<string> orte = [];
        Ap(Environment.GetEnvironmentVariable(PathEnvironmentVariable), orte);
        // GetFolderPath can return an empty string when the folder is not available. In that case
        // both LocalAppData candidates are skipped.
        string? dataDir =
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        if (!string.IsNullOrEmpty(dataDir))
        {
            Ap(Path.Combine(dataDir, "Wellavik", DefaultFileName), orte);
        }
        Ap(Environment.GetEnvironmentVariable(LegacyPdfToolsVariable), orte);
        if (!string.IsNullOrEmpty(dataDir))
        {
            Ap(Path.Combine(dataDir, "Wellavik.PDFTools", "wellavik-pdftools.license"), orte);
        }
        return orte;
    }

    /// <summary>
    /// Alle gueltigen Lizenzen aus den Pfadkandidaten, geprueft gegen das
    /// heutige Datum und die Rechnerkennung.
    /// </summary>
    public static IReadOnlyList<LicenseToken> LoadValidTokens()
    {
        // Every candidate file is read, and the valid tokens from all of them are collected, not
        // only those from the first hit. The date is today's local date.
        return ReadValidTokens(CandidatePaths().Select(LiesText),
            DateOnly.FromDateTime(DateTime.Now),
            MachineFingerprint.Current());
    }

    /// <summary>
    /// Zeilenweise Pruefung der Inhalte: jede Zeile mit KPL1- oder
    /// KPL2-Praefix wird verifiziert, alle anderen werden uebersprungen.
    /// </summary>
    public static IReadOnlyList<LicenseToken> ReadValidTokens(IEnumerable<string?> contents,
        DateOnly today, string? machineId)
    {
        // This overload passes the built-in root fingerprint to KPL2 checks. The other overload
        // takes it as an argument.
        return ReadValidTokens(contents, today, machineId,
            "68F0091C3E0CAA66C2A8479233A35055333645733EAD5F8830BD909E9C60D843");
    }

    /// <summary>Wie oben, mit vorgegebenem SHA-256-Fingerabdruck der Wurzel.</summary>
    public static IReadOnlyList<LicenseToken> ReadValidTokens(IEnumerable<string?> contents,
        DateOnly today, string? machineId, string rootSha256)
    {
        // A null sequence throws. Null entries, such as unreadable files, are skipped.
        ArgumentNullException.ThrowIfNull(contents);
        List<LicenseToken> tokens = [];
        foreach (string? inhalt in contents)
        {
            if (inhalt is null)
            {
                continue;
            }
            foreach (string zeile in inhalt.Split('\n'))
            {
                // Trim also removes the '\r' left over from CRLF line ends. The prefix includes
                // the '.', so "KPL1x" does not match.
                string token = zeile.Trim();
                bool kpl2 = token.StartsWith(LicenseCodec.Kpl2Prefix + ".",
                    StringComparison.Ordinal);
                if (!kpl2 && !token.StartsWith(LicenseCodec.TokenPrefix + ".",
                        StringComparison.Ordinal))
                {
                    continue; // kein KPL-Token
                }
                LicenseValidation bewertung = kpl2
                    ? LicenseVerifier.VerifyKpl2(token, rootSha256, today, machineId)
                    : LicenseVerifier.Verify(token, today, machineId);
                // A failed check only drops that line. Other lines and files are still read.
                if (bewertung is not { Valid: true })
                {
                    continue; // leise, Fehler nie fatal
                }
                if (bewertung.Token is { } lizenz)
                {
                    tokens.Add(lizenz);
                }
            }
        }
        return tokens;
    }

    /// <summary>
    /// Liest die Datei, sofern sie existiert und nicht groesser als
    /// <see cref="MaxBytes" /> ist; sonst oder bei Zugriffsfehlern null.
    /// </summary>
    private static string? LiesText(string pfad)
    {
        try
        {
            FileInfo fi = new(pfad);
            // Size is checked before reading, so a file over 1 MiB is never loaded into memory.
            return fi.Exists && fi.Length <= MaxBytes
                ? File.ReadAllText(pfad)
                : null;
        }
        catch (Exception exception) when (
            exception is IOException or UnauthorizedAccessException
            or ArgumentException or NotSupportedException)
        {
            return null;
        }
    }

    /// <summary>
    /// Whitespace-only paths count as empty.
    /// </summary>
    private static void Ap(string? pfad, List<string> orte)
    {
        // Leere Pfade und Doppelnennungen (ohne Gross-/Kleinschreibung) auslassen.
        if (string.IsNullOrWhiteSpace(pfad))
        {
            return;
        }
        if (orte.Contains(pfad, StringComparer.OrdinalIgnoreCase))
        {
            return;
        }
        orte.Add(pfad);
    }
}
