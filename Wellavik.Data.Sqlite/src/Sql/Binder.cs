using Wellavik.Data.Sqlite.BBaum;
using Wellavik.Data.Sqlite.Schema;

namespace Wellavik.Data.Sqlite.Sql;

/// <summary>
/// Bindet die Namen und Aufrufe eines Ausdrucks: ein Name wird zur Spalte einer Quelle (oder zum
/// Alias einer Ergebnisspalte), ein Aufruf zur skalaren Funktion oder zum Aggregat.
/// </summary>
internal sealed class Binder
{
    private int _inAggregat;

    /// <summary>Die Quellen des FROM, in ihrer Reihenfolge.</summary>
    internal List<Quelle> Quellen { get; init; } = [];

    /// <summary>Die höchste Stelle einer Quelle, auf die sich ein gebundener Name bezieht.</summary>
    internal int HoechsteQuelle { get; set; } = -1;

    /// <summary>Ob Aggregate hier stehen dürfen (Ergebnisliste, HAVING, ORDER BY).</summary>
    internal bool AggregateErlaubt { get; set; }

    /// <summary>Die Aliase der Ergebnisspalten, nach den Spalten der Quellen gesucht.</summary>
    internal List<(string Name, Ausdruck Ausdruck)>? Aliase { get; set; }

    /// <summary>Die gebundenen Aggregataufrufe, nummeriert nach ihrer Stelle.</summary>
    internal List<Aggregataufruf> Aggregate { get; } = [];

    /// <summary>Die Spalten, die ausserhalb eines Aggregats stehen, wo Aggregate erlaubt sind.</summary>
    internal List<Spaltenausdruck> Nackte { get; } = [];

    /// <summary>Ein Name wird zur Spalte einer Quelle, zu einem Alias oder – doppelt angeführt und sonst unbekannt – zum Text.</summary>
    internal Ausdruck LoeseName(Namensausdruck n)
    {
        Quelle? quelle = null;
        int spalte = -1;
        foreach (Quelle q in Quellen)
        {
            if (n.Tabelle is not null)
            {
                if (!Namen.Gleich(q.Name, n.Tabelle) || (n.Schema is not null && !Namen.Gleich(q.Schema, n.Schema)))
                    continue;
            }
            else if (q.UsingWeg?.Contains(n.Name) == true)
            {
                continue;
            }
            int j = q.FindeSpalte(n.Name);
            if (j < 0 && q.HatRowid && IstRowidname(n.Name) && (n.Tabelle is not null || quelle is null))
                j = -1;
            else if (j < 0)
                continue;
            if (quelle is not null)
                throw new SqliteException("Mehrdeutiger Spaltenname: " + n.Voll + ".", Sqlitecode.Error, null, n.Start + 1);
            quelle = q;
            spalte = j;
        }
        if (quelle is null)
        {
            if (n.Tabelle is null && Aliase is not null)
            {
                foreach ((string name, Ausdruck ausdruck) in Aliase)
                {
                    if (Namen.Gleich(name, n.Name))
                        return ausdruck;
                }
            }
            if (n.Tabelle is null && n.DoppeltAngefuehrt)
                return new Literal(Wert.Text(n.Name)) { Start = n.Start, Ende = n.Ende };
            throw new SqliteException("Keine solche Spalte: " + n.Voll + ".", Sqlitecode.Error, null, n.Start + 1);
        }
        HoechsteQuelle = Math.Max(HoechsteQuelle, quelle.Index);
        Spaltenausdruck s = new(quelle, spalte) { Start = n.Start, Ende = n.Ende };
        if (AggregateErlaubt && _inAggregat == 0)
            Nackte.Add(s);
        return s;
    }

    /// <summary>Ein Aufruf wird zur skalaren Funktion oder zum Aggregat.</summary>
    internal Ausdruck LoeseAufruf(Aufrufausdruck a)
    {
        int anzahl = a.Stern ? 0 : a.Argumente.Count;
        Funktionsdefinition? f = Funktionen.Finde(a.Name, anzahl, out bool bekannt);
        if (f is null)
        {
            string meldung = bekannt
                ? $"Falsche Zahl von Argumenten für die Funktion {a.Name}()."
                : Funktionen.IstNichtUnterstuetzt(a.Name)
                    ? $"Die Funktion {a.Name}() wird nicht unterstützt."
                    : $"Keine solche Funktion: {a.Name}.";
            throw new SqliteException(meldung, Sqlitecode.Error, null, a.Start + 1);
        }
        if (a.Stern && f.Aggregat is null)
            throw new SqliteException($"{a.Name}(*) geht nur bei einem Aggregat.", Sqlitecode.Error, null, a.Start + 1);
        if (f.Aggregat is null)
        {
            if (a.Distinct)
                throw new SqliteException($"DISTINCT geht nur bei einem Aggregat, nicht bei {a.Name}().", Sqlitecode.Error, null, a.Start + 1);
            List<Ausdruck> argumente = BindeArgumente(a);
            Skalaraufruf s = new(f, argumente) { Start = a.Start, Ende = a.Ende };
            s.Berechne();
            s.Kollation = argumente.Count == 0 ? Kollation.Binary
                : Ausdruck.Vergleichskollation(argumente[0], argumente.Count > 1 ? argumente[1] : null, a.Start + 1);
            return s;
        }
        if (!AggregateErlaubt || _inAggregat > 0)
            throw new SqliteException($"Falscher Gebrauch der Aggregatfunktion {a.Name}().", Sqlitecode.Error, null, a.Start + 1);
        _inAggregat++;
        List<Ausdruck> args;
        try
        {
            args = BindeArgumente(a);
        }
        finally
        {
            _inAggregat--;
        }
        Aggregataufruf g = new(f, args, a.Distinct, Aggregate.Count) { Start = a.Start, Ende = a.Ende };
        g.Berechne();
        g.Kollation = args.Count == 0 ? Kollation.Binary : Ausdruck.Vergleichskollation(args[0], null, a.Start + 1);
        Aggregate.Add(g);
        return g;
    }

    private List<Ausdruck> BindeArgumente(Aufrufausdruck a)
    {
        List<Ausdruck> argumente = new(a.Argumente.Count);
        if (!a.Stern)
        {
            foreach (Ausdruck x in a.Argumente)
                argumente.Add(x.Binde(this));
        }
        return argumente;
    }

    private static bool IstRowidname(string name)
        => Namen.Gleich(name, "rowid") || Namen.Gleich(name, "oid") || Namen.Gleich(name, "_rowid_");
}

/// <summary>Eine Spalte einer Quelle; <see cref="Spalte"/> <c>-1</c> ist die <c>rowid</c>.</summary>
internal sealed class Spaltenausdruck : Ausdruck
{
    internal Spaltenausdruck(Quelle quelle, int spalte)
    {
        Quelle = quelle;
        Spalte = spalte;
    }

    internal Quelle Quelle { get; }

    internal int Spalte { get; }

    /// <summary>Die Stelle im Schnappschuss einer Gruppe, oder <c>-1</c>.</summary>
    internal int Schnappstelle { get; set; } = -1;

    internal string Spaltenname => Spalte < 0 ? "rowid" : Quelle.Spalten[Spalte].Name;

    /// <summary>Die Kollation der Spalte; <c>null</c> bei der <c>rowid</c>.</summary>
    internal string? Kollation => Spalte < 0 ? null : Quelle.Spalten[Spalte].Kollation;

    internal override Affinitaetsart? Affinitaet => Spalte < 0 ? Affinitaetsart.Integer : Quelle.Spalten[Spalte].Affinitaet;

    internal override IEnumerable<Ausdruck> Kinder => [];

    internal override Wert Werte(Kontext k)
        => Schnappstelle >= 0 && k.Schnappschuss is { } s ? s[Schnappstelle] : Quelle.Zeiger!.Wert(Spalte);
}

/// <summary>Der Aufruf einer skalaren Funktion.</summary>
internal sealed class Skalaraufruf : Ausdruck
{
    internal Skalaraufruf(Funktionsdefinition definition, List<Ausdruck> argumente)
    {
        Definition = definition;
        Argumente = argumente;
    }

    internal Funktionsdefinition Definition { get; }

    internal List<Ausdruck> Argumente { get; }

    internal Kollation Kollation { get; set; }

    internal override IEnumerable<Ausdruck> Kinder => Argumente;

    internal override Ausdruck Binde(Binder b) => this;

    internal override Wert Werte(Kontext k)
    {
        Wert[] werte = new Wert[Argumente.Count];
        for (int i = 0; i < werte.Length; i++)
            werte[i] = Argumente[i].Werte(k);
        return Definition.Skalar!(werte, Kollation);
    }
}

/// <summary>Der Aufruf eines Aggregats; sein Wert steht nach der Gruppierung im Kontext.</summary>
internal sealed class Aggregataufruf : Ausdruck
{
    internal Aggregataufruf(Funktionsdefinition definition, List<Ausdruck> argumente, bool distinct, int nummer)
    {
        Definition = definition;
        Argumente = argumente;
        Distinct = distinct;
        Nummer = nummer;
    }

    internal Funktionsdefinition Definition { get; }

    internal List<Ausdruck> Argumente { get; }

    internal bool Distinct { get; }

    /// <summary>Die Stelle in <see cref="Kontext.Aggregatwerte"/>.</summary>
    internal int Nummer { get; }

    internal Kollation Kollation { get; set; }

    internal override IEnumerable<Ausdruck> Kinder => Argumente;

    internal override Ausdruck Binde(Binder b) => this;

    internal override Wert Werte(Kontext k) => k.Aggregatwerte[Nummer];

    /// <summary>Ein neuer Zustand für eine Gruppe.</summary>
    internal Aggregatzustand Neu()
    {
        Aggregatzustand z = Definition.Aggregat!();
        z.Kollation = Kollation;
        return Distinct ? new Verschiedene(z) { Kollation = Kollation } : z;
    }

    /// <summary>Nimmt die Argumente der aktuellen Zeile in den Zustand auf.</summary>
    internal void Schritt(Aggregatzustand zustand, Kontext k)
    {
        Wert[] werte = new Wert[Argumente.Count];
        for (int i = 0; i < werte.Length; i++)
            werte[i] = Argumente[i].Werte(k);
        zustand.Schritt(werte);
    }
}
