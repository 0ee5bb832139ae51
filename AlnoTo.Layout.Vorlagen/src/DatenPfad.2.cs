using System.Globalization;

namespace AlnoTo.Layout.Vorlagen;

/// <summary>
/// Ein Pfad durch die Datenstruktur, etwa <c>/auftrag/teil/@menge</c>.
/// </summary>
/// <remarks>
/// <para>
/// Ein anführender Schrägstrich macht den Pfad absolut, also von der Wurzel des Datenbaums aus.
/// Die Schritte werden durch '/' getrennt.
/// </para>
/// <para>
/// '.' steht für den Knoten selbst, '..' für seine Eltern, '@name' wählt ein Attribut und darf
/// nur am Ende stehen. '[n]' hinter einem Namen wählt das n-te Kind dieses Namens, ab 1. Ein
/// Name darf keines der Zeichen '/' '[' ']' '@' '|' '{' '}' und keine Steuerzeichen enthalten.
/// </para>
/// </remarks>
public sealed class DatenPfad
{
    /// <summary>
    /// Only the last step may be an attribute; TryLiesSchritt rejects it anywhere else. The path
    /// "/" is the only one with no steps.
    /// </summary>
    private readonly Schritt[] _schritte;

    private DatenPfad(string text, bool absolut, Schritt[] schritte)
    {
        Text = text;
        IstAbsolut = absolut;
        _schritte = schritte;
    }

    /// <summary>Der Pfad, wie er gelesen wurde.</summary>
    public string Text { get; }

    /// <summary>Ob der Pfad bei der Wurzel des Datenbaums beginnt ('/').</summary>
    public bool IstAbsolut { get; }

    /// <summary>Ob der Pfad bei einem Attribut endet ('/kunde/@nummer').</summary>
    public bool EndetAufAttribut
    {
        get
        {
            if (_schritte.Length == 0)
            {
                return false;
            }

            Schritt[] s = _schritte;
            return s[s.Length - 1].Art == SchrittArt.Attribut;
        }
    }

    /// <summary>Liest einen Pfad aus dem Vorlagentext.</summary>
    public static DatenPfad Lies(string text)
    {
        if (!TryLies(text, out DatenPfad? pfad, out string? fehler))
        {
            throw new FormatException(fehler);
        }

        return pfad;
    }

    /// <summary>Liest einen Pfad aus dem Vorlagentext, ohne bei falschen Angaben zu scheitern.</summary>
    public static bool TryLies(
        string text, [System.Diagnostics.CodeAnalysis.NotNullWhen(true)] out DatenPfad? pfad, [System.Diagnostics.CodeAnalysis.NotNullWhen(false)] out string? fehler
    )
    {
        pfad = null;
        // A null or blank text counts as empty. The trimmed text is what Text keeps and what error
        // messages quote.
        string t = text?.Trim() ?? string.Empty;
        if (t.Length == 0)
        {
            fehler = "Der Pfad ist leer.";
            return false;
        }

        bool absolut = t.StartsWith('/');
        // "/" alone leaves an empty rest and gives an absolute path with no steps, which names the
        // root.
        string rest = absolut ? t[1..] : t;

        var schritte = new List<Schritt>();
        if (rest.Length > 0)
        {
            // Empty entries are kept, so "a//b", "a/" and "//a" fail with an empty-step error
            // instead of skipping the gap.
            string[] teile = rest.Split('/');
            for (int i = 0; i < teile.Length; i += 1)
            {
                // Each part is trimmed, so "a / b" reads like "a/b".
                if (!TryLiesSchritt(teile[i].Trim(), i == teile.Length - 1, out Schritt schritt, out fehler))
                {
                    fehler = $"Pfad '{t}': {fehler}";
                    return false;
                }

                schritte.Add(schritt);
            }
        }

        pfad = new DatenPfad(t, absolut, schritte.ToArray());
        fehler = null;
        return true;
    }

    /// <summary>Liest einen einzelnen Pfadschritt: '@name', '..', '.' oder ein Name mit '[n]'.</summary>
    private static bool TryLiesSchritt(string teil, bool letzter, out Schritt schritt, out string? fehler)
    {
        schritt = default;
        fehler = null;
        switch (teil)
        {
            case "":
                fehler = "ein Schritt ist leer (zwei '/' hintereinander oder '/' am Ende).";
                return false;

            case ".":
                schritt = new Schritt(SchrittArt.Selbst, "", 0);
                return true;

            case "..":
                schritt = new Schritt(SchrittArt.Eltern, "", 0);
                return true;
        }

        // teil is not empty here, because the empty case returned above.
        if (teil[0] == '@')
        {
            string name = teil[1..];
            if (!letzter)
            {
                fehler = $"das Attribut '{teil}' darf nur am Ende stehen.";
                return false;
            }

            if (!IstName(name))
            {
                fehler = $"'{teil}' ist kein gültiger Attributname.";
                return false;
            }

            schritt = new Schritt(SchrittArt.Attribut, name, 0);
            return true;
        }

        // '[n]' hinter dem Namen wählt das n-te Kind, ab 1.
        int stelle = 0;
        int klammer = teil.IndexOf('[', StringComparison.Ordinal);
        string name2 = teil;
        if (klammer >= 0)
        {
            // The span lies between '[' and the closing ']'. For "teil[2]", klammer is 4 and the
            // length is 7-4-2=1, giving "2". NumberStyles.None rejects signs and blanks, and an
            // empty "[]" or an int overflow also fails.
            if (
                !teil.EndsWith(']')
                || !int.TryParse(teil.AsSpan(klammer + 1, teil.Length - klammer - 2), NumberStyles.None, CultureInfo.InvariantCulture, out stelle)
                || stelle < 1
            )
            {
                fehler = $"'{teil}': die Stelle in [ ] muss eine ganze Zahl ab 1 sein.";
                return false;
            }

            // "[2]" with nothing before the bracket leaves an empty name, which IstName rejects.
            name2 = teil[..klammer];
        }

        if (!IstName(name2))
        {
            fehler = $"'{name2}' ist kein gültiger Name.";
            return false;
        }

        // Stelle 0 means no index was given, so every child of that name matches.
        schritt = new Schritt(SchrittArt.Kind, name2, stelle);
        return true;
    }

    /// <summary>Ob der Name nicht leer ist und weder Pfadzeichen noch Steuerzeichen enthält.</summary>
    private static bool IstName(string name) => name.Length > 0 && name.IndexOfAny("/[]@|{}".AsSpan()) < 0 && name.All(c => !char.IsControl(c));

    /// <summary>Alle Knoten, die der Pfad von hier aus nennt, in Dokumentreihenfolge.</summary>
    public IReadOnlyList<IDatenKnoten> Knoten(IDatenKnoten knoten)
    {
        ArgumentNullException.ThrowIfNull(knoten);
        IEnumerable<IDatenKnoten> stellen = [IstAbsolut ? Wurzel(knoten) : knoten];
        foreach (Schritt schritt in _schritte)
        {
            // The query stays lazy until the end of the method. Each foreach iteration has its own
            // schritt, so every lambda keeps its own step. An attribute step leaves the set
            // unchanged, and the root's missing parent is dropped by OfType.
            stellen = schritt.Art switch
            {
                SchrittArt.Selbst => stellen,
                SchrittArt.Eltern => stellen.Select(k => k.Eltern).OfType<IDatenKnoten>(),
                SchrittArt.Kind => stellen.SelectMany(k => Kinder(k, schritt)),
                _ => stellen
            };
        }

        // The result is not deduplicated: '..' from two siblings yields their parent twice.
        return [.. stellen];
    }

    /// <summary>Der erste Inhalt, den der Pfad nennt; der leere Wert, wenn er nichts nennt.</summary>
    public DatenWert Wert(IDatenKnoten knoten)
    {
        if (!Finde(knoten, out DatenWert wert))
        {
            return DatenWert.Leer;
        }

        return wert;
    }

    /// <summary>Ob der Pfad von hier aus überhaupt etwas nennt.</summary>
    /// <remarks>Anders als <see cref="Wert"/> unterscheidet das ein dort leeres Element von einem, das es nicht gibt.</remarks>
    public bool GibtEs(IDatenKnoten knoten) => Finde(knoten, out _);

    private bool Finde(IDatenKnoten knoten, out DatenWert wert)
    {
        ArgumentNullException.ThrowIfNull(knoten);
        wert = DatenWert.Leer;
        // Only "/" reaches this branch, and it yields the root's own content.
        if (_schritte.Length == 0)
        {
            IDatenKnoten wurzel = IstAbsolut ? Wurzel(knoten) : knoten;
            wert = wurzel.Inhalt;
            return true;
        }

        Schritt letzter = _schritte[^1];
        // All steps but the last are resolved to nodes. The last step is then tried on each node
        // in order, and the first hit wins.
        var hinterher = new DatenPfad(Text, IstAbsolut, _schritte[..^1]);
        foreach (IDatenKnoten stelle in hinterher.Knoten(knoten))
        {
            switch (letzter.Art)
            {
                case SchrittArt.Attribut:
                    if (stelle.Attribute.TryGetValue(letzter.Name, out wert))
                    {
                        return true;
                    }

                    break;

                case SchrittArt.Kind:
                    // A plain name without [n] matches an attribute as well as child elements, and
                    // the attribute wins. With [n], only children count.
                    if (letzter.Stelle == 0 && stelle.Attribute.TryGetValue(letzter.Name, out wert))
                    {
                        return true;
                    }

                    IDatenKnoten? kind = Kinder(stelle, letzter).FirstOrDefault();
                    if (kind != null)
                    {
                        wert = kind.Inhalt;
                        return true;
                    }

                    break;

                case SchrittArt.Eltern:
                    IDatenKnoten? eltern = stelle.Eltern;
                    if (eltern != null)
                    {
                        wert = eltern.Inhalt;
                        return true;
                    }

                    break;

                // A '.' step at the end gives the content of the first node reached.
                default:
                    wert = stelle.Inhalt;
                    return true;
            }
        }

        // Reached when no node yields anything, including an empty node set. GibtEs relies on this
        // false to tell a missing value from an empty one.
        wert = DatenWert.Leer;
        return false;
    }

    private static IEnumerable<IDatenKnoten> Kinder(IDatenKnoten knoten, Schritt schritt)
    {
        // Names compare ordinally, so case matters. For "[2]", one matching child is skipped and
        // at most one is taken.
        IEnumerable<IDatenKnoten> alle = knoten.Kinder.Where(k => string.Equals(k.Name, schritt.Name, StringComparison.Ordinal));
        return schritt.Stelle == 0 ? alle : alle.Skip(schritt.Stelle - 1).Take(1);
    }

    private static IDatenKnoten Wurzel(IDatenKnoten knoten)
    {
        // This only ends if the Eltern chain ends, so the tree must have no cycles.
        while (true)
        {
            if (knoten.Eltern is not { } eltern)
            {
                return knoten;
            }

            knoten = eltern;
        }
    }

    public override string ToString() => Text;

    private readonly record struct Schritt(SchrittArt Art, string Name, int Stelle);

    private enum SchrittArt
    {
        Kind,
        Attribut,
        Eltern,
        Selbst
    }
}
