using System.Text.RegularExpressions;
using AlnoTo.Fonts;
using AlnoTo.Text;

namespace AlnoTo.Layout;

/// <summary>
/// Catalogue of paragraph and character styles with <c>based on</c> inheritance chains.
///
/// The catalogue owns a base <see cref="TextStyle"/>; every style definition replaces
/// only its own (non-null) properties and inherits the rest from the style it is based
/// on. <see cref="Resolve"/> leaves the catalogue unchanged — named styles, character
/// styles and local overrides only affect the returned <see cref="ResolvedStyle"/>.
///
/// <para><b>Style names are case-sensitive.</b> Resolution and definitions use
/// <see cref="StringComparer.Ordinal"/>.</para>
/// </summary>
public sealed class StyleCatalog
{
    /// <summary>
    /// This cap bounds both the resolution walk and the cycle check.
    /// </summary>
    private const int MaxInheritanceDepth = 64;

    private readonly Dictionary<string, ParagraphStyle> paragraphStyles = new(StringComparer.Ordinal);
    private readonly Dictionary<string, CharacterStyle> characterStyles = new(StringComparer.Ordinal);
    /// <summary>
    /// The base style can be replaced at construction through the BaseStyle init accessor. Every
    /// resolution starts from it.
    /// </summary>
    private readonly TextStyle baseStyle = new TextStyle(default(StandardFont), 12.0, null, TextAlignment.Left, 0.0, 0.0, null, null);
    /// <summary>
    /// The base text style every style inheritance chain starts from.
    /// </summary>
    public TextStyle BaseStyle
    {
        get => this.baseStyle;
        init => this.baseStyle = value;
    }

    /// <summary>The name of the paragraph style of ordinary body text.</summary>
    public const string DefaultParagraphStyleName = "[Einfacher Absatz]";

    /// <summary>The names of all defined paragraph styles.</summary>
    public IReadOnlyCollection<string> ParagraphStyleNames => this.paragraphStyles.Keys;

    /// <summary>The names of all defined character styles.</summary>
    public IReadOnlyCollection<string> CharacterStyleNames => this.characterStyles.Keys;

    /// <summary>
    /// Defines or replaces a paragraph style. If the new definition makes the
    /// <c>based on</c> chains cyclic, an <see cref="ArgumentException"/> is thrown and
    /// the catalogue is left unchanged.
    /// </summary>
    public StyleCatalog DefineParagraphStyle(string name, ParagraphStyle style)
    {
        ArgumentNullException.ThrowIfNull(name);
        ArgumentNullException.ThrowIfNull(style);
        // An empty name is rejected, but a name made only of whitespace is accepted.
        if (name.Length == 0)
        {
            throw new ArgumentException(TypographyDefaults.StyleNameEmptyMessage, nameof(name));
        }

        ParagraphStyle? previous = this.paragraphStyles.TryGetValue(name, out ParagraphStyle? existing) ? existing : null;
        // The new definition goes in before the check because RequireAcyclic reads the live
        // dictionary through its lambda and must see the new BasedOn value.
        this.paragraphStyles[name] = style;
        try
        {
            StyleCatalog.RequireAcyclic(name, parent => this.paragraphStyles.TryGetValue(parent, out ParagraphStyle? s) ? s.BasedOn : null, TypographyDefaults.ParagraphStylesCatalogName);
        }
        catch (ArgumentException)
        {
            // Removing or restoring the previous entry leaves the catalogue exactly as it was
            // before the call when the check throws.
            if (previous is null)
            {
                _ = this.paragraphStyles.Remove(name);
            }
            else
            {
                this.paragraphStyles[name] = previous;
            }

            throw;
        }

        return this;
    }

    /// <summary>
    /// Defines or replaces a character style. If the new definition makes the
    /// <c>based on</c> chains cyclic, an <see cref="ArgumentException"/> is thrown and
    /// the catalogue is left unchanged.
    /// </summary>
    public StyleCatalog DefineCharacterStyle(string name, CharacterStyle style)
    {
        ArgumentNullException.ThrowIfNull(name);
        ArgumentNullException.ThrowIfNull(style);
        if (name.Length == 0)
        {
            throw new ArgumentException(TypographyDefaults.StyleNameEmptyMessage, nameof(name));
        }

        CharacterStyle? previous = this.characterStyles.TryGetValue(name, out CharacterStyle? existing) ? existing : null;
        this.characterStyles[name] = style;
        try
        {
            StyleCatalog.RequireAcyclic(name, parent => this.characterStyles.TryGetValue(parent, out CharacterStyle? s) ? s.BasedOn : null, TypographyDefaults.CharacterStylesCatalogName);
        }
        catch (ArgumentException)
        {
            if (previous is null)
            {
                _ = this.characterStyles.Remove(name);
            }
            else
            {
                this.characterStyles[name] = previous;
            }

            throw;
        }

        return this;
    }

    /// <summary>The named paragraph style, or <see langword="null"/> if it is not defined.</summary>
    public ParagraphStyle? GetParagraphStyle(string name)
    {
        // The null check comes first because Dictionary.TryGetValue throws on a null key.
        return name is not null && this.paragraphStyles.TryGetValue(name, out ParagraphStyle? style) ? style : null;
    }

    /// <summary>The named character style, or <see langword="null"/> if it is not defined.</summary>
    public CharacterStyle? GetCharacterStyle(string name)
    {
        return name is not null && this.characterStyles.TryGetValue(name, out CharacterStyle? style) ? style : null;
    }

    /// <summary>
    /// The "apply next style" result of the named paragraph style: the
    /// paragraph style to apply to following text — the named style's
    /// <see cref="ParagraphStyle.NextStyle"/> when one is set, otherwise the named style
    /// itself. <see langword="null"/> when <paramref name="name"/> is <see langword="null"/>.
    /// </summary>
    public string? NextStyleOf(string? name)
    {
        if (name is null)
        {
            return null;
        }

        string? next = this.GetParagraphStyle(name)?.NextStyle;
        // An empty NextStyle counts as unset, so the named style follows itself.
        return !string.IsNullOrEmpty(next) ? next : name;
    }

    /// <summary>
    /// Resolves the effective style: <see cref="BaseStyle"/>, then <paramref name="paragraphStyle"/>,
    /// then <paramref name="characterStyle"/>, then the optional
    /// <paramref name="localOverride"/>. The catalogue itself is not modified.
    /// The result pairs the effective <see cref="TextStyle"/> with a
    /// <see cref="StyleOverrideReport"/> — the InDesign-style "+" indicator accounting
    /// (which paragraph/character style is applied, and which direct local formatting
    /// deviates from them).
    /// </summary>
    public ResolvedStyle Resolve(string? paragraphStyle = null, string? characterStyle = null, StyleOverride? localOverride = null)
    {
        TextStyle style = this.BaseStyle;
        // The reserved paragraph style, when defined, is applied on top of the base
        // style and below the requested paragraph style. When the requested paragraph
        // style is the reserved style itself, it is applied only once, below.
        if (!string.Equals(paragraphStyle, TypographyDefaults.CarryoverStyleName, StringComparison.Ordinal)
            && this.paragraphStyles.TryGetValue(TypographyDefaults.CarryoverStyleName, out ParagraphStyle? carryoverStyle))
        {
            // Passing null for touched keeps inherited and named style properties out of the
            // override report. Only direct local formatting may mark a "+".
            style = this.ApplyBasedOnChain<ParagraphStyle>(
                style,
                TypographyDefaults.CarryoverStyleName,
                this.GetParagraphStyleForChain,
                null);
        }

        // An undefined name is not an error here. The lookup returns null, the chain ends at once,
        // and the style stays as it was.
        if (paragraphStyle is not null)
        {
            style = this.ApplyBasedOnChain<ParagraphStyle>(
                style,
                paragraphStyle,
                this.GetParagraphStyleForChain,
                null);
        }

        if (characterStyle is not null)
        {
            style = this.ApplyBasedOnChain<CharacterStyle>(
                style,
                characterStyle,
                this.GetCharacterStyleForChain,
                null);
        }

        // Only the local override fills this list, so OverriddenProperties lists nothing for named
        // styles alone.
        List<string> touched = new();
        if (localOverride is not null)
        {
            style = localOverride.ApplyTo(style, touched);
        }

        // The report records the requested names even when they are not defined in the catalogue.
        StyleOverrideReport report = new()
        {
            ParagraphStyle = paragraphStyle,
            CharacterStyle = characterStyle,
            OverriddenProperties = touched,
        };
        return new ResolvedStyle(style, report);
    }

    /// <summary>
    /// Resolves each run specification under <paramref name="paragraphStyle"/>: the
    /// paragraph style and the run's character style are resolved first, then the
    /// paragraph-wide <paramref name="paragraphOverride"/> and the run's own override
    /// are applied in that order. Every run gets its own "+" indicator report.
    /// </summary>
    public ResolvedRuns ResolveRuns(string? paragraphStyle, IReadOnlyList<StyledRunSpec> runs, StyleOverride? paragraphOverride = null)
    {
        ArgumentNullException.ThrowIfNull(runs);

        var styledRuns = new List<StyledRun>(runs.Count);
        var reports = new List<StyleOverrideReport>(runs.Count);
        foreach (StyledRunSpec spec in runs)
        {
            // A null entry throws partway through the loop, and no partial result is returned.
            if (spec is null)
            {
                throw new ArgumentNullException(nameof(runs), "A run specification is null.");
            }

            // The override is left out here so that the paragraph override and the run override
            // below both write into one touched list. The run override is applied last and wins
            // where both set a property.
            TextStyle style = this.Resolve(paragraphStyle, spec.CharacterStyle, null).Style;
            List<string> touched = new();
            if (paragraphOverride is not null)
            {
                style = paragraphOverride.ApplyTo(style, touched);
            }

            if (spec.Override is not null)
            {
                style = spec.Override.ApplyTo(style, touched);
            }

            // The runs and reports lists stay index-aligned, one report per run.
            styledRuns.Add(new StyledRun(spec.Text, style));
            reports.Add(new StyleOverrideReport
            {
                ParagraphStyle = paragraphStyle,
                CharacterStyle = spec.CharacterStyle,
                OverriddenProperties = touched,
            });
        }

        return new ResolvedRuns(styledRuns, reports);
    }

    private ParagraphStyle? GetParagraphStyleForChain(string name)
    {
        return this.GetParagraphStyle(name);
    }

    private CharacterStyle? GetCharacterStyleForChain(string name)
    {
        return this.GetCharacterStyle(name);
    }

    private TextStyle ApplyBasedOnChain<TStyle>(
        TextStyle style,
        string name,
        Func<string, TStyle?> lookup,
        ICollection<string>? touched)
        where TStyle : CharacterProperties
    {
        var chain = new List<TStyle>();
        var visited = new HashSet<string>(StringComparer.Ordinal);
        string? next = null;
        // The walk stops at a null BasedOn, at MaxInheritanceDepth entries, or when a name
        // repeats, so a cycle that slipped past RequireAcyclic still ends instead of looping
        // forever.
        for (string? current = name;
             current is not null && chain.Count < StyleCatalog.MaxInheritanceDepth && visited.Add(current);
             current = next)
        {
            TStyle? definition = lookup(current);
            if (definition is null)
            {
                break; // an undefined "based on" target ends the inheritance chain here
            }

            chain.Add(definition);
            // Only the two known style kinds have a parent. Any other type ends the chain after
            // itself.
            next = definition switch
            {
                ParagraphStyle paragraph => paragraph.BasedOn,
                CharacterStyle character => character.BasedOn,
                _ => null,
            };
        }

        TextStyle resolved = style;
        // The chain is collected child first, so walking it backwards applies the root first and
        // lets each more specific style overwrite it. For A based on B based on C, the chain is
        // [A, B, C] and the styles apply as C, then B, then A.
        for (int i = chain.Count - 1; i >= 0; i--)
        {
            resolved = chain[i].ApplyTo(resolved, touched);
        }

        return resolved;
    }

    private string? GetParagraphChainParent(string b)
        => this.paragraphStyles.TryGetValue(b, out ParagraphStyle? s) ? s.BasedOn : null;

    private string? GetCharacterChainParent(string b)
        => this.characterStyles.TryGetValue(b, out CharacterStyle? s) ? s.BasedOn : null;

    /// <summary>
    /// Follows the <c>based on</c> chain starting at <paramref name="name"/> and throws an
    /// <see cref="ArgumentException"/> when it returns to a style already visited or grows
    /// longer than the maximum inheritance depth.
    /// </summary>
    private static void RequireAcyclic(string name, Func<string, string?> basedOn, string catalogName)
    {
        var path = new List<string> { name };
        // The start name is seeded into the set so that a chain leading back to the newly defined
        // style counts as a cycle. The path keeps the full route for the error message.
        var visited = new HashSet<string>(StringComparer.Ordinal) { name };
        for (string? parent = basedOn(name); parent is not null; parent = basedOn(parent))
        {
            path.Add(parent);
            if (!visited.Add(parent))
            {
                string chain = string.Join(" -> ", path);
                throw new ArgumentException(
                    $"The {catalogName} 'based on' chain of '{name}' is cyclic: {chain}." + " The definition was not applied.",
                    "BasedOn");
            }

            // The path includes the start name, so this throws once the chain has more than
            // MaxInheritanceDepth names, the same cap ApplyBasedOnChain walks.
            if (path.Count > StyleCatalog.MaxInheritanceDepth)
            {
                throw new ArgumentException(
                    $"The {catalogName} 'based on' chain of '{name}' is deeper than {StyleCatalog.MaxInheritanceDepth} levels.",
                    "BasedOn");
            }
        }
    }

    /// <summary>
    /// The style runs of <paramref name="text"/> under the GREP styles
    /// (<see cref="ParagraphStyle.GrepStyles"/>) of the named paragraph style. Each GREP
    /// style applies its character style to all of its matches, in order, so later
    /// entries win where matches overlap. A regular expression that times out simply
    /// does not match. Catalogue state is never modified.
    /// </summary>
    public ResolvedRuns ResolveGrep(string? paragraphStyle, string text, StyleOverride? paragraphOverride = null)
    {
        ArgumentNullException.ThrowIfNull(text);

        IReadOnlyList<GrepStyle>? grepStyles = this.LookupParagraphStyle(paragraphStyle)?.GrepStyles;
        // Empty text falls through to ResolvePlainRun, which returns no runs at all.
        if (grepStyles is null || grepStyles.Count == 0 || text.Length == 0)
        {
            return this.ResolvePlainRun(paragraphStyle, text, paragraphOverride);
        }

        // The map holds one entry per UTF-16 character, naming its character style. Null means the
        // paragraph style alone.
        string?[] map = new string?[text.Length];
        StyleCatalog.ApplyGrepStyles(text, map, grepStyles);
        return this.ResolveMappedRuns(paragraphStyle, text, map, paragraphOverride);
    }

    /// <summary>
    /// The style runs of <paramref name="text"/> under the typed style definitions on
    /// the named paragraph style: <see cref="ParagraphStyle.NestedStyles"/> (nested
    /// styles) and/or <see cref="ParagraphStyle.GrepStyles"/> (GREP styles) — whichever
    /// are present. Nested styles are processed in order, each covering the span its
    /// unit and count describe from where the previous one ended; GREP styles are then
    /// applied to their matches, in order, and override nested styles where they
    /// overlap. Neighbouring characters with the same character style form one run,
    /// resolved through <see cref="Resolve"/>. A regular expression that times out
    /// simply does not match. Catalogue state is never modified.
    /// </summary>
    public ResolvedRuns ResolveMarkup(string? paragraphStyle, string text, StyleOverride? paragraphOverride = null)
    {
        ArgumentNullException.ThrowIfNull(text);

        ParagraphStyle? definition = this.LookupParagraphStyle(paragraphStyle);
        IReadOnlyList<NestedStyle>? nested = definition?.NestedStyles;
        IReadOnlyList<GrepStyle>? grepStyles = definition?.GrepStyles;
        if (text.Length == 0 || ((nested is null || nested.Count == 0) && (grepStyles is null || grepStyles.Count == 0)))
        {
            return this.ResolvePlainRun(paragraphStyle, text, paragraphOverride);
        }

        string?[] map = new string?[text.Length];
        if (nested is not null && nested.Count > 0)
        {
            // Nested styles go in first and GREP styles afterwards overwrite the map, so GREP wins
            // wherever the two overlap.
            StyleCatalog.ApplyNestedStyles(text, map, nested);
        }

        if (grepStyles is not null && grepStyles.Count > 0)
        {
            StyleCatalog.ApplyGrepStyles(text, map, grepStyles);
        }

        return this.ResolveMappedRuns(paragraphStyle, text, map, paragraphOverride);
    }

    private ParagraphStyle? LookupParagraphStyle(string? paragraphStyle)
    {
        return paragraphStyle is not null && this.paragraphStyles.TryGetValue(paragraphStyle, out ParagraphStyle? style) ? style : null;
    }

    private ResolvedRuns ResolvePlainRun(string? paragraphStyle, string text, StyleOverride? paragraphOverride)
    {
        var runs = new List<StyledRun>();
        var reports = new List<StyleOverrideReport>();
        // Empty text yields empty run and report lists rather than a single empty run.
        if (text.Length > 0)
        {
            ResolvedStyle resolved = this.Resolve(paragraphStyle, null, paragraphOverride);
            runs.Add(new StyledRun(text, resolved.Style));
            reports.Add(resolved.Report);
        }

        return new ResolvedRuns(runs, reports);
    }

    private static void ApplyNestedStyles(string text, string?[] map, IReadOnlyList<NestedStyle> nested)
    {
        int position = 0;
        foreach (NestedStyle entry in nested)
        {
            // Once the text is used up, any remaining nested entries are ignored.
            if (position >= text.Length)
            {
                break;
            }

            int end = StyleCatalog.NestedSpanEnd(text, position, entry);
            // An entry that covers nothing is skipped without moving the position. Examples are a
            // Count of 0, or an UpToCharacter entry whose delimiter sits right at the position.
            if (end <= position)
            {
                continue;
            }

            for (int i = position; i < end; i++)
            {
                map[i] = entry.CharacterStyle;
            }

            position = end;
        }
    }

    private static void ApplyGrepStyles(string text, string?[] map, IReadOnlyList<GrepStyle> grepStyles)
    {
        foreach (GrepStyle entry in grepStyles)
        {
            MatchCollection matches;
            try
            {
                matches = entry.Regex.Matches(text);
                _ = matches.Count; // evaluates every match here, so a timeout is caught below
            }
            catch (RegexMatchTimeoutException)
            {
                continue;
            }

            foreach (Match match in matches)
            {
                if (match.Length == 0)
                {
                    continue; // zero-width matches style nothing
                }

                // The end is clamped to the map length so the writes never run past the map.
                int end = Math.Min(match.Index + match.Length, map.Length);
                for (int i = match.Index; i < end; i++)
                {
                    // Later GREP entries overwrite earlier ones, and so do later matches of the
                    // same entry.
                    map[i] = entry.CharacterStyle;
                }
            }
        }
    }

    private ResolvedRuns ResolveMappedRuns(string? paragraphStyle, string text, string?[] map, StyleOverride? paragraphOverride)
    {
        var runs = new List<StyledRun>();
        var reports = new List<StyleOverrideReport>();
        for (int start = 0; start < text.Length;)
        {
            string? segmentStyle = map[start];
            int end = start + 1;
            // Equal neighbours merge into one run. Ordinal comparison treats two nulls as equal,
            // so unstyled stretches merge too. For example, the map [null, null, "B", "B", null]
            // gives three runs.
            while (end < text.Length && string.Equals(map[end], segmentStyle, StringComparison.Ordinal))
            {
                end++;
            }

            // Every run is resolved on its own, so the paragraph override shows up in each run's
            // report.
            ResolvedStyle formatting = this.Resolve(paragraphStyle, segmentStyle, paragraphOverride);
            runs.Add(new StyledRun(text[start..end], formatting.Style));
            reports.Add(formatting.Report);
            start = end;
        }

        return new ResolvedRuns(runs, reports);
    }

    /// <summary>
    /// The style runs of <paramref name="text"/> under the nested styles of the named
    /// paragraph style. Each nested entry, in order, yields one run covering the span its
    /// unit and count describe from where the previous entry ended; entries that cover
    /// nothing are skipped. Any remaining text forms a final run in the paragraph style
    /// alone. GREP styles are not applied here — see <see cref="ResolveMarkup"/>.
    /// </summary>
    public ResolvedRuns ResolveNested(string? paragraphStyle, string text, StyleOverride? paragraphOverride = null)
    {
        ArgumentNullException.ThrowIfNull(text);

        IReadOnlyList<NestedStyle>? nested = this.LookupParagraphStyle(paragraphStyle)?.NestedStyles;
        if (nested is null || nested.Count == 0 || text.Length == 0)
        {
            return this.ResolvePlainRun(paragraphStyle, text, paragraphOverride);
        }

        var runs = new List<StyledRun>();
        var reports = new List<StyleOverrideReport>();
        int position = 0;
        foreach (NestedStyle entry in nested)
        {
            if (position >= text.Length)
            {
                break;
            }

            int end = StyleCatalog.NestedSpanEnd(text, position, entry);
            if (end <= position)
            {
                continue;
            }

            ResolvedStyle formatting = this.Resolve(paragraphStyle, entry.CharacterStyle, paragraphOverride);
            runs.Add(new StyledRun(text[position..end], formatting.Style));
            reports.Add(formatting.Report);
            position = end;
        }

        // Text left over after the nested entries forms one run in the paragraph style, with no
        // character style.
        if (position < text.Length)
        {
            ResolvedStyle rest = this.Resolve(paragraphStyle, null, paragraphOverride);
            runs.Add(new StyledRun(text[position..], rest.Style));
            reports.Add(rest.Report);
        }

        return new ResolvedRuns(runs, reports);
    }

    /// <summary>
    /// For one nested entry starting at <paramref name="position"/>, the (exclusive) end
    /// of the span its character style covers.
    /// </summary>
    private static int NestedSpanEnd(string text, int position, NestedStyle entry)
    {
        int length = text.Length;
        switch (entry.Unit)
        {
            case NestedStyleUnit.Characters:
                return Math.Min(position + entry.Count, length);
            case NestedStyleUnit.Words:
                {
                    int i = position;
                    // Only the space character separates words. Tabs and other whitespace count as
                    // part of a word. For "Hello world" with Count 1 from 0, the span ends at 6,
                    // which takes in the space after "Hello".
                    for (int words = 0; words < entry.Count && i < length; words++)
                    {
                        while (i < length && text[i] == ' ')
                        {
                            i++; // skip the spaces before the word
                        }

                        while (i < length && text[i] != ' ')
                        {
                            i++; // the word itself
                        }
                    }

                    // Trailing spaces belong to the span, so the next nested entry starts at the
                    // next word.
                    while (i < length && text[i] == ' ')
                    {
                        i++; // the spaces after the last word
                    }

                    return i;
                }

            case NestedStyleUnit.Sentences:
                {
                    int i = position;
                    for (int sentences = 0; sentences < entry.Count && i < length; sentences++)
                    {
                        // Each '!', '.' or '?' ends a sentence on its own. In "Wow... ok", Count 1
                        // ends at 4, right after the first '.'.
                        while (i < length && text[i] is not '!' and not '.' and not '?')
                        {
                            i++;
                        }

                        // When no terminator is found, the sentence runs to the end of the text.
                        if (i < length)
                        {
                            i++; // the terminator itself
                        }
                    }

                    while (i < length && text[i] == ' ')
                    {
                        i++; // the spaces after the sentence
                    }

                    return i;
                }

            case NestedStyleUnit.UpToCharacter:
                {
                    // The delimiter is excluded from the span. If it sits at the position itself,
                    // the span is empty and the entry is skipped.
                    int hit = text.IndexOf(entry.Delimiter, position);
                    return hit >= 0 ? hit : length;
                }

            case NestedStyleUnit.ThroughCharacter:
                {
                    int hit = text.IndexOf(entry.Delimiter, position);
                    // The delimiter is included. When the delimiter is missing, the span runs to
                    // the end of the text.
                    return hit >= 0 ? hit + 1 : length;
                }

            // An unrecognised unit covers the rest of the text.
            default:
                return length;
        }
    }
}

/// <summary>
/// One run of text to be resolved by <see cref="StyleCatalog.ResolveRuns"/>, with an
/// optional character style and an optional direct local override.
/// </summary>
public sealed record StyledRunSpec(string Text, string? CharacterStyle = null, StyleOverride? Override = null)
{
    /// <summary>The text of the run.</summary>
    public string Text { get; init; } = Text ?? throw new ArgumentNullException(nameof(Text));
}

/// <summary>
/// Which direct local formatting a resolution deviates from its paragraph/character
/// style — the InDesign "+" indicator accounting.
/// </summary>
public sealed record StyleOverrideReport
{
    /// <summary>The paragraph style the resolution started from, or <see langword="null"/>.</summary>
    public string? ParagraphStyle { get; init; }

    /// <summary>The character style applied on top, or <see langword="null"/>.</summary>
    public string? CharacterStyle { get; init; }

    /// <summary>Names of the properties the local override changed relative to the effective style.</summary>
    public IReadOnlyList<string> OverriddenProperties { get; init; } = [];

    /// <summary><see langword="true"/> when the style is locally overridden.</summary>
    public bool HasOverrides => this.OverriddenProperties.Count > 0;

    /// <summary>The override marker when overridden, otherwise empty.</summary>
    public string Marker => this.HasOverrides ? TypographyDefaults.OverrideMarker : string.Empty;

    /// <summary>
    /// The indicator display name: the paragraph style, then the character style (if
    /// any), then the override marker.
    /// </summary>
    public string DisplayName
        => (this.ParagraphStyle ?? TypographyDefaults.CarryoverStyleName)
           + (this.CharacterStyle is null ? string.Empty : TypographyDefaults.IpuncIdsCharacterStyleSeparatorString + this.CharacterStyle)
           + this.Marker;

    /// <summary>
    /// The display name plus the overridden-property list when there is an override.
    /// </summary>
    public override string ToString()
        => !this.HasOverrides
            ? this.DisplayName
            : this.DisplayName + TypographyDefaults.OverridePropertyListOpenBracket + string.Join(TypographyDefaults.OverridePropertyListSeparator, this.OverriddenProperties) + TypographyDefaults.OverridePropertyListCloseBracket;
}

/// <summary>
/// A resolved style together with its override report — the result of
/// <see cref="StyleCatalog.Resolve"/>.
/// </summary>
public sealed record ResolvedStyle(TextStyle Style, StyleOverrideReport Report);
