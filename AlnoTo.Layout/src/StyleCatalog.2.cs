namespace AlnoTo.Layout;

using System.Text.RegularExpressions;
using AlnoTo.Fonts;

/// <summary>
/// Katalog der absatzbezogenen und zeichenbezogenen Formate mit eindeutigen Namen, ihren
/// „Basiert auf"- und „Nächster Stil"-Ketten sowie der Auflösung des tatsächlichen Stils,
/// einschliesslich lokaler Abweichungen, verschachtelter Formate und GREP-Formate.
/// </summary>
public sealed class StyleCatalog
{
    /// <summary>Das Standardabsatzformat, das unter jeder anderen Absatzformat-Kette liegt.</summary>
    public const string DefaultParagraphStyleName = "[Einfacher Absatz]";

    /// <summary>Längere „Basiert auf"-Ketten werden beim Festlegen abgewiesen und beim
    /// Auflösen abgeschnitten.</summary>
    private const int MaxChainLength = 64;

    /// <summary>
    /// Names are compared ordinally, so names differing only in case are separate styles.
    /// </summary>
    private readonly Dictionary<string, ParagraphStyle> _paragraphStyles =
        new(StringComparer.Ordinal);

    private readonly Dictionary<string, CharacterStyle> _characterStyles =
        new(StringComparer.Ordinal);

    /// <summary>Der Grundstil unter allen Formaten: Schriftgrösse 12, linksbündig, ohne Einzüge.</summary>
    public TextStyle BaseStyle { get; init; } = new(
        StandardFont.TimesRoman, 12d, null, TextAlignment.Left, 0d, 0d, null, null);

    /// <summary>Die Namen aller festgelegten Absatzformate.</summary>
    public IReadOnlyCollection<string> ParagraphStyleNames => _paragraphStyles.Keys;

    /// <summary>
    /// The key collection is a live view, so styles defined later appear in it.
    /// </summary>
    public IReadOnlyCollection<string> CharacterStyleNames => _characterStyles.Keys;

    /// <summary>Legt ein Absatzformat unter dem angegebenen Namen fest oder ersetzt das
    /// gleichnamige. Schliesst sich die „Basiert auf"-Kette dadurch zu einem Ring oder wird sie
    /// zu lang, wird der vorherige Zustand wiederhergestellt und eine
    /// <see cref="ArgumentException"/> ausgelöst.</summary>
    public StyleCatalog DefineParagraphStyle(string name, ParagraphStyle style)
    {
        ArgumentNullException.ThrowIfNull(name);
        ArgumentNullException.ThrowIfNull(style);
        if (name.Length == 0)
        {
            throw new ArgumentException("Ein Formatname darf nicht leer sein.", nameof(name));
        }

        var previous = _paragraphStyles.TryGetValue(name, out var prior) ? prior : null;
        // The new style is stored before the check because EnsureNoCycle walks the chain through
        // the dictionary and must see the new BasedOn.
        _paragraphStyles[name] = style;
        try
        {
            EnsureNoCycle(
                name, n => _paragraphStyles.TryGetValue(n, out var p) ? p.BasedOn : null,
                "Absatzformat");
        }
        catch (ArgumentException)
        {
            // A null previous means the name was new, so removing it leaves the catalogue as it
            // was before the call.
            if (previous is null)
            {
                _paragraphStyles.Remove(name);
            }
            else
            {
                _paragraphStyles[name] = previous;
            }

            // Rethrow after restoring, so the caller sees the ring or length error and the
            // catalogue is unchanged.
            throw;
        }

        return this;
    }

    public StyleCatalog DefineCharacterStyle(string name, CharacterStyle style)
    {
        ArgumentNullException.ThrowIfNull(name);
        ArgumentNullException.ThrowIfNull(style);
        if (name.Length == 0)
        {
            throw new ArgumentException("Ein Formatname darf nicht leer sein.", nameof(name));
        }

        // This uses the same store, check and restore sequence as for paragraph styles.
        var previous = _characterStyles.TryGetValue(name, out var prior) ? prior : null;
        _characterStyles[name] = style;
        try
        {
            EnsureNoCycle(
                name, n => _characterStyles.TryGetValue(n, out var p) ? p.BasedOn : null,
                "Zeichenformat");
        }
        catch (ArgumentException)
        {
            if (previous is null)
            {
                _characterStyles.Remove(name);
            }
            else
            {
                _characterStyles[name] = previous;
            }

            throw;
        }

        return this;
    }

    public ParagraphStyle? GetParagraphStyle(string? name) =>
        name is not null && _paragraphStyles.TryGetValue(name, out var s) ? s : null;

    public CharacterStyle? GetCharacterStyle(string? name) =>
        name is not null && _characterStyles.TryGetValue(name, out var s) ? s : null;

    /// <summary>Der „Nächste Stil" eines Absatzformats; ohne festgelegten Nachfolger
    /// (oder bei unbekanntem Format) folgt das Format sich selbst.</summary>
    public string? NextStyleOf(string? name) =>
        name is null
            ? null
            : GetParagraphStyle(name)?.NextStyle is { Length: > 0 } next ? next : name;

    /// <summary>Löst den tatsächlichen Stil auf: Grundstil, darüber das Standardabsatzformat,
    /// die „Basiert auf"-Kette des Absatzformats, die des Zeichenformats und zuletzt die
    /// lokale Abweichung. Der Bericht nennt die lokal überschriebenen Eigenschaften.</summary>
    public ResolvedStyle Resolve(
        string? paragraphStyle = null, string? characterStyle = null,
        StyleOverride? localOverride = null)
    {
        // Each layer is applied over the previous result, so later layers win: base, default
        // paragraph style, paragraph chain, character chain, local override.
        var result = BaseStyle;
        // Gibt es im Katalog das Standardabsatzformat, liegt es unter jedem anderen Absatzformat.
        if (!string.Equals(paragraphStyle, DefaultParagraphStyleName, StringComparison.Ordinal)
            && _paragraphStyles.TryGetValue(DefaultParagraphStyleName, out _))
        {
            // This is skipped when the requested paragraph style is the default itself, so its
            // chain is not applied twice. Touched is null, so properties set by styles never enter
            // the report; only the local override fills it.
            result = ApplyChain(result, DefaultParagraphStyleName, ParagraphChain, touched: null);
        }

        if (paragraphStyle is not null)
        {
            result = ApplyChain(result, paragraphStyle, ParagraphChain, touched: null);
        }

        if (characterStyle is not null)
        {
            result = ApplyChain(result, characterStyle, CharacterChain, touched: null);
        }

        // This list collects only names set by the local override; when it stays empty, the report
        // has no marker.
        var applied = new List<string>();
        if (localOverride is not null)
        {
            result = localOverride.ApplyTo(result, applied);
        }

        return new ResolvedStyle(result, new StyleOverrideReport
        {
            ParagraphStyle = paragraphStyle,
            CharacterStyle = characterStyle,
            OverriddenProperties = applied,
        });
    }

    /// <summary>
    /// Löst jeden <see cref="StyledRunSpec"/> eines Absatzes auf: Absatzformat und
    /// Zeichenformat des Laufs, dann die Abweichung des Absatzes und zuletzt die des Laufs.
    /// Jeder Lauf erhält einen eigenen Bericht.
    /// </summary>
    public ResolvedRuns ResolveRuns(
        string? paragraphStyle, IReadOnlyList<StyledRunSpec> runs,
        StyleOverride? paragraphOverride = null)
    {
        ArgumentNullException.ThrowIfNull(runs);
        var styledRuns = new List<StyledRun>(runs.Count);
        var reports = new List<StyleOverrideReport>(runs.Count);
        foreach (var run in runs)
        {
            // A null entry aborts the whole call, and runs already resolved are discarded.
            if (run is null)
            {
                throw new ArgumentNullException(nameof(runs), "Ein Lauf ist null.");
            }

            // Die Abweichung des Laufs schlägt die des Absatzes.
            var style = Resolve(paragraphStyle, run.CharacterStyle, localOverride: null).Style;
            // Paragraph and run overrides append to the same list, so the report names paragraph
            // properties first and run properties after them.
            var applied = new List<string>();
            if (paragraphOverride is not null)
            {
                // The paragraph override goes before the run override so the run's values win.
                style = paragraphOverride.ApplyTo(style, applied);
            }

            if (run.Override is not null)
            {
                style = run.Override.ApplyTo(style, applied);
            }

            styledRuns.Add(new StyledRun(run.Text, style));
            reports.Add(new StyleOverrideReport
            {
                ParagraphStyle = paragraphStyle,
                CharacterStyle = run.CharacterStyle,
                OverriddenProperties = applied,
            });
        }

        return new ResolvedRuns(styledRuns, reports);
    }

    /// <summary>Teilt den Text nach den verschachtelten Formaten des Absatzformats in Läufe:
    /// jede Regel deckt ab der aktuellen Stelle ihren Bereich mit ihrem Zeichenformat ab,
    /// der Rest des Absatzes bleibt ohne Zeichenformat.</summary>
    public ResolvedRuns ResolveNested(
        string? paragraphStyle, string text, StyleOverride? paragraphOverride = null)
    {
        ArgumentNullException.ThrowIfNull(text);
        IReadOnlyList<NestedStyle>? rules =
            paragraphStyle is not null && _paragraphStyles.TryGetValue(paragraphStyle, out var ps)
                ? ps.NestedStyles
                : null;
        var styledRuns = new List<StyledRun>();
        var reports = new List<StyleOverrideReport>();
        // Empty text yields no runs at all; a paragraph without nested rules yields one run for
        // the whole text.
        if (rules is not { Count: > 0 } || text.Length == 0)
        {
            if (text.Length > 0)
            {
                var single = Resolve(paragraphStyle, null, paragraphOverride);
                styledRuns.Add(new StyledRun(text, single.Style));
                reports.Add(single.Report);
            }

            return new ResolvedRuns(styledRuns, reports);
        }

        var position = 0;
        // This loop and ApplyNested step through the text the same way; changing one without the
        // other makes ResolveNested and ResolveMarkup split text differently.
        foreach (var rule in rules)
        {
            if (position >= text.Length)
            {
                break;
            }

            var end = NestedBoundary(text, position, rule);
            // A rule with an empty range (count zero or negative, or a delimiter right at the
            // current position) adds no run, and the next rule starts at the same place.
            if (end > position)
            {
                var resolved = Resolve(paragraphStyle, rule.CharacterStyle, paragraphOverride);
                styledRuns.Add(new StyledRun(text[position..end], resolved.Style));
                reports.Add(resolved.Report);
                position = end;
            }
        }

        if (position < text.Length)
        {
            // Der restliche Absatz ohne Zeichenformat.
            var rest = Resolve(paragraphStyle, null, paragraphOverride);
            styledRuns.Add(new StyledRun(text[position..], rest.Style));
            reports.Add(rest.Report);
        }

        return new ResolvedRuns(styledRuns, reports);
    }

    /// <summary>Das Ende (exklusiver Index) des Bereichs, den eine verschachtelte Regel ab
    /// <paramref name="start"/> abdeckt; höchstens die Textlänge.</summary>
    private static int NestedBoundary(string text, int start, NestedStyle rule)
    {
        var n = text.Length;
        switch (rule.Unit)
        {
            case NestedStyleUnit.Characters:
                // A negative count gives an end before start, which callers treat as an empty
                // range.
                return Math.Min(start + rule.Count, n);

            case NestedStyleUnit.Words:
                // Wörter sind durch Leerzeichen getrennt; nachfolgende Leerzeichen gehören dazu.
                var cursor = start;
                // Example: in "ab  cd ef" from 0 with count 1, the word "ab" and its two spaces
                // are taken, giving 4.
                for (var word = 0; word < rule.Count; word++)
                {
                    while (cursor < n && text[cursor] == ' ')
                    {
                        cursor++;
                    }

                    while (cursor < n && text[cursor] != ' ')
                    {
                        cursor++;
                    }

                    // The text ended inside or right after a word, so fewer words than requested
                    // are covered.
                    if (cursor >= n)
                    {
                        break;
                    }
                }

                // Trailing spaces after the last word join the range; with a count of zero only
                // spaces at the start are covered.
                while (cursor < n && text[cursor] == ' ')
                {
                    cursor++;
                }

                return cursor;

            case NestedStyleUnit.Sentences:
                // Ein Satz endet mit '.', '?' oder '!'; nachfolgende Leerzeichen gehören dazu.
                var sentence = start;
                // Example: in "Hi. Yo! x" from 0 with count 1, the range ends at 4, after "Hi. ".
                for (var taken = 0; taken < rule.Count; taken++)
                {
                    while (sentence < n && text[sentence] is not '.' and not '?' and not '!')
                    {
                        sentence++;
                    }

                    // Without a terminator the sentence runs to the end of the text, and further
                    // iterations change nothing.
                    if (sentence < n)
                    {
                        sentence++;
                    }

                    while (sentence < n && text[sentence] == ' ')
                    {
                        sentence++;
                    }
                }

                return sentence;

            case NestedStyleUnit.UpToCharacter:
                // The delimiter itself is left out; if it sits at start, the range is empty.
                var before = text.IndexOf(rule.Delimiter, start);
                return before < 0 ? n : before;

            case NestedStyleUnit.ThroughCharacter:
                var through = text.IndexOf(rule.Delimiter, start);
                // The delimiter is included; without one, the rule covers the rest of the text.
                return through < 0 ? n : through + 1;

            default:
                // Unknown units cover the rest of the text.
                return n;
        }
    }

    /// <summary>
    /// Teilt den Text nach den GREP-Formaten des Absatzformats in Läufe: jeder Treffer
    /// eines Musters erhält das Zeichenformat der Regel, spätere Regeln schlagen frühere.
    /// </summary>
    public ResolvedRuns ResolveGrep(
        string? paragraphStyle, string text, StyleOverride? paragraphOverride = null)
    {
        ArgumentNullException.ThrowIfNull(text);
        IReadOnlyList<GrepStyle>? rules = ParagraphStyleOf(paragraphStyle)?.GrepStyles;
        // Empty text or no GREP rules give at most one run in the paragraph style.
        if (rules is not { Count: > 0 } || text.Length == 0)
        {
            return SingleRun(paragraphStyle, text, paragraphOverride);
        }

        // A null entry means the character has no character style.
        var map = new string[text.Length];
        ApplyGrep(text, map, rules);
        return BuildRunsFromCharStyleMap(
            paragraphStyle, text, map, paragraphOverride);
    }

    /// <summary>
    /// Wendet zuerst die verschachtelten Formate und danach die GREP-Formate des
    /// Absatzformats an; GREP-Treffer schlagen verschachtelte Formate.
    /// </summary>
    public ResolvedRuns ResolveMarkup(
        string? paragraphStyle, string text, StyleOverride? paragraphOverride = null)
    {
        ArgumentNullException.ThrowIfNull(text);
        var paragraph = ParagraphStyleOf(paragraphStyle);
        IReadOnlyList<NestedStyle>? nested = paragraph?.NestedStyles;
        IReadOnlyList<GrepStyle>? grep = paragraph?.GrepStyles;
        if (text.Length == 0 || (nested is not { Count: > 0 } && grep is not { Count: > 0 }))
        {
            return SingleRun(paragraphStyle, text, paragraphOverride);
        }

        var map = new string[text.Length];
        // Nested rules fill the map first and GREP matches overwrite it, which is why GREP wins.
        // Because runs come from the map, adjacent nested rules with the same character style
        // merge into one run here, unlike in ResolveNested.
        if (nested is { Count: > 0 })
        {
            ApplyNested(text, map, nested);
        }

        if (grep is { Count: > 0 })
        {
            ApplyGrep(text, map, grep);
        }

        return BuildRunsFromCharStyleMap(
            paragraphStyle, text, map, paragraphOverride);
    }

    private ParagraphStyle? ParagraphStyleOf(string? name) =>
        name is not null && _paragraphStyles.TryGetValue(name, out var s) ? s : null;

    /// <summary>Ein nicht leerer Text als ein einziger Lauf im Absatzformat.</summary>
    private ResolvedRuns SingleRun(
        string? paragraphStyle, string text, StyleOverride? paragraphOverride)
    {
        var styledRuns = new List<StyledRun>();
        var reports = new List<StyleOverrideReport>();
        if (text.Length > 0)
        {
            var resolved = Resolve(paragraphStyle, null, paragraphOverride);
            styledRuns.Add(new StyledRun(text, resolved.Style));
            reports.Add(resolved.Report);
        }

        return new ResolvedRuns(styledRuns, reports);
    }

    /// <summary>Trägt die Zeichenformate der verschachtelten Regeln, eine nach der anderen,
    /// in die Zuordnung je Zeichen ein.</summary>
    private static void ApplyNested(string text, string[] map, IReadOnlyList<NestedStyle> nested)
    {
        var position = 0;
        foreach (var rule in nested)
        {
            if (position >= text.Length)
            {
                break;
            }

            var end = NestedBoundary(text, position, rule);
            if (end > position)
            {
                for (var i = position; i < end; i++)
                {
                    map[i] = rule.CharacterStyle;
                }

                position = end;
            }
        }
    }

    /// <summary>Trägt das Zeichenformat jeder GREP-Regel über ihre Treffer in die Zuordnung
    /// je Zeichen ein; leere Treffer und Regeln mit Zeitüberschreitung bleiben ohne Wirkung.</summary>
    private static void ApplyGrep(string text, string[] map, IReadOnlyList<GrepStyle> grep)
    {
        // Rules run in list order and each overwrites earlier entries, so a later rule wins where
        // matches overlap.
        foreach (var rule in grep)
        {
            MatchCollection matches;
            try
            {
                matches = rule.Regex.Matches(text);
                _ = matches.Count;
            }
            catch (RegexMatchTimeoutException)
            {
                continue;
            }

            foreach (Match? match in matches)
            {
                // A zero-length match covers no characters.
                if (match is null || match.Length == 0)
                {
                    continue;
                }

                var stop = Math.Min(match.Index + match.Length, map.Length);
                for (var i = match.Index; i < stop; i++)
                {
                    map[i] = rule.CharacterStyle;
                }
            }
        }
    }

    /// <summary>Fasst aufeinanderfolgende Zeichen mit gleichem Zeichenformat zu einem Lauf
    /// zusammen und löst jeden Lauf auf.</summary>
    private ResolvedRuns BuildRunsFromCharStyleMap(
        string? paragraphStyle, string text, string?[] map, StyleOverride? paragraphOverride)
    {
        var styledRuns = new List<StyledRun>();
        var reports = new List<StyleOverrideReport>();
        var i = 0;
        while (i < text.Length)
        {
            var style = map[i];
            var end = i + 1;
            // Null entries compare equal to each other, so stretches without a character style
            // also form one run.
            while (end < text.Length && string.Equals(map[end], style, StringComparison.Ordinal))
            {
                end++;
            }

            // A run whose map entry is null resolves with the paragraph style only.
            var resolved = Resolve(paragraphStyle, style, paragraphOverride);
            styledRuns.Add(new StyledRun(text[i..end], resolved.Style));
            reports.Add(resolved.Report);
            i = end;
        }

        return new ResolvedRuns(styledRuns, reports);
    }

    private ParagraphStyle? ParagraphChain(string name) =>
        GetParagraphStyle(name);

    private CharacterStyle? CharacterChain(string name) => GetCharacterStyle(name);

    /// <summary>
    /// Folgt der „Basiert auf"-Kette ab <paramref name="name"/> und wendet die Formate vom
    /// entferntesten Vorfahren bis zum genannten Format auf <paramref name="basis"/> an.
    /// </summary>
    private TextStyle ApplyChain<TStyle>(
        TextStyle basis, string name, Func<string, TStyle?> lookup,
        ICollection<string>? touched) where TStyle : CharacterProperties
    {
        var chain = new List<TStyle>();
        var seen = new HashSet<string>(StringComparer.Ordinal);
        string? current = name;
        // The walk stops at an unknown name, at a name already seen, or after MaxChainLength
        // styles, so resolving never loops even if the dictionary holds a ring.
        while (current is not null && chain.Count < MaxChainLength && seen.Add(current))
        {
            var style = lookup(current);
            if (style is null)
            {
                // An unknown BasedOn name ends the chain; the styles collected so far still apply.
                break;
            }

            chain.Add(style);
            current = style switch
            {
                ParagraphStyle ps => ps.BasedOn,
                CharacterStyle cs => cs.BasedOn,
                _ => null,
            };
        }

        var result = basis;
        // Styles are applied from the farthest ancestor to the named style, so nearer styles
        // override inherited values. Example: A based on B based on C gives the chain [A, B, C],
        // applied as C, then B, then A.
        for (var i = chain.Count - 1; i >= 0; i--)
        {
            result = chain[i].ApplyTo(result, touched);
        }

        return result;
    }

    private static void EnsureNoCycle(
        string start, Func<string, string?> basedOn, string kind)
    {
        // The path holds start plus every ancestor visited, so the error message can show the
        // whole chain.
        var path = new List<string> { start };
        var seen = new HashSet<string>(StringComparer.Ordinal) { start };
        var current = basedOn(start);
        // An unknown BasedOn name yields null and ends the walk, so referring to an undefined
        // style is allowed.
        while (current is not null)
        {
            path.Add(current);
            // A repeated name closes a ring; the path then ends with that name, for example A → B
            // → A.
            if (!seen.Add(current))
            {
                var chain = string.Join(" → ", path);
                throw new ArgumentException(
                    $"Die „Basiert auf\"-Kette des {kind}s '{start}' schliesst sich zu einem Ring: {chain}. " +
                    "Ein Format kann nicht mittelbar auf sich selbst aufbauen.",
                    nameof(start));
            }

            // The path counts start too, so start with 63 ancestors (64 entries) passes and one
            // more ancestor throws, which matches the 64 styles ApplyChain collects.
            if (path.Count > MaxChainLength)
            {
                throw new ArgumentException(
                    $"Die „Basiert auf\"-Kette des {kind}s '{start}' ist laenger als {MaxChainLength} Glieder.",
                    nameof(start));
            }

            current = basedOn(current);
        }
    }
}
