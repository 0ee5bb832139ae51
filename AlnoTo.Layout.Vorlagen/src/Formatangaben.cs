/*
 * Provides fixed number and date formats for a small set of named cultures and an invariant one,
 * so formatted template text does not depend on the machine's culture settings. Each static
 * instance is built once during type initialization: ErzeugeZahlen and ErzeugeDaten clone the
 * invariant format objects, then overwrite separators, patterns and names, and the private
 * constructor freezes both with ReadOnly. Zu looks up an instance by name, Aus builds a custom one
 * from copies, and GetFormat lets the instance act as an IFormatProvider for .NET formatting
 * calls.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace AlnoTo.Layout.Vorlagen;

using System.Globalization;

/// Formatangaben für Zahlen und Daten einer Dokumentvorlage.
///
/// Layout-Texte werden deterministisch erzeugt; daher bleiben nur fest verdrahtete Kulturen erlaubt.
/// Die Einstellungen tragen `.NET`-Benennungen wie `de-DE` oder `de-CH` und definieren eigene
/// Zahlen- und Datumszeichen, ohne die reproduzierbare Gestaltung an globale
/// Betriebssystemeinstellungen zu binden.
public sealed class Formatangaben : IFormatProvider
{
    /// <summary>
    /// Static fields initialize in textual order, so these arrays must stay above the instances
    /// that use them; moved below, they would still be null when those instances are built. Month
    /// arrays hold 13 entries because the DateTimeFormatInfo month-name setters require that
    /// length, with the last entry left empty.
    /// </summary>
    private static readonly string[] AlteMonate = [
        "Jänner", "Februar", "März", "April", "Mai", "Juni", "Juli",
        "August", "September", "Oktober", "November", "Dezember", string.Empty];
    private static readonly string[] AlteMonateKurz = [
        "Jän", "Feb", "März", "Apr", "Mai", "Juni", "Juli", "Aug",
        "Sep", "Okt", "Nov", "Dez", string.Empty];
    /// <summary>
    /// Exactly 7 entries, starting with Sunday, as the day-name setters require; TageKurz also
    /// fills ShortestDayNames.
    /// </summary>
    private static readonly string[] TageKurz = ["So", "Mo", "Di", "Mi", "Do", "Fr", "Sa"];
    private static readonly string[] Tagesnamen = ["Sonntag", "Montag", "Dienstag", "Mittwoch", "Donnerstag", "Freitag", "Samstag"];
    /// <summary>
    /// Cloning gives this instance its own format objects instead of the shared invariant ones; its
    /// empty name matches CultureInfo.InvariantCulture.Name.
    /// </summary>
    private static readonly Formatangaben Invariantes = new(
        string.Empty,
        (NumberFormatInfo)NumberFormatInfo.InvariantInfo.Clone(),
        (DateTimeFormatInfo)DateTimeFormatInfo.InvariantInfo.Clone());
    private static readonly Formatangaben Schweiz = new(
        "de-CH",
        ErzeugeZahlen(".", "'", "Fr.", 2, 2, 1),
        ErzeugeDaten("dd.MM.yyyy", "d. MMMM yyyy", "HH:mm", "HH:mm:ss", AlteMonate, AlteMonateKurz, Tagesnamen, TageKurz));
    private static readonly Formatangaben Deutschland = new(
        "de-DE",
        ErzeugeZahlen(",", ".", "\u20ac", 3, 8, 0),
        ErzeugeDaten("dd.MM.yyyy", "d. MMMM yyyy", "HH:mm", "HH:mm:ss", AlteMonate, AlteMonateKurz, Tagesnamen, TageKurz));
    private static readonly Formatangaben Frankreich = new(
        "fr-CH",
        ErzeugeZahlen(",", "'", "Fr.", 3, 8, 0),
        ErzeugeDaten("dd.MM.yyyy", "d MMMM yyyy", "HH:mm", "HH:mm:ss", ["janvier", "février", "mars", "avril", "mai", "juin", "juillet", "août", "septembre", "octobre", "novembre", "décembre", string.Empty], ["janv", "févr", "mars", "avr", "mai", "juin", "juil", "août", "sept", "oct", "nov", "déc", string.Empty], ["dimanche", "lundi", "mardi", "mercredi", "jeudi", "vendredi", "samedi"], ["di", "lu", "ma", "me", "je", "ve", "sa"]));
    private static readonly Formatangaben Italien = new(
        "it-CH",
        ErzeugeZahlen(".", "'", "Fr.", 2, 2, 1),
        ErzeugeDaten("dd.MM.yyyy", "d MMMM yyyy", "HH:mm", "HH:mm:ss", ["gennaio", "febbraio", "marzo", "aprile", "maggio", "giugno", "luglio", "agosto", "settembre", "ottobre", "novembre", "dicembre", string.Empty], ["gen", "feb", "mar", "apr", "mag", "giu", "lug", "ago", "set", "ott", "nov", "dic", string.Empty], ["domenica", "lunedì", "martedì", "mercoledì", "giovedì", "venerdì", "sabato"], ["do", "lu", "mar", "me", "gi", "ve", "sa"]));
    /// <summary>
    /// The spread copies the invariant English month and day names into new arrays, 13 months and 7
    /// days.
    /// </summary>
    private static readonly Formatangaben Englisch = new(
        "en-US",
        ErzeugeZahlen(".", ",", "$", 0, 1, 1),
        ErzeugeDaten("MM/dd/yyyy", "MMMM d, yyyy", "h:mm tt", "h:mm:ss tt",
            [.. DateTimeFormatInfo.InvariantInfo.MonthNames],
            [.. DateTimeFormatInfo.InvariantInfo.AbbreviatedMonthNames],
            [.. DateTimeFormatInfo.InvariantInfo.DayNames],
            [.. DateTimeFormatInfo.InvariantInfo.AbbreviatedDayNames]));
    /// <summary>
    /// Must come after the instances it lists, or it would capture nulls; Invariant is left out and
    /// Zu handles it separately.
    /// </summary>
    private static readonly IReadOnlyList<Formatangaben> EingebauteListe = [Schweiz, Deutschland, Frankreich, Italien, Englisch];
    private readonly NumberFormatInfo Zahlenformat;
    private readonly DateTimeFormatInfo Datumsformat;
    /// Invariante Standardkultur.
    public static Formatangaben Invariant => Invariantes;
    /// Schweizer Einstellung für Vorlagen mit `.NET`-Benennung `de-CH`.
    public static Formatangaben DeCh => Schweiz;
    /// Deutsche Einstellung für Vorlagen mit `.NET`-Benennung `de-DE`.
    public static Formatangaben DeDe => Deutschland;
    /// Französische Einstellung für Vorlagen mit `.NET`-Benennung `fr-CH`.
    public static Formatangaben FrCh => Frankreich;
    /// Italienische Einstellung für Vorlagen mit `.NET`-Benennung `it-CH`.
    public static Formatangaben ItCh => Italien;
    /// Englisch/US-Einstellung für Vorlagen mit `.NET`-Benennung `en-US`.
    public static Formatangaben EnUs => Englisch;
    /// Liste der eingebauten abweichenden Kultureinstellungen.
    public static IReadOnlyList<Formatangaben> Eingebaut => EingebauteListe;
    /// `.NET`-Benennung der Kultureinstellung.
    public string Name { get; }
    /// Zahlenformat dieser Einstellung.
    public NumberFormatInfo Zahlen => Zahlenformat;
    /// Datumsformat dieser Einstellung.
    public DateTimeFormatInfo Daten => Datumsformat;

    /// <summary>
    /// ReadOnly makes any later setter call on Zahlen or Daten throw, so callers cannot change a
    /// shared instance.
    /// </summary>
    private Formatangaben(string name, NumberFormatInfo zahlen, DateTimeFormatInfo daten)
    {
        Name = name;
        Zahlenformat = NumberFormatInfo.ReadOnly(zahlen);
        Datumsformat = DateTimeFormatInfo.ReadOnly(daten);
    }

    /// Sucht eine eingebaute abweichende Einstellung unabhängig von Groß- und Kleinschreibung.
    public static Formatangaben? Zu(string name)
    {
        // Null, blank, or the invariant name gives Invariant, and an unknown name gives null. For
        // example, " DE_ch " trims to "DE_ch", becomes "DE-ch", and matches "de-CH" ignoring case.
        var kennung = (name ?? string.Empty).Trim().Replace('_', '-');
        if (kennung.Length == 0 || kennung.Equals(CultureInfo.InvariantCulture.Name, StringComparison.OrdinalIgnoreCase))
            return Invariant;
        return EingebauteListe.FirstOrDefault(c => c.Name.Equals(kennung, StringComparison.OrdinalIgnoreCase));
    }

    /// Erzeugt eine unveränderliche Kultureinstellung aus Namen, Zahlenformat und Datumsformat.
    public static Formatangaben Aus(string name, NumberFormatInfo zahlen, DateTimeFormatInfo daten)
    {
        ArgumentNullException.ThrowIfNull(name); ArgumentNullException.ThrowIfNull(zahlen); ArgumentNullException.ThrowIfNull(daten);
        // The clones mean later changes to the caller's objects do not reach the new instance. The
        // name is not checked or registered, so Zu never returns this instance.
        return new Formatangaben(name, (NumberFormatInfo)zahlen.Clone(), (DateTimeFormatInfo)daten.Clone());
    }

    /// Gibt ein Zahlen- oder Datumsformat ab, sonst `null`.
    public object? GetFormat(Type? formatType) =>
        formatType == typeof(NumberFormatInfo) ? Zahlenformat :
        formatType == typeof(DateTimeFormatInfo) ? Datumsformat :
        null;

    /// Gibt die `.NET`-Benennung zurück; die invariante Einstellung ergibt deshalb einen leeren Namen.
    public override string ToString() => Name.Length == 0 ? CultureInfo.InvariantCulture.Name : Name;

    /// Erzeugt ein Zahlenformat, das alle numerischen Formatbereiche derselben Kultur folgt.
    private static NumberFormatInfo ErzeugeZahlen(string dezimal, string gruppe, string symbol, int waehrungsmuster, int negativWaehrung, int prozentmuster)
    {
        // Starting from an invariant clone keeps every property not set below, such as the digits
        // and the negative sign, at its invariant value.
        var result = (NumberFormatInfo)NumberFormatInfo.InvariantInfo.Clone();
        // Plain numbers, currency and percent share one decimal separator, and the next line gives
        // them one group separator, so all numeric formats of a culture agree.
        result.NumberDecimalSeparator = result.CurrencyDecimalSeparator = result.PercentDecimalSeparator = dezimal;
        result.NumberGroupSeparator = result.CurrencyGroupSeparator = result.PercentGroupSeparator = gruppe;
        result.CurrencySymbol = symbol;
        result.CurrencyPositivePattern = waehrungsmuster;
        result.CurrencyNegativePattern = negativWaehrung;
        // The positive and negative percent patterns get the same value.
        result.PercentPositivePattern = result.PercentNegativePattern = prozentmuster;
        return result;
    }

    /// Erzeugt ein Datumsformat ohne Rückgriff auf die aktuelle Maschinenkultur.
    private static DateTimeFormatInfo ErzeugeDaten(string datum, string langesDatum, string zeit, string langeZeit, string[] monate, string[] monateKurz, string[] tage, string[] tageKurz)
    {
        var result = (DateTimeFormatInfo)DateTimeFormatInfo.InvariantInfo.Clone();
        result.ShortDatePattern = datum; result.LongDatePattern = langesDatum; result.ShortTimePattern = zeit; result.LongTimePattern = langeZeit;
        // Joins the long date and long time; for example, "d. MMMM yyyy" and "HH:mm:ss" give "d.
        // MMMM yyyy HH:mm:ss".
        result.FullDateTimePattern = langesDatum + " " + langeZeit;
        // The separator is derived from the short pattern: "MM/dd/yyyy" gives "/", and every other
        // pattern gives ".".
        result.DateSeparator = datum.Contains('/', StringComparison.Ordinal) ? "/" : ".";
        // The genitive names are set to the same arrays because .NET uses them when a day number
        // precedes "MMMM", as in "d. MMMM yyyy"; this keeps month names identical in every
        // pattern.
        result.MonthNames = result.MonthGenitiveNames = monate; result.AbbreviatedMonthNames = result.AbbreviatedMonthGenitiveNames = monateKurz;
        result.DayNames = tage; result.AbbreviatedDayNames = result.ShortestDayNames = tageKurz;
        // A month-first short pattern, such as "MM/dd/yyyy", makes Sunday the first day of the
        // week; "dd.MM.yyyy" gives Monday.
        result.FirstDayOfWeek = datum.StartsWith('M') ? DayOfWeek.Sunday : DayOfWeek.Monday;
        return result;
    }
}
