using System.Globalization;
using System.Text;
using AlnoTo.Layout;
using Strings;

namespace Export;

/// <summary>
/// Verzeichnet die benannten Sprungziele der Szenenfolge mit ihrer Seite und löst Verweise darauf auf.
/// </summary>
internal sealed class DestinationRegistry
{
    private readonly bool mitSeitenverweis;
    private readonly HashSet<string> namen = new(StringComparer.Ordinal);
    private readonly HashSet<string> verwiesen = new(StringComparer.Ordinal);
    private readonly Dictionary<string, int> seiteJeName = new(StringComparer.Ordinal);

    internal DestinationRegistry(IReadOnlyList<Seitenszene> werte, bool mitSeitenverweis)
    {
        this.mitSeitenverweis = mitSeitenverweis;
        for (var seite = 0; seite < werte.Count; seite++)
        {
            foreach (SzenenBefehl befehl in werte[seite].Befehle)
            {
                if (befehl != null && befehl.Befehl == StringTable.GetString195() &&
                    befehl.Argumente is { Count: >= 1 } argumente && argumente[0] is string name)
                {
                    // The first page on which a name is set wins, and later ones are ignored. Null
                    // commands and a non-string first argument are skipped.
                    seiteJeName.TryAdd(name, seite);
                }
            }
        }
    }

    /// <summary>Ersetzt Leerraum im Namen durch Unterstriche und setzt das Präfix davor.</summary>
    internal static string ReplaceWhitespace(string name)
    {
        StringBuilder ergebnis = new(StringTable.GetString196(), name.Length + 5);
        foreach (char zeichen in name)
        {
            ergebnis.Append(char.IsWhiteSpace(zeichen) ? '_' : zeichen);
        }
        return ergebnis.ToString();
    }

    /// <summary>Verweis auf die Seite mit dem nullbasierten Index.</summary>
    internal static string FormatPageRef(int seite)
    {
        // The zero-based index is shown one-based, so page 0 becomes 1.
        return StringTable.GetString197() + (seite + 1).ToString(CultureInfo.InvariantCulture) +
            StringTable.GetString198();
    }

    /// <summary>Trägt einen Namen ein; liefert <c>false</c>, wenn er schon eingetragen war.</summary>
    internal bool TryAddName(string name) => namen.Add(name);

    /// <summary>
    /// Löst einen Verweis der Form <c>#name</c> auf; andere Verweise bleiben unverändert.
    /// </summary>
    internal string ResolveDestination(string ziel)
    {
        if (!ziel.StartsWith('#'))
        {
            return ziel;
        }
        string name = ziel.Substring(1);
        // The raw name is recorded before any lookup, so AddReferencedNames checks every
        // reference, with or without a page reference.
        verwiesen.Add(name);
        // The lookup uses the raw name. The anchor replaces whitespace and then percent-escapes
        // the result.
        string anker = StringTable.GetString199() + Uri.EscapeDataString(ReplaceWhitespace(name));
        // The page reference is added only when enabled and the name was set somewhere. Otherwise
        // the bare anchor is returned.
        return mitSeitenverweis && seiteJeName.TryGetValue(name, out int seite) ? FormatPageRef(seite) + anker : anker;
    }

    /// <summary>Trägt die verwiesenen, aber nirgends gesetzten Namen als Warnungen ein.</summary>
    internal void AddReferencedNames(IDictionary<string, int> warnungen)
    {
        foreach (string name in verwiesen.Where(n => !seiteJeName.ContainsKey(n)).Order(StringComparer.Ordinal))
        {
            // Each missing name counts as 1, however often it was referenced.
            warnungen[StringTable.GetString200() + name] = 1;
        }
    }
}
