/*
 * Reads a formula expression from a label text, splitting off an optional format and default
 * value, and evaluates it against a data node. TryLies finds the first pipe that is not inside
 * quotes or brackets (TrennerIndex), takes the formula from a shared static cache
 * (HoleParsteFormel), and splits the rest into format and default. During evaluation the nested
 * context resolves each field name as a data path and converts the data value into a formula
 * value. Text converts the result back and formats it through Bindung.FormatValue, so path
 * bindings and formulas format alike. The cache is the only state shared across instances and
 * threads.
 */
using System.Collections.Concurrent;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using AlnoTo.Formeln;

namespace AlnoTo.Layout.Vorlagen;
using Formel = AlnoTo.Formeln.Formel;
using Resources = global::Resources;

/// <summary>
/// Ein Formelausdruck in einem Beschriftungstext: <c>=Kopf/Nr*Betrag</c>, optional mit Format und
/// Vorgabe – <c>=Kopf/Nr*Betrag|0,00|-</c>. Format und Vorgabe folgen nach dem ersten <c>|</c> außerhalb von
/// Anführungszeichen und eckigen Klammern.
/// </summary>
public sealed class Ausdrucksbindung
{
    /// <summary>
    /// Keyed by the trimmed formula text with ordinal comparison. Formulas that failed to parse are
    /// cached too, so the same bad text is not parsed again.
    /// </summary>
    private static readonly ConcurrentDictionary<string, Formel> _zwischengespeicherteFormeln =
        new(StringComparer.Ordinal);

    /// <summary>
    /// When the cache holds this many entries, HoleParsteFormel clears all of them rather than
    /// evicting single ones.
    /// </summary>
    private const int _obergrenzeZwischenspeicher = 1024;

    /// <summary>
    /// Private, so instances only come from TryLies, which has already checked that the formula is
    /// valid.
    /// </summary>
    private Ausdrucksbindung(Formel formel, string? format, string? vorgabe)
    {
        Formel = formel;
        Format = format;
        Vorgabe = vorgabe;
    }

    /// <summary>Die gelesene Formel.</summary>
    public Formel Formel { get; }

    /// <summary>Das optionale Format.</summary>
    public string? Format { get; }

    /// <summary>Die optionale Vorgabe.</summary>
    public string? Vorgabe { get; }

    /// <summary>Ob <paramref name="inhalt"/> ein Ausdruck ist.</summary>
    public static bool IstAusdruck(string? inhalt)
    {
        // Leading whitespace is allowed before the marker, and null is never an expression. The
        // prefix check is ordinal, so it does not depend on culture.
        return inhalt is not null && inhalt.TrimStart().AsSpan().StartsWith(Resources.StringTable.GetString0().AsSpan(), StringComparison.Ordinal);
    }

    /// <summary>Liest einen Ausdruck; schlägt der Formelteil fehl, ist <see cref="Formel.IstGueltig"/> aus.</summary>
    public static bool TryLies(string? inhalt, [NotNullWhen(true)] out Ausdrucksbindung? ausdruck, [NotNullWhen(false)] out string? fehler)
    {
        ausdruck = null;
        if (!IstAusdruck(inhalt))
        {
            fehler = Resources.StringTable.GetString1();
            return false;
        }

        // TrimStart repeats the check in IstAusdruck, and [1..] then drops the one-character
        // marker. Example: "  =Betrag|0,00|-" leaves "Betrag|0,00|-".
        string rest = inhalt!.TrimStart()[1..];
        // Equals rest.Length when there is no separator, so the slice below takes the whole text.
        // In the example the result is 6.
        int trenner = TrennerIndex(rest);
        string formeltext = rest[..trenner].Trim();
        if (formeltext.Length == 0)
        {
            fehler = Resources.StringTable.GetString2();
            return false;
        }

        Formel formel = HoleParsteFormel(formeltext);
        if (!formel.IstGueltig)
        {
            fehler = formel.Fehlermeldung ?? Resources.StringTable.GetString3();
            return false;
        }

        string? format = null;
        string? vorgabe = null;
        // The remainder is split only once more, so any further pipes stay in the default. A
        // format that is only whitespace becomes null. The default is trimmed but stays "" when
        // the text ends in a pipe: "Betrag|0,00|" gives format "0,00" and default "".
        if (trenner < rest.Length)
        {
            string[] uebrig = rest[(trenner + 1)..].Split('|', 2);
            format = uebrig[0].Trim().Length > 0 ? uebrig[0].Trim() : null;
            vorgabe = uebrig.Length > 1 ? uebrig[1].Trim() : null;
        }

        ausdruck = new Ausdrucksbindung(formel, format, vorgabe);
        fehler = null;
        return true;
    }

    /// <summary>Der ausgewertete Formelwert noch ohne Format (Fehlerwerte bleiben Fehlerwerte).</summary>
    public FormelWert Wert(IDatenKnoten knoten, Formatangaben? kultur = null)
    {
        // Text reaches this check through Wert, so both throw on a null node.
        ArgumentNullException.ThrowIfNull(knoten);
        return Formel.Auswerten(new FormulaContext(knoten, kultur ?? Formatangaben.Invariant));
    }

    /// <summary>
    /// Der in Text gewandelte Formelwert; bei einem Fehlerwert die <see cref="Vorgabe"/> oder die
    /// Fehlerwertdarstellung.
    /// </summary>
    public string Text(IDatenKnoten knoten, Formatangaben? kultur = null)
    {
        var f = kultur ?? Formatangaben.Invariant;
        FormelWert wert = Wert(knoten, f);
        if (wert.IstFehler)
        {
            // Error values skip the format entirely. The default replaces the error, and without
            // one the error's own text is shown.
            return Vorgabe ?? wert.Text;
        }

        // Converting back to DatenWert lets FormatValue apply the same number and date masks and
        // the same empty-value default as a plain path binding.
        return Bindung.FormatValue(AlsDatenWert(wert), Format, Vorgabe, f);
    }

    /// <summary>Wandelt einen <see cref="DatenWert"/> in einen <see cref="FormelWert"/>.</summary>
    public static FormelWert AlsFormelWert(DatenWert wert)
    {
        switch (wert.Art)
        {
            case DatenArt.Leer:
                return FormelWert.Leer;
            case DatenArt.Zahl:
                // The decimal is cast to double, because formulas compute with double.
                return FormelWert.Aus((double)wert.Zahl);
            case DatenArt.Datum:
                if (wert.Tag is { } tag)
                {
                    return FormelWert.Aus(tag.ToDateTime(TimeOnly.MinValue));
                }

                if (wert.Zeitpunkt is { } zeitpunkt)
                {
                    // Only the clock time is kept; the offset is dropped.
                    return FormelWert.Aus(zeitpunkt.DateTime);
                }

                // A date value with neither a day nor a point in time falls through to text.
                break;
            case DatenArt.Text:
                // Datumswerte, die nur als Text vorliegen, rechnen trotzdem als Datum.
                if (wert.TryAlsDatum(out DateOnly datum))
                {
                    return FormelWert.Aus(datum.ToDateTime(TimeOnly.MinValue));
                }
                break;
        }

        return FormelWert.Aus(wert.Text ?? string.Empty);
    }

    /// <summary>Wandelt einen <see cref="FormelWert"/> in einen <see cref="DatenWert"/>.</summary>
    public static DatenWert AlsDatenWert(FormelWert wert)
    {
        switch (wert.Art)
        {
            case FormelArt.Leer:
                return DatenWert.Leer;
            case FormelArt.Zahl:
                // Decimal.MaxValue is about 7.92e28, so this bound keeps the cast from
                // overflowing. NaN, infinities and larger numbers fall through to text.
                if (double.IsFinite(wert.Zahl) && Math.Abs(wert.Zahl) < 7.9e28)
                {
                    return DatenWert.AusZahl((decimal)wert.Zahl);
                }

                break;
            case FormelArt.Datum:
                // Midnight becomes a plain day, which matches how AlsFormelWert turns a day into
                // midnight, so day values convert back and forth unchanged.
                if (wert.Datum.TimeOfDay == TimeSpan.Zero)
                {
                    return DatenWert.AusDatum(DateOnly.FromDateTime(wert.Datum));
                }

                // The DateTimeOffset constructor throws for a Utc or Local kind whose offset does
                // not match. Unspecified makes offset zero always accepted.
                DateTime linksbuendig = DateTime.SpecifyKind(wert.Datum, DateTimeKind.Unspecified);
                return DatenWert.AusZeitpunkt(new DateTimeOffset(linksbuendig, TimeSpan.Zero));
        }

        // All other kinds, including out-of-range numbers, are kept as their text.
        return DatenWert.AusText(wert.Text);
    }

    /// <inheritdoc />
    public override string ToString() => $"{Resources.StringTable.GetString5()}{Formel.Text}" +
        $"{(Format is null && Vorgabe is null ? Resources.StringTable.GetString7() : Resources.StringTable.GetString6() + Format)}" +
        $"{(Vorgabe is null ? Resources.StringTable.GetString7() : Resources.StringTable.GetString6() + Vorgabe)}";

    /// <summary>Der Trenner ist das erste <c>|</c> außerhalb von Anführungszeichen und eckigen Klammern.</summary>
    private static int TrennerIndex(string rest)
    {
        char? offen = null;
        for (int i = 0; i < rest.Length; i++)
        {
            char z = rest[i];
            if (offen is { } zeichen)
            {
                if (z == zeichen)
                {
                    // A doubled closing character is an escape and leaves the quote or bracket
                    // open. Example: in [a|b]|0 the pipe at index 2 is skipped and 5 is returned.
                    if (i + 1 < rest.Length && rest[i + 1] == zeichen)
                    {
                        i++;
                    }
                    else
                    {
                        offen = null;
                    }
                }
            }
            else if (z == '"')
            {
                offen = '"';
            }
            else if (z == '[')
            {
                // Only the matching ']' closes the bracket, so a nested '[' is not counted.
                offen = ']';
            }
            else if (z == '|')
            {
                return i;
            }
        }

        return rest.Length;
    }

    private static Formel HoleParsteFormel(string text)
    {
        if (_zwischengespeicherteFormeln.TryGetValue(text, out Formel? formel))
        {
            return formel;
        }

        formel = Formel.Parse(text);
        // Count is a snapshot, and two threads may parse the same text at once. The last write
        // wins, and both results come from the same text.
        if (_zwischengespeicherteFormeln.Count >= _obergrenzeZwischenspeicher)
        {
            _zwischengespeicherteFormeln.Clear();
        }

        _zwischengespeicherteFormeln[text] = formel;
        return formel;
    }

    /// <summary>Der Formelkontext über einem Datenknoten.</summary>
    private sealed class FormulaContext : IFormelKontext
    {
        private readonly IDatenKnoten _knoten;
        private readonly Formatangaben _formatangaben;

        public FormulaContext(IDatenKnoten knoten, Formatangaben formatangaben)
        {
            _knoten = knoten;
            _formatangaben = formatangaben;
        }

        public FormelWert Feld(string name)
        {
            // A bad path becomes a Name error value rather than an exception, so Text can still
            // fall back to the default. The path is parsed again on every call.
            if (!DatenPfad.TryLies(name, out DatenPfad? pfad, out string? fehler))
            {
                return FormelWert.Fehlerwert(FormelFehler.Name, fehler);
            }

            return AlsFormelWert(pfad!.Wert(_knoten));
        }

        public CultureInfo Kultur
        {
            get
            {
                // InvariantCulture is read-only, so it is cloned before its number and date
                // formats are replaced. Each read builds a new culture.
                CultureInfo kultur = (CultureInfo)CultureInfo.InvariantCulture.Clone();
                kultur.NumberFormat = _formatangaben.Zahlen;
                kultur.DateTimeFormat = _formatangaben.Daten;
                return kultur;
            }
        }
    }
}
