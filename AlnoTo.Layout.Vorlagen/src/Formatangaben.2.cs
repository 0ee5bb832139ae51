using System.Globalization;

namespace AlnoTo.Layout.Vorlagen;

/// <summary>
/// Die Zahlen- und Datumsformate, nach denen <see cref="Platzhalter.Ersetze"/> einen Inhalt
/// einträgt. Eingebaut sind de-CH, de-DE, fr-CH, it-CH und en-US; dazu kommt die unabhängige
/// Kultur <see cref="Invariant"/>.
/// </summary>
public sealed class Formatangaben : IFormatProvider
{
    private readonly NumberFormatInfo _zahlen;
    private readonly DateTimeFormatInfo _daten;

    private Formatangaben(string name, NumberFormatInfo zahlen, DateTimeFormatInfo daten)
    {
        Name = name;
        // The read-only wrappers keep callers from changing the shared static instances through
        // Zahlen or Daten.
        _zahlen = NumberFormatInfo.ReadOnly(zahlen);
        _daten = DateTimeFormatInfo.ReadOnly(daten);
    }

    /// <summary>Der Name der Kultur; leer bei der unabhängigen Kultur.</summary>
    public string Name { get; }

    /// <summary>Die Zahlenformate.</summary>
    public NumberFormatInfo Zahlen => _zahlen;

    /// <summary>Die Datumsformate.</summary>
    public DateTimeFormatInfo Daten => _daten;

    /// <summary>
    /// Das eingebaute Format einer Kultur, geschrieben 'de-CH' oder 'de_CH'. Leer oder
    /// 'invariant' ergibt <see cref="Invariant"/>, ein unbekannter Name <c>null</c>.
    /// </summary>
    public static Formatangaben? Zu(string? name)
    {
        // "de_CH" becomes "de-CH". Matching below ignores case, so "DE-ch" also finds DeCh.
        string n = (name ?? string.Empty).Trim().Replace('_', '-');
        if (n.Length == 0 || n.Equals("invariant", StringComparison.OrdinalIgnoreCase))
        {
            return Invariant;
        }

        // An unknown name gives null, not Invariant. Only Eingebaut is searched, so formats made
        // with Aus are never found here.
        return Eingebaut.FirstOrDefault(a => a.Name.Equals(n, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>Ein eigenes Format, das sich wie die eingebauten verhält. Die Angaben werden kopiert.</summary>
    public static Formatangaben Aus(string name, NumberFormatInfo zahlen, DateTimeFormatInfo daten)
    {
        ArgumentNullException.ThrowIfNull(name);
        ArgumentNullException.ThrowIfNull(zahlen);
        ArgumentNullException.ThrowIfNull(daten);
        // The cloned copies mean later changes to the caller's objects do not reach this format.
        return new Formatangaben(name, (NumberFormatInfo)zahlen.Clone(), (DateTimeFormatInfo)daten.Clone());
    }

    /// <summary>Die Formatangaben, die ein <c>string.Format</c> oder eine ToString-Überladung mit der Kultur verlangt.</summary>
    public object? GetFormat(Type? formatType) => formatType == typeof(NumberFormatInfo) ? _zahlen : formatType == typeof(DateTimeFormatInfo) ? _daten : null;

    public override string ToString() => Name.Length == 0 ? "invariant" : Name;

    /// <summary>
    /// Month arrays must have 13 entries, with the last one empty for the Gregorian calendar, or
    /// the DateTimeFormatInfo setters throw. Static initializers run in textual order, so these
    /// arrays must stay above DeCh and DeDe, or those would be built from null.
    /// </summary>
    private static readonly string[] DeutscheMonate =
    [
        "Januar", "Februar", "März", "April", "Mai", "Juni", "Juli", "August", "September", "Oktober", "November", "Dezember", ""
    ];

    private static readonly string[] DeutscheMonateKurz =
    [
        "Jan.", "Feb.", "März", "Apr.", "Mai", "Juni", "Juli", "Aug.", "Sept.", "Okt.", "Nov.", "Dez.", ""
    ];

    /// <summary>
    /// Day arrays need exactly 7 entries, starting with Sunday as in DayOfWeek.
    /// </summary>
    private static readonly string[] DeutscheTage = ["Sonntag", "Montag", "Dienstag", "Mittwoch", "Donnerstag", "Freitag", "Samstag"];

    private static readonly string[] DeutscheTageKurz = ["So.", "Mo.", "Di.", "Mi.", "Do.", "Fr.", "Sa."];

    /// <summary>Die unabhängige Kultur: Zahlen mit '.', Datum 'MM/dd/yyyy'.</summary>
    public static Formatangaben Invariant { get; } = new("", (NumberFormatInfo)NumberFormatInfo.InvariantInfo.Clone(), (DateTimeFormatInfo)DateTimeFormatInfo.InvariantInfo.Clone());

    /// <summary>Das Schweizer Hochdeutsch: Zahlen mit '.' und Tausender-Apostroph, Datum 'dd.MM.yyyy', Währung CHF links gesetzt.</summary>
    public static Formatangaben DeCh { get; } = new(
        "de-CH",
        BaueZahlen(".", "’", "CHF", waehrungPositiv: 2, waehrungNegativ: 2, prozentPositiv: 1),
        BaueDaten("dd.MM.yyyy", "dddd, d. MMMM yyyy", "HH:mm", "HH:mm:ss", DeutscheMonate, DeutscheMonateKurz, DeutscheTage, DeutscheTageKurz)
    );

    /// <summary>Das deutsche Hochdeutsch: Zahlen mit ',' und '.', Datum 'dd.MM.yyyy', Währung € rechts gesetzt.</summary>
    public static Formatangaben DeDe { get; } = new(
        "de-DE",
        BaueZahlen(",", ".", "€", waehrungPositiv: 3, waehrungNegativ: 8, prozentPositiv: 0),
        BaueDaten("dd.MM.yyyy", "dddd, d. MMMM yyyy", "HH:mm", "HH:mm:ss", DeutscheMonate, DeutscheMonateKurz, DeutscheTage, DeutscheTageKurz)
    );

    /// <summary>Das Schweizer Französisch: Zahlen mit ',' und schmalem Zwischenraum als Tausendertrennzeichen, Datum 'dd.MM.yyyy'.</summary>
    public static Formatangaben FrCh { get; } = new(
        "fr-CH",
        BaueZahlen(",", "\u202f", "CHF", waehrungPositiv: 3, waehrungNegativ: 8, prozentPositiv: 0),
        BaueDaten(
            "dd.MM.yyyy",
            "dddd, d MMMM yyyy",
            "HH:mm",
            "HH:mm:ss",
            [
                "janvier", "février", "mars", "avril", "mai", "juin", "juillet", "août", "septembre", "octobre", "novembre", "décembre", ""
            ],
            [
                "janv.", "févr.", "mars", "avr.", "mai", "juin", "juil.", "août", "sept.", "oct.", "nov.", "déc.", ""
            ],
            ["dimanche", "lundi", "mardi", "mercredi", "jeudi", "vendredi", "samedi"],
            ["dim.", "lun.", "mar.", "mer.", "jeu.", "ven.", "sam."]
        )
    );

    /// <summary>Das Schweizer Italienisch: Zahlen wie de-CH, Datum 'dd.MM.yyyy'.</summary>
    public static Formatangaben ItCh { get; } = new(
        "it-CH",
        BaueZahlen(".", "’", "CHF", waehrungPositiv: 2, waehrungNegativ: 2, prozentPositiv: 1),
        BaueDaten(
            "dd.MM.yyyy",
            "dddd, d MMMM yyyy",
            "HH:mm",
            "HH:mm:ss",
            ["gennaio", "febbraio", "marzo", "aprile", "maggio", "giugno", "luglio", "agosto", "settembre", "ottobre", "novembre", "dicembre", ""],
            ["gen", "feb", "mar", "apr", "mag", "giu", "lug", "ago", "set", "ott", "nov", "dic", ""],
            ["domenica", "lunedì", "martedì", "mercoledì", "giovedì", "venerdì", "sabato"],
            ["dom", "lun", "mar", "mer", "gio", "ven", "sab"]
        )
    );

    /// <summary>Das amerikanische Englisch: Zahlen mit '.' und ',', Datum 'M/d/yyyy', Währung $ links gesetzt, Monatsnamen von <c>DateTimeFormatInfo.InvariantInfo</c>.</summary>
    public static Formatangaben EnUs { get; } = new(
        "en-US",
        BaueZahlen(".", ",", "$", waehrungPositiv: 0, waehrungNegativ: 1, prozentPositiv: 1),
        BaueDaten(
            "M/d/yyyy",
            "dddd, MMMM d, yyyy",
            "h:mm tt",
            "h:mm:ss tt",
            DateTimeFormatInfo.InvariantInfo.MonthNames.ToArray(),
            DateTimeFormatInfo.InvariantInfo.AbbreviatedMonthNames.ToArray(),
            DateTimeFormatInfo.InvariantInfo.DayNames.ToArray(),
            DateTimeFormatInfo.InvariantInfo.AbbreviatedDayNames.ToArray()
        )
    );

    /// <summary>Alle eingebauten Länderformate; die unabhängige Kultur zählt nicht dazu.</summary>
    public static IReadOnlyList<Formatangaben> Eingebaut { get; } = [DeCh, DeDe, FrCh, ItCh, EnUs];

    /// <summary>Baut die Zahlenangaben aus Dezimaltrennzeichen, Tausendertrennzeichen und Währung.</summary>
    private static NumberFormatInfo BaueZahlen(string dezimal, string tausender, string waehrung, int waehrungPositiv, int waehrungNegativ, int prozentPositiv)
    {
        // Starting from invariant keeps everything not set below, such as group sizes of 3 and the
        // '-' sign.
        var z = (NumberFormatInfo)NumberFormatInfo.InvariantInfo.Clone();
        z.NumberDecimalSeparator = z.CurrencyDecimalSeparator = z.PercentDecimalSeparator = dezimal;
        z.NumberGroupSeparator = z.CurrencyGroupSeparator = z.PercentGroupSeparator = tausender;
        z.CurrencySymbol = waehrung;
        z.CurrencyPositivePattern = waehrungPositiv;
        z.CurrencyNegativePattern = waehrungNegativ;
        z.PercentPositivePattern = prozentPositiv;
        // The negative percent pattern uses the same index as the positive one: 0 gives "-n %" and
        // 1 gives "-n%".
        z.PercentNegativePattern = prozentPositiv;
        return z;
    }

    /// <summary>Baut die Datumsangaben aus den Mustern und den Namenslisten.</summary>
    private static DateTimeFormatInfo BaueDaten(
        string kurz, string lang, string zeitKurz, string zeitLang, string[] monate, string[] monateKurz, string[] tage, string[] tageKurz
    )
    {
        var d = (DateTimeFormatInfo)DateTimeFormatInfo.InvariantInfo.Clone();
        d.ShortDatePattern = kurz;
        d.LongDatePattern = lang;
        d.ShortTimePattern = zeitKurz;
        d.LongTimePattern = zeitLang;
        // For de-CH, the "F" format gives "dddd, d. MMMM yyyy HH:mm:ss".
        d.FullDateTimePattern = lang + " " + zeitLang;
        // A '/' in a format string is replaced by DateSeparator. Any pattern without '/' gets ".".
        d.DateSeparator = kurz.Contains('/', StringComparison.Ordinal) ? "/" : ".";
        // Genitive names are used when a day number precedes the month, as in "d. MMMM". Here they
        // are the same as the plain names.
        d.MonthNames = d.MonthGenitiveNames = monate;
        d.AbbreviatedMonthNames = d.AbbreviatedMonthGenitiveNames = monateKurz;
        d.DayNames = tage;
        d.AbbreviatedDayNames = d.ShortestDayNames = tageKurz;
        // Only a short date pattern starting with 'M' (en-US) gives a Sunday week start. All
        // others start on Monday.
        d.FirstDayOfWeek = kurz.StartsWith('M') ? DayOfWeek.Sunday : DayOfWeek.Monday;
        return d;
    }
}
