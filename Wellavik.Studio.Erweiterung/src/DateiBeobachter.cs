namespace Wellavik.Studio.Erweiterung;

/// <summary>
/// Wacht über Änderungen an Dateien eines Musters in einem Ordner — rekursiv; Änderungsmeldungen werden
/// gebündelt, damit ein Schreiben in Stücken nur einmal meldet.
/// </summary>
public sealed class DateiBeobachter : IDisposable
{
    /// <summary>Legt den Beobachter an; <paramref name="geaendert"/> wird nach der Bündelung gerufen.</summary>
    /// <remarks>
    /// <paramref name="muster"/> sind Suchmuster (<c>*.toml</c>,
    /// <c>Cargo.toml</c>) — mehrere werden als Filter kombiniert.
    /// </remarks>
    public DateiBeobachter(IReadOnlyList<string> muster, Action geaendert, TimeSpan? buendelung = null)
    {
        ArgumentNullException.ThrowIfNull(muster);
        ArgumentNullException.ThrowIfNull(geaendert);
        _muster = muster.ToArray();
        Buendelung = buendelung ?? TimeSpan.FromMilliseconds(500);
        _zeitgeber = new Timer(_ => geaendert(), null, Timeout.Infinite, Timeout.Infinite);
    }

    private readonly string[] _muster;
    private readonly Timer _zeitgeber;
    private FileSystemWatcher? _beobachter;
    private readonly Lock _sperre = new();

    /// <summary>Die Sammelzeit der Meldungen.</summary>
    public TimeSpan Buendelung { get; }

    /// <summary>Der letzte Fehler des Beobachters als Meldung.</summary>
    public string? Fehler { get; private set; }

    /// <summary>Beobachtet den Ordner — <c>null</c> oder nicht vorhanden beendet die Beobachtung.</summary>
    public void Beobachte(string? ordner)
    {
        lock (_sperre)
        {
            _beobachter?.Dispose();
            _beobachter = null;
            Fehler = null;
            if (ordner is null || !Directory.Exists(ordner)) return;
            try
            {
                var beobachter = new FileSystemWatcher(ordner)
                {
                    IncludeSubdirectories = true,
                    NotifyFilter = NotifyFilters.FileName | NotifyFilters.LastWrite,
                };
                foreach (var muster in _muster) beobachter.Filters.Add(muster);
                beobachter.Changed += (_, _) => Plane();
                beobachter.Created += (_, _) => Plane();
                beobachter.Deleted += (_, _) => Plane();
                beobachter.Renamed += (_, _) => Plane();
                _beobachter = beobachter;
                beobachter.EnableRaisingEvents = true;
            }
            catch (Exception e) when (e is IOException or ArgumentException or PlatformNotSupportedException or UnauthorizedAccessException)
            {
                _beobachter?.Dispose();
                _beobachter = null;
                Fehler = $"Änderungen in {ordner} werden nicht beobachtet: {e.Message}";
            }
        }
    }

    public void Dispose()
    {
        lock (_sperre) { _beobachter?.Dispose(); _beobachter = null; }
        _zeitgeber.Dispose();
    }

    private void Plane()
    {
        try { _zeitgeber.Change(Buendelung, Timeout.InfiniteTimeSpan); }
        catch (ObjectDisposedException) { /* der verworfene Zeitgeber antwortet nicht mehr */ }
    }
}
