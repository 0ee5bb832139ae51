/*
 * Models the values and lookups of a formula interpreter. FormelWert is a tagged value whose Art
 * selects which private field is valid: a number, a boolean stored as 0 or 1, text, a date, or an
 * error code with a message. Conversions such as AusObjekt and the implicit operators funnel
 * outside data into that one shape. FormelFunktionen is a fixed catalogue of built-in functions
 * searched by name. IFormelKontext supplies fields, cells, named ranges, the clock and the
 * culture, with fallback default members, and FormelKontext answers each of these from
 * dictionaries it owns.
 */
using App.Strings;

namespace AlnoTo.Formeln;

/// <summary>
/// Objektmodell des Formelinterpreters:
/// Formelwert, Fehlercode, Bezug, Funktionsmerkmal und Kontextvertrag.
/// </summary>

/// <summary>Eine vordefinierte Formelfunktion.</summary>
public sealed record FormelFunktion(string Name, string Signatur, string Beschreibung, string Kategorie);

/// <summary>
/// Verzeichnis der eingebauten Formelfunktionen.
/// </summary>
public static class FormelFunktionen
{
    /// <summary>
    /// Each row holds four localized strings in the order name, signature, description, category.
    /// Rows sharing a category reuse the same category getter, so the list is grouped by category.
    /// The list is built once when the class is first used.
    /// </summary>
    public static IReadOnlyList<FormelFunktion> Alle { get; } = [
        new(StringTable.GetString83(), StringTable.GetString84(), StringTable.GetString85(), StringTable.GetString86()),
        new(StringTable.GetString87(), StringTable.GetString88(), StringTable.GetString89(), StringTable.GetString86()),
        new(StringTable.GetString90(), StringTable.GetString91(), StringTable.GetString92(), StringTable.GetString86()),
        new(StringTable.GetString93(), StringTable.GetString94(), StringTable.GetString95(), StringTable.GetString86()),
        new(StringTable.GetString96(), StringTable.GetString97(), StringTable.GetString98(), StringTable.GetString86()),
        new(StringTable.GetString99(), StringTable.GetString100(), StringTable.GetString101(), StringTable.GetString86()),
        new(StringTable.GetString102(), StringTable.GetString103(), StringTable.GetString104(), StringTable.GetString86()),
        new(StringTable.GetString105(), StringTable.GetString106(), StringTable.GetString107(), StringTable.GetString86()),
        new(StringTable.GetString108(), StringTable.GetString109(), StringTable.GetString110(), StringTable.GetString111()),
        new(StringTable.GetString112(), StringTable.GetString113(), StringTable.GetString114(), StringTable.GetString111()),
        new(StringTable.GetString115(), StringTable.GetString116(), StringTable.GetString117(), StringTable.GetString111()),
        new(StringTable.GetString53(), StringTable.GetString118(), StringTable.GetString119(), StringTable.GetString111()),
        new(StringTable.GetString54(), StringTable.GetString120(), StringTable.GetString121(), StringTable.GetString111()),
        new(StringTable.GetString55(), StringTable.GetString122(), StringTable.GetString123(), StringTable.GetString111()),
        new(StringTable.GetString124(), StringTable.GetString125(), StringTable.GetString126(), StringTable.GetString127()),
        new(StringTable.GetString128(), StringTable.GetString129(), StringTable.GetString130(), StringTable.GetString127()),
        new(StringTable.GetString131(), StringTable.GetString132(), StringTable.GetString133(), StringTable.GetString127()),
        new(StringTable.GetString134(), StringTable.GetString135(), StringTable.GetString136(), StringTable.GetString127()),
        new(StringTable.GetString137(), StringTable.GetString138(), StringTable.GetString139(), StringTable.GetString127()),
        new(StringTable.GetString140(), StringTable.GetString141(), StringTable.GetString142(), StringTable.GetString127()),
        new(StringTable.GetString56(), StringTable.GetString143(), StringTable.GetString144(), StringTable.GetString127()),
        new(StringTable.GetString145(), StringTable.GetString146(), StringTable.GetString147(), StringTable.GetString127()),
        new(StringTable.GetString148(), StringTable.GetString149(), StringTable.GetString150(), StringTable.GetString127()),
        new(StringTable.GetString58(), StringTable.GetString151(), StringTable.GetString152(), StringTable.GetString153()),
        new(StringTable.GetString59(), StringTable.GetString154(), StringTable.GetString155(), StringTable.GetString153()),
        new(StringTable.GetString156(), StringTable.GetString157(), StringTable.GetString158(), StringTable.GetString153()),
        new(StringTable.GetString159(), StringTable.GetString160(), StringTable.GetString161(), StringTable.GetString153()),
        new(StringTable.GetString162(), StringTable.GetString163(), StringTable.GetString164(), StringTable.GetString153()),
        new(StringTable.GetString57(), StringTable.GetString165(), StringTable.GetString166(), StringTable.GetString153()),
        new(StringTable.GetString167(), StringTable.GetString168(), StringTable.GetString169(), StringTable.GetString153()),
        new(StringTable.GetString170(), StringTable.GetString171(), StringTable.GetString172(), StringTable.GetString153()),
        new(StringTable.GetString173(), StringTable.GetString174(), StringTable.GetString175(), StringTable.GetString153()),
        new(StringTable.GetString176(), StringTable.GetString177(), StringTable.GetString178(), StringTable.GetString153()),
        new(StringTable.GetString179(), StringTable.GetString180(), StringTable.GetString181(), StringTable.GetString153()),
        new(StringTable.GetString182(), StringTable.GetString183(), StringTable.GetString184(), StringTable.GetString153()),
        new(StringTable.GetString185(), StringTable.GetString186(), StringTable.GetString187(), StringTable.GetString153()),
        new(StringTable.GetString188(), StringTable.GetString189(), StringTable.GetString190(), StringTable.GetString153()),
        new(StringTable.GetString60(), StringTable.GetString191(), StringTable.GetString192(), StringTable.GetString193()),
        new(StringTable.GetString194(), StringTable.GetString195(), StringTable.GetString196(), StringTable.GetString193()),
        new(StringTable.GetString197(), StringTable.GetString198(), StringTable.GetString199(), StringTable.GetString193()),
        new(StringTable.GetString200(), StringTable.GetString201(), StringTable.GetString202(), StringTable.GetString193()),
        new(StringTable.GetString203(), StringTable.GetString204(), StringTable.GetString205(), StringTable.GetString193()),
        new(StringTable.GetString206(), StringTable.GetString207(), StringTable.GetString208(), StringTable.GetString193()),
        new(StringTable.GetString209(), StringTable.GetString210(), StringTable.GetString211(), StringTable.GetString193()),
        new(StringTable.GetString212(), StringTable.GetString213(), StringTable.GetString214(), StringTable.GetString193()),
        new(StringTable.GetString215(), StringTable.GetString216(), StringTable.GetString217(), StringTable.GetString193()),
        new(StringTable.GetString218(), StringTable.GetString219(), StringTable.GetString220(), StringTable.GetString193()),
    ];

    /// <summary>
    /// Matches names case-insensitively and returns the first match, so a later duplicate name
    /// would never be found. A null name gives null rather than throwing.
    /// </summary>
    public static FormelFunktion? Finde(string name)
        => name is null ? null : Alle.FirstOrDefault(f => string.Equals(f.Name, name, StringComparison.OrdinalIgnoreCase));
}

/// <summary>
/// Ergebnis einer Formelrechnung: Zahl, Text, Datum oder Fehler.
/// Fehler werden als Wert zurueckgegeben, nicht geworfen.
/// </summary>
public readonly struct FormelWert : IEquatable<FormelWert>
{
    /// <summary>
    /// Holds the number for Zahl and for Wahrheitswert (true as 1, false as 0); it is 0 for every
    /// other Art.
    /// </summary>
    private readonly double _zahl;
    /// <summary>
    /// Shared by two cases: the text of a Text value and the message of an error value. It is null
    /// for numbers, booleans and dates.
    /// </summary>
    private readonly string _text;
    private readonly DateTime _datum;

    /// <summary>
    /// Private so that only the factory methods can build values and keep Art consistent with the
    /// field that is actually filled.
    /// </summary>
    private FormelWert(FormelArt art, double zahl, string meldung, DateTime datum, FormelFehler fehler)
    {
        Art = art; _zahl = zahl; _text = meldung; _datum = datum; Fehler = fehler;
    }

    /// <summary>
    /// Never assigned, so it is the default struct: every field, including Art and Fehler, holds
    /// its default value.
    /// </summary>
    public static FormelWert Leer {get;}

    public FormelArt Art { get; }
    public FormelFehler Fehler { get; }
    public bool IstFehler => Art == FormelArt.Fehler;

    /// <summary>
    /// Non-numeric kinds read as 0 instead of failing, so text, dates and errors count as zero in
    /// arithmetic through this property.
    /// </summary>
    public double Zahl => Art is FormelArt.Zahl or FormelArt.Wahrheitswert ? _zahl : 0;

    /// <summary>Textdarstellung: Zahlen mit Punkt als Dezimaltrennzeichen.</summary>
    public string Text => Art switch
    {
        FormelArt.Text => _text ?? "",
        FormelArt.Fehler => Code(Fehler),
        FormelArt.Wahrheitswert => _zahl != 0 ? "WAHR" : "FALSCH",
        FormelArt.Zahl => _zahl.ToString(System.Globalization.CultureInfo.InvariantCulture),
        FormelArt.Datum => _datum.TimeOfDay == TimeSpan.Zero
            ? _datum.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture)
            : _datum.ToString("yyyy-MM-dd HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture),
        _ => ""
    };

    /// <summary>
    /// The is-pattern binds tighter than &amp;&amp;, so this is true only for a number or boolean
    /// whose stored value is non-zero; text and dates are always false.
    /// </summary>
    public bool Wahrheitswert => Art is FormelArt.Zahl or FormelArt.Wahrheitswert && _zahl != 0;
    public DateTime Datum => Art == FormelArt.Datum ? _datum : DateTime.MinValue;
    /// <summary>
    /// Only error values expose the message; Text for an error returns the short code, not this
    /// message.
    /// </summary>
    public string? Meldung => Art == FormelArt.Fehler ? _text : null;

    /// <summary>
    /// Passing null! leaves _text empty for non-text kinds; Text and Meldung never read it for
    /// those kinds.
    /// </summary>
    public static FormelWert Aus(double zahl) => new(FormelArt.Zahl, zahl, null!, default, FormelFehler.Keiner);
    public static FormelWert Aus(string text) => new(FormelArt.Text, 0, text ?? "", default, FormelFehler.Keiner);
    public static FormelWert Aus(bool wert) => new(FormelArt.Wahrheitswert, wert ? 1 : 0, null!, default, FormelFehler.Keiner);
    public static FormelWert Aus(DateTime datum) => new(FormelArt.Datum, 0, null!, datum, FormelFehler.Keiner);

    /// <summary>Wandelt einen Datenbankwert in einen Formelwert.</summary>
    public static FormelWert AusObjekt(object? wert) => wert switch
    {
        null or DBNull => Leer,
        FormelWert w => w,
        string s => Aus(s),
        bool b => Aus(b),
        double d => Aus(d),
        float f => Aus(f),
        decimal m => Aus((double)m),
        int i => Aus(i),
        long l => Aus(l),
        short or sbyte or byte or ushort or uint or ulong => Aus(Convert.ToDouble(wert, System.Globalization.CultureInfo.InvariantCulture)),
        Half h => Aus((double)h),
        nint n => Aus(n),
        nuint n => Aus(n),
        Int128 n => Aus((double)n),
        UInt128 n => Aus((double)n),
        DateTime d => Aus(d),
        DateOnly d => Aus(d.ToDateTime(TimeOnly.MinValue)),
        DateTimeOffset d => Aus(d.DateTime),
        TimeSpan t => Aus(t.TotalDays),
        TimeOnly t => Aus(t.ToTimeSpan().TotalDays),
        char c => Aus(c.ToString()),
        IFormattable f => Aus(f.ToString(null, System.Globalization.CultureInfo.InvariantCulture)),
        _ => Aus(wert.ToString() ?? "")
    };

    /// <summary>
    /// Refuses FormelFehler.Keiner, so an error value always carries a real code. Without a message
    /// the code itself is used, e.g. Fehlerwert(FormelFehler.Div0) gives Text and Meldung both
    /// "#DIV/0!".
    /// </summary>
    public static FormelWert Fehlerwert(FormelFehler fehler, string meldung = null)
        => fehler == FormelFehler.Keiner
            ? throw new ArgumentOutOfRangeException(nameof(fehler), StringTable.GetString223())
            : new FormelWert(FormelArt.Fehler, 0, meldung ?? Code(fehler), default, fehler);

    /// <summary>
    /// These conversions let methods that return FormelWert also return a double, string, bool or
    /// DateTime directly.
    /// </summary>
    public static implicit operator FormelWert(double zahl) => Aus(zahl);
    public static implicit operator FormelWert(string text) => Aus(text);
    public static implicit operator FormelWert(bool wert) => Aus(wert);
    public static implicit operator FormelWert(DateTime datum) => Aus(datum);


    /// <summary>
    /// Codes not listed, Keiner included, map to an empty string.
    /// </summary>
    public static string Code(FormelFehler fehler) => fehler switch
    {
        FormelFehler.Div0 => "#DIV/0!",
        FormelFehler.Wert => "#WERT!",
        FormelFehler.Name => "#NAME?",
        FormelFehler.Bezug => "#BEZUG!",
        FormelFehler.NV => "#NV",
        FormelFehler.Zahl => "#ZAHL!",
        _ => ""
    };

    /// <summary>
    /// Art must match first, so Aus(1.0) and Aus(true) are unequal even though both store 1.
    /// double.Equals treats NaN as equal to NaN. Errors compare by code only, so two errors with
    /// different messages are equal.
    /// </summary>
    public bool Equals(FormelWert other) => Art == other.Art && Art switch
    {
        FormelArt.Leer => true,
        FormelArt.Zahl or FormelArt.Wahrheitswert => _zahl.Equals(other._zahl),
        FormelArt.Text => string.Equals(_text, other._text, StringComparison.Ordinal),
        FormelArt.Datum => _datum == other._datum,
        FormelArt.Fehler => Fehler == other.Fehler,
        _ => false
    };
    /// <summary>
    /// Boxed comparison only succeeds against another FormelWert; any other object type is unequal.
    /// </summary>
    public override bool Equals(object? obj) => obj is FormelWert w && Equals(w);
    /// <summary>
    /// Hashes the same parts Equals compares; the error message is left out, matching equality by
    /// code. Any other Art hashes to 0.
    /// </summary>
    public override int GetHashCode() => Art switch
    {
        FormelArt.Zahl or FormelArt.Wahrheitswert => HashCode.Combine(Art, _zahl),
        FormelArt.Text => HashCode.Combine(Art, _text),
        FormelArt.Datum => HashCode.Combine(Art, _datum),
        FormelArt.Fehler => HashCode.Combine(Art, Fehler),
        _ => 0
    };
    /// <summary>
    /// Both operators delegate to Equals(FormelWert), so they follow the same rules, including NaN
    /// counting as equal.
    /// </summary>
    public static bool operator ==(FormelWert a, FormelWert b) => a.Equals(b);
    public static bool operator !=(FormelWert a, FormelWert b) => !a.Equals(b);

    /// <summary>
    /// For errors this shows the code followed by the message in parentheses; for other kinds it
    /// shows the Art name and the text.
    /// </summary>
    public override string ToString() => Art == FormelArt.Fehler
        ? $"{Text} ({Meldung})"
        : $"{Art}: {Text}";
}

/// <summary>Ein rechteckiger Zellbezug innerhalb des aktuellen Bereichs.</summary>
public readonly record struct FormelBezug(int Zeile1, int Spalte1, int Zeile2, int Spalte2)
{
    /// <summary>
    /// Single-cell form: both corners are the same cell, so IstZelle is true.
    /// </summary>
    public FormelBezug(int zeile, int spalte) : this(zeile, spalte, zeile, spalte) { }
    public bool IstZelle => Zeile1 == Zeile2 && Spalte1 == Spalte2;

    /// <summary>
    /// Parsing is delegated to Formel.ParseReference; a null result means the text could not be
    /// read as a reference.
    /// </summary>
    public static FormelBezug? Lies(string text) => Formel.ParseReference(text);
}

/// <summary>
/// Vertrag zwischen Formelinterpreter und Anwendung. Der Interpreter kennt
/// weder Tabelle noch Datenbankzugriffe; alle Werte kommen ueber den Kontext.
/// </summary>
public interface IFormelKontext
{
    /// <summary>Wert eines benannten Feldes der aktuellen Zeile.</summary>
    FormelWert Feld(string name) => FormelWert.Fehlerwert(FormelFehler.Name, StringTable.GetString238() + name + StringTable.GetString43());

    /// <summary>Wert einer absoluten Zelle des aktuellen Bereichs.</summary>
    FormelWert Zelle(int zeile, int spalte) => FormelWert.Fehlerwert(FormelFehler.Bezug, StringTable.GetString239());

    /// <summary>Zellbezug eines definierten Namens.</summary>
    FormelBezug? Name(string name) => null;

    /// <summary>Zeitpunkt fuer HEUTE().</summary>
    DateTime Jetzt() => DateTime.Now;

    /// <summary>Kultur zur Umwandlung von Zahlen und Datum aus Zeichenketten.</summary>
    System.Globalization.CultureInfo Kultur => System.Globalization.CultureInfo.InvariantCulture;
}

/// <summary>Dictionary-basierter Kontext fuer Tests und einfache Berechnungen.</summary>
public sealed class FormelKontext : IFormelKontext
{
    /// <summary>
    /// Field names match case-insensitively, so a field stored under one spelling is found under
    /// any other letter case.
    /// </summary>
    public Dictionary<string, FormelWert> Felder { get; } = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Keyed by absolute row and column; a cell that was never set reads as Leer in Zelle.
    /// </summary>
    public Dictionary<(int Zeile, int Spalte), FormelWert> Zellen { get; } = [];
    /// <summary>
    /// Maps a defined name, matched case-insensitively, to the cells it covers.
    /// </summary>
    public Dictionary<string, FormelBezug> Namen { get; } = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Replaceable clock so that tests can make HEUTE() deterministic; it is called anew on every
    /// Jetzt call.
    /// </summary>
    public Func<DateTime> Uhr { get; set; } = () => DateTime.Now;
    /// <summary>
    /// Implements IFormelKontext.Kultur; it starts invariant and can be set to another culture for
    /// parsing numbers and dates from text.
    /// </summary>
    public System.Globalization.CultureInfo Kultur { get; set; } = System.Globalization.CultureInfo.InvariantCulture;

    /// <summary>
    /// An unknown field yields a #NAME? error value rather than an exception, built the same way as
    /// the interface's default member.
    /// </summary>
    public FormelWert Feld(string name)
        => Felder.TryGetValue(name, out var wert) ? wert :
            FormelWert.Fehlerwert(FormelFehler.Name, StringTable.GetString238() + name + StringTable.GetString43());

    /// <summary>
    /// Unlike the interface default, which reports a #BEZUG! error, a missing cell here yields
    /// Leer, so sparse cell tables behave as blank cells.
    /// </summary>
    public FormelWert Zelle(int zeile, int spalte)
        => Zellen.TryGetValue((zeile, spalte), out var wert) ? wert : FormelWert.Leer;

    /// <summary>
    /// Returns null for an unknown name, the same result as the interface default.
    /// </summary>
    public FormelBezug? Name(string name)
        => Namen.TryGetValue(name, out var bezug) ? bezug : null;

    /// <summary>
    /// Delegates to Uhr, so replacing Uhr changes the result of every later call.
    /// </summary>
    public DateTime Jetzt() => Uhr();
}
