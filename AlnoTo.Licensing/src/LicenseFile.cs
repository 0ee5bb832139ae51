namespace AlnoTo.Licensing;

/// <summary>Lookup of the licence file. The candidates are checked in this order: the
/// environment-variable path, a fixed per-user application directory, the legacy
/// environment-variable path, and then the legacy per-user directory. Unreadable or oversized
/// candidates are skipped silently.</summary>
public static class LicenseFile
{
    public const string PathEnvironmentVariable = "WELLAVIK_LICENSE";

    public const string DefaultFileName = "lizenz.kpl";

    /// <summary>Legacy environment variable, still read after the current locations.</summary>
    public const string LegacyPdfToolsVariable = "WELLAVIK_PDFTOOLS_LICENSE";

    /// <summary>Hard ceiling for a candidate licence file; larger files are skipped.</summary>
    public const int MaxBytes = 1024 * 1024;

    /// <summary>All candidate paths in priority order, de-duplicated (existing or not).</summary>
    public static IReadOnlyList<string> CandidatePaths()
    {
        var candidates = new List<string>();
        // The order of the Add calls is the priority order. A path that is already listed,
        // compared case-insensitively, keeps its earlier position.
        Add(Environment.GetEnvironmentVariable(PathEnvironmentVariable), ref candidates);
        // GetFolderPath can return an empty string when the folder is unavailable. Both per-user
        // candidates are then left out.
        string? directory = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        if (!string.IsNullOrEmpty(directory))
        {
            Add(Path.Combine(directory, "Wellavik", "WellavikPdf", DefaultFileName), ref candidates);
        }
        Add(Environment.GetEnvironmentVariable(LegacyPdfToolsVariable), ref candidates);
        if (!string.IsNullOrEmpty(directory))
        {
            Add(Path.Combine(directory, "WellavikPdfTools", DefaultFileName), ref candidates);
        }
        return candidates;
    }

    /// <summary>Every valid token from the candidate files, checked against the current local date
    /// and the current machine fingerprint. Lines without a token prefix are skipped, and a file
    /// may hold several tokens.</summary>
    public static IReadOnlyList<LicenseToken> LoadValidTokens() =>
        ReadValidTokens(CandidatePaths().Select(ReadBounded), DateOnly.FromDateTime(DateTime.Now), MachineFingerprint.Current());

    /// <summary>
    /// Pure core of <see cref="LoadValidTokens"/>: all valid tokens from the given contents.
    /// Lines starting with <see cref="LicenseCodec.TokenPrefix"/> or <see cref="LicenseCodec.Kpl2Prefix"/>
    /// are verified.
    /// </summary>
    public static IReadOnlyList<LicenseToken> ReadValidTokens(
        IEnumerable<string?> contents,
        DateOnly today,
        string machineId)
    {
        // Without an explicit pin, KPL2 tokens are checked against the built-in TrustStore root.
        return ReadValidTokens(contents, today, machineId, TrustStore.RootSha256);
    }

    /// <summary>Pure core with an explicit root pin.</summary>
    public static IReadOnlyList<LicenseToken> ReadValidTokens(
        IEnumerable<string?> contents,
        DateOnly today,
        string machineId,
        string rootSha256)
    {
        ArgumentNullException.ThrowIfNull(contents);
        var tokens = new List<LicenseToken>();
        foreach (string? content in contents)
        {
            if (content == null)
            {
                continue;
            }
            // CRLF tolerated — Trim removes the stray '\r'
            foreach (string rawLine in content.Split('\n'))
            {
                // Trimming also accepts leading and trailing spaces around a token.
                string line = rawLine.Trim();
                bool v2 = line.StartsWith(LicenseCodec.Kpl2Prefix, StringComparison.Ordinal);
                if (!v2 && !line.StartsWith(LicenseCodec.TokenPrefix, StringComparison.Ordinal))
                {
                    continue;
                }
                // Only KPL2 tokens take the root pin. KPL1 tokens are verified without one.
                LicenseValidation result = v2
                    ? LicenseVerifier.VerifyKpl2(line, rootSha256, today, machineId)
                    : LicenseVerifier.Verify(line, today, machineId);
                // Tokens that fail verification are dropped without reporting. The same token
                // found in two files is added twice.
                if (result is { Valid: true, Token: { } token })
                {
                    tokens.Add(token);
                }
            }
        }
        return tokens;
    }

    private static string? ReadBounded(string path)
    {
        try
        {
            var info = new FileInfo(path);
            // Missing or oversized files return null, which the loader skips like an absent file.
            return info.Exists && info.Length <= MaxBytes ? File.ReadAllText(path) : null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
            return null; // unreadable/racing/locked candidate — treated as absent
        }
    }

    private static void Add(string? path, ref List<string> list)
    {
        if (!string.IsNullOrWhiteSpace(path) && !list.Contains(path, StringComparer.OrdinalIgnoreCase))
        {
            list.Add(path);
        }
    }
}
