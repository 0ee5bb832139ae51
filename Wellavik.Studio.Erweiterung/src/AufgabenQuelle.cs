using Wellavik.Studio.Protokoll;

namespace Wellavik.Studio.Erweiterung;

/// <summary>
/// Liefert Aufgaben und Startprofile aus einer Datei im Arbeitsordner: Er liest sie neu ein, sobald sie sich
/// ändert, und schreibt die Fehler der letzten Fassung in einen Ausgabekanal.
/// </summary>
public sealed class AufgabenQuelle<T> : IDisposable where T : class
{
    /// <summary>Wie viele Fehler höchstens als Meldungen erscheinen.</summary>
    public const int MaxFehler = 50;

    /// <param name="lies">Liest die Datei des Arbeitsordners (<c>null</c>, wenn es keine gibt).</param>
    /// <param name="aufgaben">Die Aufgaben der Datei.</param>
    /// <param name="profile">Die Startprofile der Datei.</param>
    /// <param name="fehler">Die Fehler der Datei.</param>
    public AufgabenQuelle(ErweiterungsKontext kontext, string kanal, IReadOnlyList<string> muster,
        Func<string, T?> lies, Func<T, IReadOnlyList<Aufgabe>> aufgaben, Func<T, IReadOnlyList<Startprofil>> profile,
        Func<T, IEnumerable<string>> fehler)
    {
        ArgumentNullException.ThrowIfNull(kontext); ArgumentNullException.ThrowIfNull(aufgaben);
        ArgumentNullException.ThrowIfNull(profile);
        _kontext = kontext; _kanal = kanal;
        _lies = lies ?? throw new ArgumentNullException(nameof(lies));
        _fehler = fehler ?? throw new ArgumentNullException(nameof(fehler));
        _ordner = kontext.Arbeitsordner;
        _beobachter = new DateiBeobachter(muster, Neu);
        kontext.RegistriereAufgaben(_ => Task.FromResult(Stand is { } a ? aufgaben(a) : []));
        kontext.RegistriereStartprofile(_ => Task.FromResult(Stand is { } p ? profile(p) : []));
        kontext.ArbeitsordnerGeaendert += OrdnerGeaendert;
        Beobachte(_ordner);
        Melde();
    }

    /// <summary>Die aktuelle Fassung — gelesen, sobald sie gebraucht wird.</summary>
    public T? Stand
    {
        get { lock (_sperre) return _stand ??= _lies(_ordner); }
    }

    private readonly ErweiterungsKontext _kontext;
    private readonly string _kanal;
    private readonly Func<string, T?> _lies;
    private readonly Func<T, IEnumerable<string>> _fehler;
    private readonly DateiBeobachter _beobachter;
    private string? _ordner;
    private T? _stand;
    private readonly Lock _sperre = new();

    public void Dispose()
    {
        _kontext.ArbeitsordnerGeaendert -= OrdnerGeaendert;
        _beobachter.Dispose();
    }

    private void OrdnerGeaendert(string? ordner)
    {
        lock (_sperre) { _ordner = ordner; _stand = null; }
        Beobachte(ordner);
        Melde();
    }

    private void Neu()
    {
        lock (_sperre) _stand = null;
        Melde();
    }

    private void Melde()
    {
        foreach (var meldung in Stand is { } stand ? _fehler(stand).Take(MaxFehler) : [])
            _kontext.Schreibe(_kanal, $"{meldung}{Environment.NewLine}");
        _kontext.AufgabenGeaendert();
    }

    private void Beobachte(string? ordner)
    {
        _beobachter.Beobachte(ordner);
        if (_beobachter.Fehler is { } fehler) _kontext.Schreibe(_kanal, $"{fehler}{Environment.NewLine}");
    }
}
