using System.Diagnostics;

namespace Wellavik.Data.Sqlite.Datei;

/// <summary>
/// Der Zugang zu einer Datei: die Datei geöffnet, und Momentaufnahmen — ein Kopf, das WAL
/// und dessen Index —, über die die Lese- und die Schreibtransaktion zugreifen.
/// </summary>
internal sealed class Dateizugang : IDisposable
{
    /// <summary>Die Frist, in der eine Momentaufnahme gelingen muss.</summary>
    internal static readonly TimeSpan Vorgabefrist = TimeSpan.FromSeconds(30);

    /// <summary>Wie lange sich ein Journal als unverändert erweisen muss, damit es beim Ablauf
    /// der Frist als heisses Journal gemeldet wird und nicht als belegte Datei.</summary>
    internal static readonly TimeSpan Mindestbeobachtung = TimeSpan.FromSeconds(1);

    /// <summary>
    /// Owned by this object: it is disposed in Dispose, or in Oeffne when opening fails.
    /// </summary>
    private readonly IRohdatei _datei;

    /// <summary>Die Momentaufnahme, die <c>Seiten</c> liefert: bei einem Zugang ohne Pfad die
    /// aus <c>Oeffne</c>, sonst beim ersten Zugriff genommen.</summary>
    private Momentaufnahme? _pruefstand;

    /// <summary>
    /// Kopf is set only by Oeffne, so every instance comes from there.
    /// </summary>
    private Dateizugang(IRohdatei datei, string? pfad)
    {
        _datei = datei;
        Pfad = pfad;
    }

    /// <summary>Der Dateikopf nach der Momentaufnahme, mit der die Datei geöffnet wurde.</summary>
    internal Dateikopf Kopf { get; private set; } = null!;

    /// <summary>
    /// Der Leser, den die Momentaufnahme führt; fehlt sie, wird sie hier genommen.
    /// </summary>
    internal Seitenleser Seiten => (_pruefstand ??= NimmMomentaufnahme(Vorgabefrist, CancellationToken.None)).Seiten;

    /// <summary>Der volle Pfad der Datei; <c>null</c> bei einem Zugang über eine fremde Hand:
    /// dann wird kein Journal nachgeschlagen.</summary>
    internal string? Pfad { get; }

    /// <summary>Der Schemacookie, bei dem das Schema im Speicher gilt; <c>null</c>, solange
    /// keines gilt.</summary>
    internal uint? GeladenerSchemaCookie { get; private set; }

    /// <summary>
    /// Öffnet eine Datei über ihren Pfad und liest ihren Kopf aus einer ersten Momentaufnahme.
    /// </summary>
    internal static Dateizugang Oeffne(string pfad) => Oeffne(pfad, Vorgabefrist);

    /// <summary>
    /// The full path is the base for the "-journal", "-wal" and "-shm" names. A path that cannot be
    /// resolved is reported as CANTOPEN.
    /// </summary>
    internal static Dateizugang Oeffne(string pfad, TimeSpan frist)
    {
        string vollerPfad;
        try
        {
            vollerPfad = Path.GetFullPath(pfad);
        }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException)
        {
            throw new SqliteException("Die Datei kann nicht geöffnet werden: " + ex.Message, Sqlitecode.Cantopen, ex);
        }

        return Oeffne(Dateihandle.Oeffne(vollerPfad), vollerPfad, frist);
    }

    /// <summary>Öffnet einen Zugang über eine fremde Hand, ohne Pfad und ohne Journal.</summary>
    internal static Dateizugang Oeffne(IRohdatei datei) => Oeffne(datei, null, Vorgabefrist);

    private static Dateizugang Oeffne(IRohdatei datei, string? pfad, TimeSpan frist)
    {
        Dateizugang zugang = new(datei, pfad);

        // Until the access object is returned, nobody else owns the file. On any failure it is
        // disposed here before rethrowing.
        try
        {
            Momentaufnahme aufnahme = zugang.NimmMomentaufnahme(frist, CancellationToken.None);
            zugang.Kopf = aufnahme.Kopf;

            // With a path, Seiten takes a fresh snapshot on first access. Without one, the
            // snapshot that was read stays in use.
            if (pfad is null)
            {
                // Über der Hand eines anderen bleibt die Momentaufnahme.
                zugang._pruefstand = aufnahme;
            }
            else
            {
                // Mit Pfad diente die erste Momentaufnahme nur dem Kopf.
                aufnahme.Dispose();
            }

            return zugang;
        }
        catch
        {
            datei.Dispose();
            throw;
        }
    }

    /// <summary>Beginnt eine Lesetransaktion auf diesem Zugang.</summary>
    internal Lesetransaktion BeginneLesen(TimeSpan frist, CancellationToken abbruch = default) =>
        new(this, frist, abbruch);

    /// <summary>Merkt sich den Schemacookie, zu dem das geladene Schema gilt.</summary>
    internal void MerkeSchema(uint cookie) => GeladenerSchemaCookie = cookie;

    /// <summary>
    /// Nimmt die Momentaufnahme: Kopf, WAL und dessen Index. Liegt ein heisses Journal neben der
    /// Datei, wird bis zum Ablauf der Frist gewartet.
    /// </summary>
    internal Momentaufnahme NimmMomentaufnahme(TimeSpan frist, CancellationToken abbruch)
    {
        // Ohne Pfad gibt es kein Journal nachzuschlagen.
        if (Pfad is null)
        {
            // Without a path, no companion files are looked up, so null is passed in their place.
            return Momentaufnahme.Nimm(_datei, null, null);
        }

        string journal = Pfad + "-journal";

        Stopwatch zeit = Stopwatch.StartNew();
        Journalzustand? heiss = null;
        TimeSpan vonHeiss = TimeSpan.Zero;
        while (true)
        {
            Beigaben beigaben = Beigaben.Von(Pfad);
            // The journal is read only when the directory listing shows one.
            Journalzustand journalzustand = beigaben.Journal ? Journalzustand.Lies(journal) : Journalzustand.Keins;
            if (!journalzustand.Heiss)
            {
                return Momentaufnahme.Nimm(_datei, Pfad, beigaben);
            }

            // Each change in the journal state restarts its observation time. On the first hot
            // round, heiss is still null.
            if (heiss is null || journalzustand != heiss.Value)
            {
                heiss = journalzustand;
                vonHeiss = zeit.Elapsed;
            }

            // The deadline is checked only after a look. Even a zero frist looks once and returns
            // if no hot journal is found. A journal unchanged for at least Mindestbeobachtung is
            // reported as READONLY with an extended code; otherwise BUSY is reported. With frist
            // 30 s and the last change at 29.5 s, the result is BUSY.
            if (zeit.Elapsed >= frist)
            {
                // Ein Journal, das sich lange genug nicht regt, gehört zu einer abgebrochenen
                // Schreibtransaktion; eines, das sich eben noch änderte, zu einem Schreiber.
                throw zeit.Elapsed - vonHeiss >= Mindestbeobachtung
                    ? new SqliteException(
                        "Die Datei hat ein heisses Journal (abgebrochene Schreibtransaktion). " +
                        "Erst mit SQLite öffnen, damit es zurückgerollt wird.",
                        Sqlitecode.Readonly,
                        Sqlitecode.Readonly | (3 << 8))
                    : new SqliteException(
                        "Neben der Datei liegt ein Journal: entweder schreibt ein anderer Prozess gerade " +
                        "(Schreiber), oder es ist ein heisses Journal einer abgebrochenen Schreibtransaktion. " +
                        "Die Frist ist abgelaufen.",
                        Sqlitecode.Busy,
                        Sqlitecode.Busy);
            }

            // Cancellation is checked only between looks. A look that finds no hot journal returns
            // even if cancellation was requested.
            if (abbruch.IsCancellationRequested)
            {
                throw new SqliteException("Abgebrochen.", Sqlitecode.Interrupt);
            }

            // Kurz warten, dann neu nachsehen.
            Thread.Sleep(2);
        }
    }

    /// <summary>
    /// The snapshot is disposed before the file it reads from.
    /// </summary>
    public void Dispose()
    {
        _pruefstand?.Dispose();
        _datei.Dispose();
    }
}
