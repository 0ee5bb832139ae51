using Wellavik.Data.Sqlite.Datei;

namespace Wellavik.Data.Sqlite.Schema;

/// <summary>
/// Der Pool geöffneter Dateien je vollem Pfad: eine geschlossene Verbindung gibt ihren Verbund
/// zurück, die nächste Verbindung auf dieselbe Datei leiht ihn wieder aus.
/// </summary>
internal static class Dateipool
{
    private static readonly Dictionary<string, Stack<Datenbankverbund>> Frei = new(StringComparer.Ordinal);

    /// <summary>Leiht einen Verbund über der Datei aus oder öffnet einen neuen.</summary>
    internal static Datenbankverbund Leihe(string pfad, TimeSpan frist)
    {
        lock (Frei)
        {
            if (Frei.TryGetValue(pfad, out Stack<Datenbankverbund>? stapel) && stapel.TryPop(out Datenbankverbund? verbund))
                return verbund;
        }
        Datenbankverbund neu = Datenbankverbund.Oeffne(Dateizugang.Oeffne(pfad, frist));
        neu.Rueckgabe = v => Gib(pfad, v);
        return neu;
    }

    /// <summary>Schliesst die freien Verbünde der Datei.</summary>
    internal static void Leere(string pfad)
    {
        Stack<Datenbankverbund>? stapel;
        lock (Frei)
        {
            if (!Frei.Remove(pfad, out stapel))
                return;
        }
        foreach (Datenbankverbund v in stapel)
            v.Schliesse();
    }

    /// <summary>Schliesst die freien Verbünde aller Dateien.</summary>
    internal static void LeereAlle()
    {
        List<Datenbankverbund> alle;
        lock (Frei)
        {
            alle = Frei.Values.SelectMany(s => s).ToList();
            Frei.Clear();
        }
        foreach (Datenbankverbund v in alle)
            v.Schliesse();
    }

    private static void Gib(string pfad, Datenbankverbund v)
    {
        lock (Frei)
        {
            if (!Frei.TryGetValue(pfad, out Stack<Datenbankverbund>? stapel))
                Frei[pfad] = stapel = new Stack<Datenbankverbund>();
            stapel.Push(v);
        }
    }
}
