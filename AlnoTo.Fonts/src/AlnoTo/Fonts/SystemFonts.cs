namespace AlnoTo.Fonts;

/// <summary>
/// Discovery of the fonts installed on the host operating system. Listing enumerates the
/// platform's conventional font directories and parses each <c>.ttf</c>/<c>.otf</c> file found to
/// read its family, subfamily and PostScript names.
/// </summary>
public static class SystemFonts {
    private static readonly string[] WeightPostureTokens = ["Bold", "Italic", "Oblique", "Regular", "Semibold", "Heavy", "Black"];

    /// <summary>The fonts installed on the host, found in <see cref="DefaultDirectories"/>, sorted by family then subfamily.</summary>
    public static IReadOnlyList<SystemFont> List() => ListIn(DefaultDirectories());

    /// <summary>
    /// The fonts installed in the given directories. Missing directories and font files that cannot
    /// be read are skipped; files at the same path listed twice appear once.
    /// </summary>
    /// <param name="directories">Directories to enumerate; subdirectories are included.</param>
    public static IReadOnlyList<SystemFont> ListIn(IEnumerable<string> directories) {
        ArgumentNullException.ThrowIfNull(directories);

        var found = new List<SystemFont>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (string directory in directories) {
            // Blank or absent directories are skipped rather than thrown on.
            if (string.IsNullOrWhiteSpace(directory) || !Directory.Exists(directory))
                continue;
            foreach (string path in FontFilesIn(directory)) {
                // Paths are recorded before reading, so overlapping directories, such as a parent
                // and its child, read each file only once. The comparison ignores case, so paths
                // differing only in case also count once.
                if (!seen.Add(path))
                    continue;
                SystemFont? font = TryRead(path);
                if (font is not null)
                    found.Add(font);
            }
        }

        found.Sort(static (a, b) => {
            int byFamily = string.Compare(a.Family, b.Family, StringComparison.OrdinalIgnoreCase);
            return byFamily != 0 ? byFamily : string.Compare(a.Subfamily, b.Subfamily, StringComparison.OrdinalIgnoreCase);
        });
        return found;
    }

    /// <summary>
    /// The installed face of <paramref name="family"/> matching the requested weight and posture:
    /// a subfamily containing "Bold" marks a bold face, one containing "Italic"/"Oblique" an italic
    /// face, and both must equal the request. Among the matching faces the one whose subfamily has
    /// the fewest characters left after removing the weight and posture words wins. Returns
    /// <see langword="null"/> when no face matches.
    /// </summary>
    public static SystemFont? FindFace(IEnumerable<SystemFont> fonts, string family, bool bold, bool italic) {
        ArgumentNullException.ThrowIfNull(fonts);
        ArgumentNullException.ThrowIfNull(family);

        SystemFont? best = null;
        // Starting at int.MaxValue means the first matching face is always taken. The strict < in
        // the comparison keeps the earliest face on ties, so the input order decides between
        // equally short subfamilies.
        int bestExtraLength = int.MaxValue;
        foreach (SystemFont font in fonts) {
            if (!string.Equals(font.Family, family, StringComparison.OrdinalIgnoreCase) || !Matches(font, bold, italic))
                continue;
            string subfamily = font.Subfamily ?? string.Empty;
            // Removing the weight and posture words leaves only the width or other extra words.
            // For example, "Bold Italic" becomes " " and trims to length 0, while "Bold Condensed"
            // leaves "Condensed" with length 9.
            foreach (string token in WeightPostureTokens)
                subfamily = subfamily.Replace(token, string.Empty, StringComparison.OrdinalIgnoreCase);
            int extra = subfamily.Trim().Length; // fewest leftover characters wins: "Bold" beats "Bold Condensed" for a bold request
            if (extra < bestExtraLength) {
                best = font;
                bestExtraLength = extra;
            }
        }

        return best;
    }

    private static bool Matches(SystemFont font, bool bold, bool italic) {
        // A missing subfamily counts as Regular, so that face matches only a request that is
        // neither bold nor italic. Because the check is a substring search, "SemiBold" also counts
        // as bold.
        string subfamily = font.Subfamily ?? "Regular";
        bool isBold = subfamily.Contains("Bold", StringComparison.OrdinalIgnoreCase);
        bool isItalic = subfamily.Contains("Italic", StringComparison.OrdinalIgnoreCase)
            || subfamily.Contains("Oblique", StringComparison.OrdinalIgnoreCase);
        return isBold == bold && isItalic == italic;
    }

    /// <summary>The default per-platform font directories, in discovery order: Windows' <c>Fonts</c> directories, the macOS font trees, and the Linux font directories.</summary>
    public static IReadOnlyList<string> DefaultDirectories() {
        var directories = new List<string>();
        if (OperatingSystem.IsWindows()) {
            string systemDirectory = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
            // An empty result means the folder is unavailable. Combining it anyway would yield a
            // relative "Fonts" path resolved against the working directory.
            if (systemDirectory.Length > 0)
                directories.Add(Path.Combine(systemDirectory, "Fonts"));
            string roaming = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            if (roaming.Length > 0)
                directories.Add(Path.Combine(roaming, "Microsoft", "Windows", "Fonts"));
        } else if (OperatingSystem.IsMacOS()) {
            string home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            directories.Add("/System/Library/Fonts");
            directories.Add("/Library/Fonts");
            if (home.Length > 0)
                directories.Add(Path.Combine(home, "Library", "Fonts"));
        } else {
            // Every platform that is neither Windows nor macOS gets the Linux directories.
            string home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            directories.Add("/usr/share/fonts");
            directories.Add("/usr/local/share/fonts");
            if (home.Length > 0) {
                directories.Add(Path.Combine(home, ".fonts"));
                directories.Add(Path.Combine(home, ".local", "share", "fonts"));
            }
        }

        return directories;
    }

    private static IEnumerable<string> FontFilesIn(string directory) {
        try {
            // Filtering with Path.GetExtension ignoring case accepts ".TTF" and ".otf" alike,
            // whatever case rules the platform applies to search patterns.
            return Directory.EnumerateFiles(directory, "*", new EnumerationOptions { RecurseSubdirectories = true, IgnoreInaccessible = true, AttributesToSkip = 0 })
                .Where(static path => {
                    string extension = Path.GetExtension(path);
                    return extension.Equals(".ttf", StringComparison.OrdinalIgnoreCase) || extension.Equals(".otf", StringComparison.OrdinalIgnoreCase);
                });
        } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Security.SecurityException) {
            return []; // a protected directory (system folders can deny enumeration) contributes nothing
        }
    }

    private static SystemFont? TryRead(string path) {
        // Only I/O, access, and invalid or unsupported data errors turn into a skipped file. Any
        // other exception propagates out of the listing.
        try {
            var font = TrueTypeFont.Parse(File.ReadAllBytes(path));
            string? family = font.FamilyName;
            if (string.IsNullOrEmpty(family))
                return null; // a face must name its family to be addressable at all

            return new SystemFont(family, font.SubfamilyName, font.PostScriptName, path);
        } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Security.SecurityException or InvalidDataException or NotSupportedException) {
            return null;
        }
    }
}
