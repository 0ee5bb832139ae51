namespace Wellavik.Data.Sqlite.Datei;

/// <summary>Welche Beigaben neben der Datei liegen: Journal, WAL und Shm.</summary>
internal readonly record struct Beigaben(bool Journal, bool Wal, bool Shm)
{
    /// <summary>Alle drei Beigaben: die Annahme, wenn sich nicht nachsehen lässt.</summary>
    internal static Beigaben Alle => new(true, true, true);

    /// <summary>Sieht nach, welche Beigaben neben der Datei unter <paramref name="pfad"/> liegen.</summary>
    internal static Beigaben Von(string pfad)
    {
        // Outside Windows, File.Exists is asked for each exact name. The Windows branch below
        // compares names case-insensitively instead.
        if (!OperatingSystem.IsWindows())
        {
            return new Beigaben(File.Exists(pfad + "-journal"), File.Exists(pfad + "-wal"), File.Exists(pfad + "-shm"));
        }

        // Unter Windows: ein Durchlauf durch das Verzeichnis, die Namen ohne Rücksicht auf
        // Gross- und Kleinschreibung verglichen.
        string? verzeichnis = Path.GetDirectoryName(pfad);
        string name = Path.GetFileName(pfad);
        // The search pattern is the file name plus "-*". Without a directory or a name, or with
        // '*' or '?' in the name, that pattern cannot be built reliably, so all three are assumed
        // present.
        if (string.IsNullOrEmpty(verzeichnis) || name.Length == 0 || name.AsSpan().IndexOfAny('*', '?') >= 0)
        {
            return Alle;
        }

        try
        {
            bool journal = false;
            bool wal = false;
            bool shm = false;
            foreach (string eintrag in Directory.EnumerateFiles(verzeichnis, name + "-*"))
            {
                ReadOnlySpan<char> eintragsname = Path.GetFileName(eintrag.AsSpan());
                // Each entry is checked again against the full name, so that only exact
                // "-journal", "-wal" and "-shm" endings count.
                if (eintragsname.Length > name.Length &&
                    eintragsname.StartsWith(name.AsSpan(), StringComparison.OrdinalIgnoreCase))
                {
                    ReadOnlySpan<char> endung = eintragsname[name.Length..];
                    journal |= endung.Equals("-journal".AsSpan(), StringComparison.OrdinalIgnoreCase);
                    wal |= endung.Equals("-wal".AsSpan(), StringComparison.OrdinalIgnoreCase);
                    shm |= endung.Equals("-shm".AsSpan(), StringComparison.OrdinalIgnoreCase);
                }
            }

            return new Beigaben(journal, wal, shm);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // An unreadable directory counts as having all three, so the caller still has to
            // consider a journal.
            return Alle;
        }
    }
}
