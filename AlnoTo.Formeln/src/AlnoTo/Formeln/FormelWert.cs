using System.Globalization;

namespace AlnoTo.Formeln;

/// <summary>Die Art eines Formelwerts.</summary>
public enum FormelArt : byte
{
    /// <summary>Keine Zelle, ein leerer Bezug -- als Zahl 0, als Text leer, als Datum kein Datum.</summary>
    Leer,

    /// <summary>Eine Zahl -- immer als double gerechnet.</summary>
    Zahl,

    /// <summary>Ein Text.</summary>
    Text,

    /// <summary>Ein Wahrheitswert.</summary>
    Wahrheitswert,

    /// <summary>Ein Datum.</summary>
    Datum,

    /// <summary>Ein Fehlerwert.</summary>
    Fehler
}

/// <summary>
/// Die Art eines Fehlerwerts.
/// </summary>
public enum FormelFehler : byte
{
    /// <summary>
    /// Keiner must stay the zero member. Leer is default(FormelWert), so its Fehler is Keiner only
    /// while this holds, and Fehlerwert rejects Keiner.
    /// </summary>
    Keiner,

    /// <summary>#DIV/0!</summary>
    Div0,

    /// <summary>#VALUE!</summary>
    Wert,

    /// <summary>#NAME?</summary>
    Name,

    /// <summary>#REF!</summary>
    Bezug,

    /// <summary>#N/A</summary>
    NV,

    /// <summary>#NUM!</summary>
    Zahl
}

/// <summary>
/// Ein Formelwert -- die Art und der Wert.
/// </summary>
public readonly struct FormelWert : IEquatable<FormelWert>
{
    /// <summary>
    /// Only the Aus factories and Fehlerwert call this, so each value fills just the field of its
    /// Art and leaves the rest at default. Equals and GetHashCode read only that field.
    /// </summary>
    private FormelWert(FormelArt art, double zahl, string? text, DateTime datum, FormelFehler fehler)
    {
        Art = art;
        _zahl = zahl;
        _text = text;
        _datum = datum;
        Fehler = fehler;
    }

    /// <summary>Der Wert der Zelle, die keinen hat -- kein Datum, als Zahl 0, als Text "".</summary>
    public static FormelWert Leer => default;

    /// <summary>Die Art des Werts.</summary>
    public FormelArt Art { get; }

    /// <summary>
    /// Holds the number for Zahl and 1 or 0 for Wahrheitswert. The two Arts share this slot.
    /// </summary>
    private readonly double _zahl;
    /// <summary>
    /// Text for Text, never null there because Aus(string) turns null into "". For Fehler it holds
    /// the message. For Leer it stays null.
    /// </summary>
    private readonly string? _text;
    /// <summary>
    /// Equality uses DateTime ==, which compares ticks only, so values that differ only in Kind are
    /// equal.
    /// </summary>
    private readonly DateTime _datum;

    /// <summary>Die Art des Fehlerwerts -- bei keinem Fehlerwert Keiner.</summary>
    public FormelFehler Fehler { get; }

    /// <summary>Ob der Wert ein Fehlerwert ist.</summary>
    public bool IstFehler => Art == FormelArt.Fehler;

    /// <summary>Der Wert als Zahl -- nur Zahl und Wahrheitswert, alles andere ist 0.</summary>
    public double Zahl => Art switch
    {
        FormelArt.Zahl => _zahl,
        FormelArt.Wahrheitswert => _zahl,
        _ => 0
    };

    /// <summary>Der Wert als Text -- ein Datum als yyyy-MM-dd, mit Uhrzeit, wenn es eine hat.</summary>
    public string Text => Art switch
    {
        FormelArt.Text => _text ?? "",
        FormelArt.Fehler => Code(Fehler),
        FormelArt.Wahrheitswert => _zahl != 0 ? "TRUE" : "FALSE",
        FormelArt.Zahl => _zahl.ToString(CultureInfo.InvariantCulture),
        FormelArt.Datum => _datum.TimeOfDay == TimeSpan.Zero
            ? _datum.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)
            : _datum.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture),
        _ => ""
    };

    /// <summary>Der Wert als Wahrheitswert -- ein Text ist nie wahr.</summary>
    public bool Wahrheitswert => Art is FormelArt.Zahl or FormelArt.Wahrheitswert && _zahl != 0;

    /// <summary>Der Wert als Datum -- ein Wert, der kein Datum ist, ist ohne Datum.</summary>
    public DateTime Datum => Art == FormelArt.Datum ? _datum : DateTime.MinValue;

    /// <summary>Die Meldung eines Fehlerwerts, sonst nichts.</summary>
    public string? Meldung => Art == FormelArt.Fehler ? _text : null;

    /// <summary>Ein Zahlenwert.</summary>
    public static FormelWert Aus(double zahl) => new(FormelArt.Zahl, zahl, null, default, FormelFehler.Keiner);

    /// <summary>Ein Textwert.</summary>
    public static FormelWert Aus(string text) => new(FormelArt.Text, 0, text ?? "", default, FormelFehler.Keiner);

    /// <summary>Ein Wahrheitswert.</summary>
    public static FormelWert Aus(bool wert) => new(FormelArt.Wahrheitswert, wert ? 1 : 0, null, default, FormelFehler.Keiner);

    /// <summary>Ein Datumswert.</summary>
    public static FormelWert Aus(DateTime datum) => new(FormelArt.Datum, 0, null, datum, FormelFehler.Keiner);

    /// <summary>Ein beliebiger Wert nach seiner Art.</summary>
    public static FormelWert AusObjekt(object? wert) => wert switch
    {
        null or DBNull => Leer,
        FormelWert w => w,
        string t => Aus(t),
        bool b => Aus(b),
        double d => Aus(d),
        float f => Aus(f),
        decimal m => Aus((double)m),
        int i => Aus(i),
        long l => Aus(l),
        short or sbyte or byte or ushort or uint or ulong => Aus(Convert.ToDouble(wert, CultureInfo.InvariantCulture)),
        Half h => Aus((double)h),
        nint g => Aus(g),
        nuint g => Aus(g),
        Int128 g => Aus((double)g),
        UInt128 g => Aus((double)g),
        DateTime d => Aus(d),
        DateOnly d => Aus(d.ToDateTime(TimeOnly.MinValue)),
        DateTimeOffset o => Aus(o.DateTime),
        TimeSpan s => Aus(s.TotalDays),
        TimeOnly z => Aus(z.ToTimeSpan().TotalDays),
        char c => Aus(c.ToString()),
        IFormattable f => Aus(f.ToString(null, CultureInfo.InvariantCulture)),
        _ => Aus(wert.ToString() ?? "")
    };

    /// <summary>Ein Fehlerwert.</summary>
    public static FormelWert Fehlerwert(FormelFehler fehler, string? meldung = null)
        => fehler == FormelFehler.Keiner
            ? throw new ArgumentOutOfRangeException(nameof(fehler), "Ein Fehlerwert braucht einen Fehler.")
            : new(FormelArt.Fehler, 0, meldung ?? Code(fehler), default, fehler);

    /// <summary>
    /// These let plain literals stand for values. A null string becomes an empty Text, not Leer,
    /// and the two are not equal.
    /// </summary>
    public static implicit operator FormelWert(double zahl) => Aus(zahl);

    public static implicit operator FormelWert(string text) => Aus(text);

    public static implicit operator FormelWert(bool wert) => Aus(wert);

    public static implicit operator FormelWert(DateTime datum) => Aus(datum);

    /// <summary>Der Excel-Code eines Fehlerwerts.</summary>
    public static string Code(FormelFehler fehler) => fehler switch
    {
        FormelFehler.Div0 => "#DIV/0!",
        FormelFehler.Wert => "#VALUE!",
        FormelFehler.Name => "#NAME?",
        FormelFehler.Bezug => "#REF!",
        FormelFehler.NV => "#N/A",
        FormelFehler.Zahl => "#NUM!",
        _ => ""
    };

    /// <summary>
    /// Art und Wert gleich -- Zahl 1 und 1,0 sind derselbe Wert, nur der Wahrheitswert und
    /// der Zahlenwert sind keiner.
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
    /// A boxed FormelWert compares by Art and value as well.
    /// </summary>
    public override bool Equals(object? obj) => obj is FormelWert w && Equals(w);

    /// <summary>Der Hash auf Art und Wert.</summary>
    public override int GetHashCode() => Art switch
    {
        FormelArt.Zahl or FormelArt.Wahrheitswert => System.HashCode.Combine(Art, _zahl),
        FormelArt.Text => System.HashCode.Combine(Art, _text),
        FormelArt.Datum => System.HashCode.Combine(Art, _datum),
        FormelArt.Fehler => System.HashCode.Combine(Art, Fehler),
        _ => 0
    };

    /// <summary>
    /// Art must match, so 1 and TRUE are unequal. Zahl uses double.Equals, so NaN == NaN is true
    /// here, unlike on plain doubles.
    /// </summary>
    public static bool operator ==(FormelWert a, FormelWert b) => a.Equals(b);

    public static bool operator !=(FormelWert a, FormelWert b) => !a.Equals(b);

    /// <summary>
    /// An error built without a message shows its code twice, e.g. "#N/A (#N/A)".
    /// </summary>
    public override string ToString() => Art == FormelArt.Fehler ? $"{Text} ({Meldung})" : $"{Art}: {Text}";
}
