namespace Wellavik.Data.Sqlite.Datei;

using System.Diagnostics;

/// <summary>
/// Die Klammer um ein Kommando im Momentaufnahme-Modell: die Sicht wird gehalten,
/// nicht jede Seite neu geholt. Ändert sich die Datei, wird eine neue Sicht
/// aufgesetzt, solange noch keine Zeile geliefert wurde; sonst gilt die Änderung
/// als Fehler. Die Erneuerung ist nach Versuchen und Frist begrenzt.
/// </summary>
internal sealed class Lesetransaktion : IDisposable
{
    internal const int HoechstVersuche = 3;
    private readonly Dateizugang _zugang;
    private readonly TimeSpan _frist;
    private readonly CancellationToken _abbruch;
    private Momentaufnahme _stand;
    /// <summary>
    /// Started at construction, so the deadline covers the first snapshot and every renewal.
    /// </summary>
    private readonly Stopwatch _uhr = Stopwatch.StartNew();

    internal Lesetransaktion(Dateizugang zugang, TimeSpan frist, CancellationToken abbruch)
    {
        _zugang = zugang;
        _frist = frist;
        _abbruch = abbruch;
        _stand = zugang.NimmMomentaufnahme(frist, abbruch);
    }

    internal Seitenleser Seiten => _stand.Seiten;

    internal Dateikopf Kopf => _stand.Kopf;

    /// <summary>
    /// Ob der Schema-Cookie im Kopf vom geladenen abweicht; ist keiner geladen,
    /// gilt das Schema als geändert.
    /// </summary>
    internal bool SchemaGeaendert
    {
        get
        {
            var geladen = _zugang.GeladenerSchemaCookie;
            return geladen != Kopf.SchemaCookie;
        }
    }

    /// <summary>Eine Zeile ist dem Aufrufer schon geliefert worden.</summary>
    internal bool ZeilenGeliefert { get; set; }

    internal int Versuche { get; private set; }

    internal bool Unveraendert => _stand.Unveraendert();

    /// <summary>Prüft vor dem ersten Ergebnis die Sicht und erneuert bei ihrer Änderung.</summary>
    internal void PruefeVorErgebnis()
    {
        if (_stand.Unveraendert())
            return;
        // Rows already handed out belong to the old view; renewing would mix two file states.
        if (ZeilenGeliefert)
            throw Dateifehler.Geaendert();
        Erneuere();
    }

    /// <summary>Schlusskontrolle nach dem Ergebnis: eine geänderte Sicht wird als Fehler gemeldet.</summary>
    internal void PruefeNachErgebnis()
    {
        if (!_stand.Unveraendert())
            throw Dateifehler.Geaendert();
    }

    /// <summary>
    /// Führt eine Leseoperation aus und entscheidet erst danach über ihr
    /// Ergebnis: bleibt die Sicht unverändert, gilt das Ergebnis oder der
    /// Fehler der Operation; ändert sie sich, wird erneuert oder die Änderung
    /// gemeldet.
    /// </summary>
    internal T Lies<T>(Func<Seitenleser, T> lesen)
    {
        PruefeVorErgebnis();
        while (true)
        {
            // An exception from `lesen` is held back, because reading a changing file can fail
            // spuriously. It is rethrown with its original stack only if the view stayed
            // unchanged.
            T ergebnis = default!;
            System.Runtime.ExceptionServices.ExceptionDispatchInfo? fehler = null;
            try
            {
                ergebnis = lesen(Seiten);
            }
            catch (SqliteException ex)
            {
                fehler = System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(ex);
            }
            if (_stand.Unveraendert())
            {
                fehler?.Throw();
                return ergebnis;
            }
            if (ZeilenGeliefert)
                throw Dateifehler.Geaendert();
            Erneuere();
        }
    }

    public void Dispose()
        => _stand.Dispose();

    private void Erneuere()
    {
        Versuche++;
        // Counts across the whole transaction: with 3 allowed, the fourth renewal throws.
        if (Versuche > HoechstVersuche || _uhr.Elapsed >= _frist)
            throw Dateifehler.Geaendert();
        // Ein kurzer, mit jedem Versuch wachsender Versatz: ein Schreiber, der
        // gerade den Kopf dreht, soll die Wiederholung sehen, nicht erwischen.
        var versatz = TimeSpan.FromMilliseconds(5 * Versuche);
        var rest = _frist - _uhr.Elapsed;
        if (rest > TimeSpan.Zero)
            Thread.Sleep(versatz < rest ? versatz : rest);
        // The new snapshot is taken before the old one is released, so if taking it throws,
        // `_stand` still holds a live snapshot for Dispose.
        var neu = _zugang.NimmMomentaufnahme(_frist - _uhr.Elapsed, _abbruch);
        _stand.Dispose();
        _stand = neu;
    }
}
