namespace AlnoTo.Fonts;

/// <summary>
/// Ein Stück Text, das vollständig aus einer einzigen physischen Schrift gezeichnet wird. Die Läufe entstehen,
/// indem der Text zeichenweise gegen die Schriftkette geprüft wird (<see cref="ResolvedFont.Resolve"/>).
/// </summary>
/// <param name="Font">Die Schrift, aus der dieser Lauf gezeichnet wird.</param>
/// <param name="Text">Der zusammenhängende Auszug.</param>
public readonly record struct FontRun(PhysicalFont Font, string Text);

/// <summary>
/// Ein Zeichen, das keine Schrift der Kette abdeckt.
/// </summary>
/// <param name="Codepoint">Der Unicodepunkt des unabgedeckten Zeichens.</param>
/// <param name="Position">Die Stelle im Text.</param>
public readonly record struct UnresolvedGlyph(int Codepoint, int Position);

/// <summary>
/// Das Ergebnis von <see cref="ResolvedFont.Resolve"/> — die segmentierten Läufe samt den unabgedeckten Zeichen.
/// </summary>
/// <param name="Runs">Die Läufe in Textreihenfolge.</param>
/// <param name="Unresolved">Die Zeichen, die in der ganzen Kette fehlen.</param>
public sealed record FontResolution(
    IReadOnlyList<FontRun> Runs,
    IReadOnlyList<UnresolvedGlyph> Unresolved);

/// <summary>
/// Die Art des Ersatzes in einer Schriftkette.
/// </summary>
public enum FallbackMode
{
    /// <summary>Fehlende Zeichen werden aus den Fallback-Schriften ersetzt.</summary>
    Substitute,

    /// <summary>Nur die eigene Schrift.</summary>
    Strict,
}

/// <summary>
/// Eine Schriftkette — Erstwahl, die Fallbacks in Rangordnung und die Ersatzart.
/// </summary>
public sealed class ResolvedFont
{
    private readonly PhysicalFont _primary;
    private readonly IReadOnlyList<PhysicalFont> _fallbacks;

    /// <param name="primary">Die Erstwahl.</param>
    /// <param name="fallbacks">Die Fallback-Schriften in Rangordnung; leer, wenn keine.</param>
    /// <param name="mode">Art des Ersatzes der ganzen Kette.</param>
    public ResolvedFont(PhysicalFont primary, IReadOnlyList<PhysicalFont>? fallbacks = null,
        FallbackMode mode = FallbackMode.Substitute)
    {
        ArgumentNullException.ThrowIfNull(primary);
        // Null entries are rejected up front. The list itself is kept as given.
        if (fallbacks != null)
        {
            foreach (var f in fallbacks)
            {
                if (f == null)
                {
                    throw new ArgumentNullException(nameof(fallbacks));
                }
            }
        }

        _primary = primary;
        _fallbacks = fallbacks ?? [];
        Mode = mode;
    }

    /// <summary>
    /// Die Erstwahl.
    /// </summary>
    public PhysicalFont Primary => _primary;

    /// <summary>
    /// Die Art des Ersatzes der ganzen Kette.
    /// </summary>
    public FallbackMode Mode { get; }

    /// <summary>
    /// Zerlegt den Text in Läufe je Schrift; Zeichen, die keine Schrift abdeckt, werden der Erstwahl zugeschlagen
    /// und in <see cref="FontResolution.Unresolved"/> gemeldet.
    /// </summary>
    /// <exception cref="ArgumentNullException">Wenn <paramref name="text"/> null ist.</exception>
    public FontResolution Resolve(string text)
    {
        ArgumentNullException.ThrowIfNull(text);

        var runs = new List<FontRun>();
        var unresolved = new List<UnresolvedGlyph>();

        PhysicalFont? currentFont = null;
        var runStart = 0;

        var i = 0;
        while (i < text.Length)
        {
            var c = text[i];
            int cp;
            int charLen;
            // Only a well-formed surrogate pair is combined. A lone surrogate is checked as a code
            // point on its own.
            if (char.IsHighSurrogate(c) && i + 1 < text.Length && char.IsLowSurrogate(text[i + 1]))
            {
                cp = char.ConvertToUtf32(c, text[i + 1]);
                charLen = 2;
            }
            else
            {
                cp = c;
                charLen = 1;
            }

            // A character no font covers is still given the primary font, so it joins a
            // neighbouring primary run instead of starting a run of its own.
            var font = SelectFont(cp, out var covered);
            if (!covered)
            {
                // Position is the UTF-16 index of the character, not the count of code points
                // before it.
                unresolved.Add(new UnresolvedGlyph(cp, i));
            }

            if (currentFont == null)
            {
                currentFont = font;
                runStart = i;
            }
            else if (!ReferenceEquals(font, currentFont))
            {
                runs.Add(new FontRun(currentFont, text[runStart..i]));
                currentFont = font;
                runStart = i;
            }

            i += charLen;
        }

        // Empty text produces no runs and no unresolved characters.
        if (currentFont != null)
        {
            runs.Add(new FontRun(currentFont, text[runStart..]));
        }

        return new FontResolution(runs, unresolved);
    }

    /// <summary>
    /// Die Breite eines Textes bei der angegebenen Schriftgröße als Summe der Breiten seiner Läufe.
    /// </summary>
    /// <param name="text">Der Text.</param>
    /// <param name="fontSize">Die Schriftgröße.</param>
    /// <returns>Die Summe der Laufbreiten.</returns>
    public double Measure(string text, double fontSize)
    {
        // Unresolved characters are measured with the primary font, because Resolve assigns them
        // to it. A null text throws from Resolve.
        var resolution = Resolve(text);
        var total = 0.0;
        foreach (var run in resolution.Runs)
        {
            total += run.Font.Measure(run.Text, fontSize);
        }

        return total;
    }

    /// <summary>
    /// Die erste einbettbare, abdeckende Schrift: zuerst die Erstwahl, dann (außer bei <see cref="FallbackMode.Strict"/>) die Fallbacks in Rangordnung; sonst die
    /// Erstwahl mit <paramref name="covered"/> = false.
    /// </summary>
    private PhysicalFont SelectFont(int codepoint, out bool covered)
    {
        // A font that is not embeddable is never chosen, even when it covers the code point.
        if (_primary.IsEmbeddable && _primary.Covers(codepoint))
        {
            covered = true;
            return _primary;
        }

        foreach (var candidate in _fallbacks)
        {
            if (Mode == FallbackMode.Substitute && candidate.IsEmbeddable && candidate.Covers(codepoint))
            {
                covered = true;
                return candidate;
            }
        }

        covered = false;
        return _primary;
    }
}
