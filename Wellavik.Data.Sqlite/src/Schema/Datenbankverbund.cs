using Wellavik.Data.Sqlite.Datei;
using Wellavik.Data.Sqlite.Sql;

namespace Wellavik.Data.Sqlite.Schema;

/// <summary>
/// Die Dateien einer Verbindung: die Hauptdatei <c>main</c> und die mit <c>ATTACH</c> angehängten,
/// je mit dem zuletzt geladenen Schemakatalog.
/// </summary>
internal sealed class Datenbankverbund : IDisposable
{
    private readonly List<Eintrag> _dateien = [];

    private Datenbankverbund(Dateizugang haupt)
    {
        _dateien.Add(new Eintrag("main", haupt));
    }

    /// <summary>Der leere Katalog des Schemas <c>temp</c>: der Treiber legt keine Tabellen an.</summary>
    internal static Schemakatalog Tempkatalog { get; } = Schemakatalog.Leer("temp");

    /// <summary>Die Frist, in der eine Momentaufnahme gelingen muss.</summary>
    internal TimeSpan Frist { get; set; } = Dateizugang.Vorgabefrist;

    /// <summary>Wird beim Freigeben statt des Schliessens gerufen (der Pool nimmt den Verbund zurück).</summary>
    internal Action<Datenbankverbund>? Rueckgabe { get; set; }

    /// <summary>Die Schemanamen mit dem Pfad ihrer Datei: <c>main</c> zuerst, dann die angehängten.</summary>
    internal IEnumerable<(string Name, string? Pfad)> Dateien => _dateien.Select(d => (d.Name, d.Zugang.Pfad));

    /// <summary>Ein Verbund über der geöffneten Hauptdatei.</summary>
    internal static Datenbankverbund Oeffne(Dateizugang haupt) => new(haupt);

    /// <summary>Beginnt einen Lesestand über allen Dateien des Verbunds.</summary>
    internal Lesestand BeginneLesestand(CancellationToken abbruch) => new(this, abbruch);

    /// <summary>Liest einmal aus der Datei des Schemas, mit ihrem aktuellen Katalog.</summary>
    internal T Lies<T>(string schema, Func<Seitenleser, Schemakatalog, T> lesen)
    {
        Eintrag d = Finde(schema);
        using Lesetransaktion t = d.Zugang.BeginneLesen(Frist);
        return t.Lies(seiten => lesen(seiten, d.Katalog(t)));
    }

    /// <summary>Der aktuelle Schemakatalog des Schemas.</summary>
    internal Schemakatalog Katalog(string name)
        => Namen.Gleich(name, "temp") ? Tempkatalog : Lies(name, (_, katalog) => katalog);

    /// <summary>Ein Pragma über diesem Verbund.</summary>
    internal Pragmaergebnis Pragma(string name, string? arg, string? arg2) => Ausfuehrer.Pragma(this, name, arg, arg2);

    /// <summary>Hängt die Datei unter dem Schemanamen an (<c>ATTACH</c>).</summary>
    internal void Haenge(string name, string pfad)
    {
        if (Namen.Gleich(name, "main") || Namen.Gleich(name, "temp") || _dateien.Exists(d => Namen.Gleich(d.Name, name)))
            throw new SqliteException("Die Datenbank " + name + " ist schon in Gebrauch.", Sqlitecode.Error);
        if (_dateien.Count > 10)
            throw new SqliteException("Zu viele angehängte Datenbanken (höchstens 10).", Sqlitecode.Error);
        string voll = SqliteConnection.PruefePfad(pfad);
        Dateizugang zugang = Dateizugang.Oeffne(voll, Frist);
        _dateien.Add(new Eintrag(name, zugang));
    }

    /// <summary>Löst die angehängte Datei (<c>DETACH</c>).</summary>
    internal void Loese(string name)
    {
        int i = _dateien.FindIndex(d => Namen.Gleich(d.Name, name));
        if (i <= 0)
            throw new SqliteException(i == 0 ? "Die Datenbank main lässt sich nicht lösen." : "Keine solche Datenbank: " + name + ".", Sqlitecode.Error);
        _dateien[i].Zugang.Dispose();
        _dateien.RemoveAt(i);
    }

    /// <summary>Gibt die angehängten Dateien frei und die Hauptdatei dem Pool zurück oder schliesst sie.</summary>
    public void Dispose()
    {
        while (_dateien.Count > 1)
        {
            _dateien[^1].Zugang.Dispose();
            _dateien.RemoveAt(_dateien.Count - 1);
        }
        if (Rueckgabe is { } r)
            r(this);
        else
            _dateien[0].Zugang.Dispose();
    }

    /// <summary>Schliesst die Hauptdatei endgültig (auch an einem Pool vorbei).</summary>
    internal void Schliesse() => _dateien[0].Zugang.Dispose();

    private Eintrag Finde(string schema)
        => _dateien.Find(d => Namen.Gleich(d.Name, schema))
            ?? throw new SqliteException("Keine solche Datenbank: " + schema + ".", Sqlitecode.Error);

    /// <summary>
    /// Ein Lesestand: je Datei eine <see cref="Lesetransaktion"/>, die zusammen eine feste Sicht
    /// auf alle Dateien des Verbunds geben.
    /// </summary>
    internal sealed class Lesestand : IDisposable
    {
        private readonly List<(Eintrag Datei, Lesetransaktion Lesen)> _teile = [];

        internal Lesestand(Datenbankverbund verbund, CancellationToken abbruch)
        {
            try
            {
                foreach (Eintrag d in verbund._dateien)
                    _teile.Add((d, d.Zugang.BeginneLesen(verbund.Frist, abbruch)));
            }
            catch
            {
                Dispose();
                throw;
            }
        }

        /// <summary>Ob keine der Dateien sich seit dem Beginn geändert hat.</summary>
        internal bool Unveraendert => _teile.TrueForAll(t => t.Lesen.Unveraendert);

        /// <summary>Eine Zeile ist dem Aufrufer schon geliefert worden.</summary>
        internal bool ZeilenGeliefert
        {
            get => _teile.Exists(t => t.Lesen.ZeilenGeliefert);
            set
            {
                foreach ((_, Lesetransaktion l) in _teile)
                    l.ZeilenGeliefert = value;
            }
        }

        internal void PruefeVorErgebnis()
        {
            foreach ((_, Lesetransaktion l) in _teile)
                l.PruefeVorErgebnis();
        }

        internal void PruefeNachErgebnis()
        {
            foreach ((_, Lesetransaktion l) in _teile)
                l.PruefeNachErgebnis();
        }

        /// <summary>Die Seitenleser und Kataloge der Dateien nach ihrem Schemanamen.</summary>
        internal Dictionary<string, (Seitenleser Baum, Schemakatalog Katalog)> Offen()
        {
            Dictionary<string, (Seitenleser, Schemakatalog)> offen = new(Namen.Vergleicher);
            foreach ((Eintrag d, Lesetransaktion l) in _teile)
                offen[d.Name] = (l.Seiten, l.Lies(_ => d.Katalog(l)));
            return offen;
        }

        /// <summary>Die Reihenfolge, in der unqualifizierte Namen gesucht werden.</summary>
        internal List<string> Suchfolge() => _teile.ConvertAll(t => t.Datei.Name);

        public void Dispose()
        {
            foreach ((_, Lesetransaktion l) in _teile)
                l.Dispose();
            _teile.Clear();
        }
    }

    /// <summary>Eine Datei des Verbunds mit ihrem zuletzt geladenen Katalog.</summary>
    private sealed class Eintrag(string name, Dateizugang zugang)
    {
        private Schemakatalog? _katalog;

        internal string Name { get; } = name;

        internal Dateizugang Zugang { get; } = zugang;

        /// <summary>Der Katalog zum Stand der Lesetransaktion; neu geladen, wenn das Schema sich geändert hat.</summary>
        internal Schemakatalog Katalog(Lesetransaktion t)
        {
            lock (this)
            {
                if (_katalog is null || t.SchemaGeaendert || _katalog.Cookie != t.Kopf.SchemaCookie)
                {
                    _katalog = Schemakatalog.Lade(t.Seiten, Name);
                    Zugang.MerkeSchema(t.Kopf.SchemaCookie);
                }
                return _katalog;
            }
        }
    }
}
