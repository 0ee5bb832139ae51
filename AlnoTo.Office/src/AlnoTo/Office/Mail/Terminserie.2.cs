/*
 * Models a recurring appointment as an immutable rule plus a set of struck dates and a list of
 * occurrences with their own times and texts. The rule holds a kind code, a period, a weekday
 * mask, a day or position value, a first and last date, a time of day and a duration. Lies turns
 * binary data into an instance, AusRegel builds one from FREQ/INTERVAL rule text, and Regel writes
 * text in the same form. Vorkommen expands the rule for a time window through Tage, which steps
 * day, week or month periods and asks TagImMonat for the date within a month, then merges in the
 * exceptions. MitAusnahme and Ohne return new instances, and Schreibe either repeats the bytes
 * read or, through Baue, writes a fresh little-endian image whose time values are minutes since
 * 1601.
 */
using System.Globalization;
using System.Text;

namespace AlnoTo.Office.Mail;

/// <summary>
/// Wiederholender Termin im Binärformat, wie Outlook ihn speichert: Regel, gestrichene und abweichende
/// Vorkommen. Die Daten werden gelesen, geändert und wieder geschrieben; außerdem lässt sich die Regel
/// als Text ausgeben und aus Text aufbauen.
/// </summary>
public sealed partial class Terminserie
{
    // Höchstens so viele Perioden werden durchlaufen, auch wenn das Zeitfenster von Vorkommen
    // beliebig lang ist.
    private const int MaxSchritte = 100_000;

    /// <summary>
    /// Kind codes stored in _art. Tage gives the daily and weekly codes their own loops and sends
    /// every other code to the month loop; the Hijri codes share the branches of their plain
    /// monthly counterparts, using the same Gregorian month stepping.
    /// </summary>
    private const int ArtTaeglich = 0;
    private const int ArtWoechentlich = 1;
    private const int ArtMonatlich = 2;
    private const int ArtMonatlichNter = 3;
    private const int ArtMonatlichLetzter = 4;
    private const int ArtHijriMonatlich = 10;
    private const int ArtHijriNter = 11;
    private const int ArtHijriLetzter = 12;

    /// <summary>
    /// Units of _periode depend on _art: minutes for daily (AusRegel multiplies days by 1440),
    /// weeks for weekly, months for all monthly kinds, with yearly stored as a multiple of 12.
    /// </summary>
    private readonly int _art;
    private readonly uint _periode;
    /// <summary>
    /// Weekday bit mask with bit n set for DayOfWeek value n, so Sunday is bit 0 and Monday is 2.
    /// </summary>
    private readonly uint _tage;
    /// <summary>
    /// For ArtMonatlich this is the day of the month; for the "n-th" kinds it is the position 1 to
    /// 4, where 5 or more means the last match.
    /// </summary>
    private readonly uint _wert;
    private readonly DayOfWeek _ersterTag;
    /// <summary>
    /// _start and _ende are dates; _ende is inclusive, because Tage compares with &lt;=.
    /// </summary>
    private readonly DateTime _start;
    private readonly DateTime _ende;
    private readonly TimeSpan _beginn;
    private readonly TimeSpan _dauer;
    private readonly HashSet<DateTime> _weg;
    private readonly List<Serienvorkommen> _ausnahmen;
    private readonly uint _endeArt;
    private readonly uint _anzahl;
    /// <summary>
    /// Raw bytes that Schreibe returns as a copy. MitAusnahme, the exception branch of Ohne and
    /// AusRegel build instances without it, so their output is always rebuilt by Baue.
    /// </summary>
    private readonly byte[]? _quelle;

    private Terminserie(int art, uint periode, uint tage, uint wert, DayOfWeek ersterTag, DateTime start,
        DateTime ende, TimeSpan beginn, TimeSpan dauer, HashSet<DateTime> weg, List<Serienvorkommen> ausnahmen,
        uint endeArt = 0, uint anzahl = 0, byte[]? quelle = null)
    {
        _quelle = quelle;
        _art = art;
        _periode = periode;
        _tage = tage;
        _wert = wert;
        _ersterTag = ersterTag;
        _start = start;
        _ende = ende;
        _beginn = beginn;
        _dauer = dauer;
        _weg = weg;
        _ausnahmen = ausnahmen;
        // A passed end code inside the known range is kept; anything else is derived from the end
        // date. For example, the default 0 with an end of 4500-08-31 yields EndeNie, while
        // 2024-12-31 yields EndeDatum.
        _endeArt = endeArt is >= EndeDatum and <= EndeNie ? endeArt
            : ende.Year >= 4500 ? EndeNie
            : EndeDatum;
        _anzahl = anzahl;
    }

    private const uint EndeDatum = 0x2021;
    private const uint EndeAnzahl = 0x2022;
    private const uint EndeNie = 0x2023;

    /// <summary>Liest die Binärdaten einer Serie. Unbrauchbares ergibt <c>null</c>.</summary>
    public static Terminserie? Lies(byte[] daten)
    {
        ArgumentNullException.ThrowIfNull(daten);
        // Only the three listed exception types become null; any other exception thrown while
        // reading propagates to the caller.
        try { return LiesOderWirf(daten); }
        catch (Exception e) when (e is ArgumentOutOfRangeException or IndexOutOfRangeException or InvalidDataException)
        {
            return null;
        }
    }

    /// <summary>
    /// Texte in der Datei sind <i>ANSI</i>-Texte (Zeichensatztabelle 1252), kein UTF-8.
    /// </summary>
    private static string Ansi(ReadOnlySpan<byte> b)
    {
        // If code page 1252 is not available from the provider, Latin-1 is used, which maps the
        // same bytes for most characters.
        Encoding kodierung = CodePagesEncodingProvider.Instance.GetEncoding(1252) ?? Encoding.Latin1;
        return kodierung.GetString(b);
    }

    public DateTime Start => _start;
    public DateTime Ende => _ende;

    /// <summary>Alle Vorkommen, die einen Teil des Zeitraums einnehmen.</summary>
    public IReadOnlyList<Serienvorkommen> Vorkommen(DateTime von, DateTime bis)
    {
        var liste = new List<Serienvorkommen>();

        // Vorkommen, die VOR dem Zeitraum beginnen, aber hineinragen, müssen berücksichtigt werden.
        DateTime ab = von.Date.AddDays(-Math.Ceiling(_dauer.TotalDays));
        foreach (DateTime tag in Tage(ab, bis))
        {
            // MitAusnahme also strikes the day of each exception, so the regular occurrence there
            // is suppressed and the exception added below takes its place.
            if (_weg.Contains(tag)) continue;
            DateTime vorBeginn = tag + _beginn;
            DateTime vorEnde = vorBeginn + _dauer;
            // Kept only if it starts before bis and either ends after von, or has zero length and
            // starts at or after von. With von at 10:00, an occurrence from 09:00 to 10:00 is
            // dropped, but a zero-length one at 10:00 is kept.
            if (vorBeginn >= bis || !(vorEnde > von || vorEnde == vorBeginn && vorBeginn >= von)) continue;
            liste.Add(new Serienvorkommen(vorBeginn, vorEnde));
        }

        // Exceptions pass the same overlap test but not the _weg check, because their own days are
        // always struck.
        liste.AddRange(_ausnahmen.Where(a => a.Beginn < bis && (a.Ende > von || a.Ende == a.Beginn && a.Beginn >= von)));
        return [.. liste.OrderBy(v => v.Beginn)];
    }

    /// <summary>Die Tage (nur der Beginn des Vorkommens), auf die die Serie fällt.</summary>
    private System.Collections.Generic.IEnumerable<DateTime> Tage(DateTime ab, DateTime bis)
    {
        // The last candidate date is the earlier of the window's end date and the series end. A
        // bis at midnight still lets that day through here; the begin check in Vorkommen then
        // drops it.
        DateTime letzter = bis.Date < _ende ? bis.Date : _ende;
        if (ab < _start) ab = _start;
        int schritte = 0;

        switch (_art)
        {
            case ArtTaeglich:
                // The period is stored in minutes, so 2880 gives a step of 2 days; anything below
                // one day is treated as 1.
                int abstand = (int)Math.Max(1u, _periode / 1440);
                // Gleich an das Zeitfenster heranspringen, statt vom Serienbeginn an zu zählen.
                long ersterTag = Math.Max(0, (ab - _start).Days / abstand - 1);
                // schritte++ caps the loop at MaxSchritte iterations even when the window reaches
                // far into a never-ending series.
                for (DateTime tag = _start.AddDays(ersterTag * abstand);
                     tag <= letzter && schritte++ < MaxSchritte;
                     tag = tag.AddDays(abstand))
                {
                    if (tag >= ab) yield return tag;
                }
                yield break;

            case ArtWoechentlich:
                // Moves back to the configured first day of the week. For a Wednesday start with
                // Monday first, (3 - 1 + 7) % 7 = 2 days back; for a Sunday start, 6 days back.
                DateTime wochenanfang = _start.AddDays(-(((int)_start.DayOfWeek - (int)_ersterTag + 7) % 7));
                // Weeks to skip, rounded down to a whole period and one period earlier. Example:
                // ab 5 weeks after the week start with a period of 2 gives 5 / 2 - 1 = 1 period,
                // so 2 weeks.
                long erste = Math.Max(0, (ab - wochenanfang).Days / 7 / _periode - 1) * _periode;
                for (DateTime anfang = wochenanfang.AddDays(erste * 7);
                     anfang <= letzter && schritte++ < MaxSchritte;
                     anfang = anfang.AddDays(7 * _periode))
                {
                    for (int d = 0; d < 7; d++)
                    {
                        DateTime tag = anfang.AddDays(d);
                        // The first period week can begin before _start, so dates before the
                        // series start are filtered as well as those outside the window.
                        if ((_tage & 1 << (int)tag.DayOfWeek) != 0 && tag >= ab && tag >= _start && tag <= letzter)
                            yield return tag;
                    }
                }
                yield break;
        }

        // Monatlich bzw. jährlich. Beim Jährlichen liegt „Monate“ als Vielfaches von zwölf in der Periode.
        DateTime ersterMonat = new(_start.Year, _start.Month, 1);
        // Whole months from the start month to ab, rounded down to the period, minus one period.
        // Example: start in January, ab in November, period 3: 10 / 3 - 1 = 2, so the loop begins
        // 6 months later in July.
        long ersterDurchschnitt = Math.Max(0, ((ab.Year - ersterMonat.Year) * 12 + ab.Month - ersterMonat.Month) / _periode - 1) * _periode;
        for (DateTime monat = ersterMonat.AddMonths((int)ersterDurchschnitt);
             monat <= letzter && schritte++ < MaxSchritte;
             monat = monat.AddMonths((int)_periode))
        {
            // TagImMonat returns null when no day in the month matches the mask, and such a month
            // yields nothing.
            if (TagImMonat(monat) is { } tag && tag >= ab && tag >= _start && tag <= letzter)
                yield return tag;
        }
    }

    /// <summary>Der Tag, auf den die Serie im Monat ab <paramref name="monat"/> fällt.</summary>
    private DateTime? TagImMonat(DateTime monat)
    {
        // Returns a date in the month that starts at monat. The last-day kinds give the final day,
        // the n-th kinds pick from the matching weekdays, and the rest use _wert as the day of the
        // month.
        int tageImMonat = DateTime.DaysInMonth(monat.Year, monat.Month);
        switch (_art)
        {
            case ArtMonatlichLetzter or ArtHijriLetzter:
                return monat.AddDays(tageImMonat - 1);
            case ArtMonatlichNter or ArtHijriNter:
                // All days of the month whose weekday is in the mask, in order. With several
                // weekdays in the mask, the position counts across all of them, so Mon to Fri with
                // position 5 gives the last weekday of the month.
                var passende = Enumerable.Range(0, tageImMonat)
                    .Select(t => monat.AddDays(t))
                    .Where(t => (_tage & 1 << (int)t.DayOfWeek) != 0)
                    .ToList();
                if (passende.Count == 0) return null;
                // A position of 5 or more, or one beyond the number of matches, takes the last
                // match; a position of 0 is treated as 1.
                return _wert >= 5 || _wert > passende.Count ? passende[^1] : passende[(int)Math.Max(1u, _wert) - 1];
            default:
                // The day is clamped to the month's length, so day 31 falls on 28 February in
                // 2023, and 0 becomes 1.
                return monat.AddDays(Math.Clamp((int)_wert, 1, tageImMonat) - 1);
        }
    }

    /// <summary>Wie viele Vorkommen eine eigene Zeit haben.</summary>
    public int GeaenderteTermine => _ausnahmen.Count;

    /// <summary>Alle abweichenden Vorkommen in Reihenfolge.</summary>
    public IReadOnlyList<Serienvorkommen> Ausnahmen =>
        [.. _ausnahmen.OrderBy(a => a.Beginn)];

    /// <summary>Das Vorkommen des <paramref name="original"/>-Tages bekommt eine eigene Zeit, einen eigenen Betreff und Ort.</summary>
    public Terminserie MitAusnahme(DateTime original, DateTime beginn, DateTime ende, string? betreff, string? ort)
    {
        // A prior exception for the same day is replaced; it is matched by Original, or by Beginn
        // when Original is unset.
        DateTime tag = original.Date;
        var ausnahmen = _ausnahmen.Where(a => (a.Original ?? a.Beginn).Date != tag).ToList();
        // An end before the begin is clamped to the begin. Original records the regular start time
        // on that day, which Baue writes as the original time.
        ausnahmen.Add(new Serienvorkommen(beginn, ende < beginn ? beginn : ende, betreff, ort)
            { Original = tag + _beginn });
        // new(_weg) { tag } copies the struck dates and adds the day, leaving this instance
        // unchanged.
        return new Terminserie(_art, _periode, _tage, _wert, _ersterTag, _start, _ende, _beginn, _dauer,
            new(_weg) { tag }, ausnahmen, _endeArt, _anzahl);
    }

    /// <summary>Das Vorkommen fällt aus; eine vorhandene abweichende Zeit fällt weg.</summary>
    public Terminserie Ohne(DateTime original)
    {
        DateTime tag = original.Date;
        // An existing exception on that day is removed and the day stays struck; otherwise the
        // work goes to OhneTag.
        if (_ausnahmen.Any(a => (a.Original ?? a.Beginn).Date == tag))
        {
            var ausnahmen = _ausnahmen.Where(a => (a.Original ?? a.Beginn).Date != tag).ToList();
            return new Terminserie(_art, _periode, _tage, _wert, _ersterTag, _start, _ende, _beginn, _dauer,
                new(_weg) { tag }, ausnahmen, _endeArt, _anzahl);
        }
        return OhneTag(tag);
    }

    /// <summary>Die gestrichenen Tage.</summary>
    public IReadOnlyList<DateTime> Geloescht => [.. _weg.Order()];

    /// <summary>
    /// Baut eine Serie aus einem Regeltext, wie ihn <see cref="Regel"/> liefert.
    /// Unbekanntes ergibt <c>null</c>.
    /// </summary>
    public static Terminserie? AusRegel(string regel, DateTime beginn, DateTime ende,
        IEnumerable<DateTime>? geloescht = null)
    {
        // Keys are matched case-insensitively and values are upper-cased. A later duplicate key
        // overwrites an earlier one, and a part without '=' or with an empty name rejects the
        // whole rule.
        ArgumentNullException.ThrowIfNull(regel);
        var teile = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        string? Wert(string name) => teile.GetValueOrDefault(name);
        foreach (string teil in regel.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            int g = teil.IndexOf('=', StringComparison.Ordinal);
            if (g <= 0) return null;
            teile[teil[..g]] = teil[(g + 1)..].ToUpperInvariant();
        }
        // Any key outside this list makes the result null instead of being ignored.
        if (teile.Keys.Except(new[] { "FREQ", "INTERVAL", "COUNT", "UNTIL", "BYDAY", "BYMONTHDAY", "BYMONTH", "BYSETPOS", "WKST" }, StringComparer.OrdinalIgnoreCase).Any())
            return null; // Unverstandene Teile werden abgelehnt
        // INTERVAL defaults to 1 and must be between 1 and 999.
        uint periode = 1;
        if (Wert("INTERVAL") is { } v
            && (!uint.TryParse(v, CultureInfo.InvariantCulture, out periode) || periode > 999 || periode == 0))
        {
            return null;
        }
        var tage = new List<(int Stelle, int Wochentag)>();
        foreach (string t in (Wert("BYDAY") ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            // The last two characters must be a weekday code, and any prefix must parse as an
            // integer position: "-1FR" gives (-1, 5), "2MO" gives (2, 1) and "MO" gives (0, 1).
            int w = Array.IndexOf(Kuerzel, t.Length >= 2 ? t[^2..] : t);
            int s = 0;
            if (w < 0 || t.Length > 2 && !int.TryParse(t[..^2], CultureInfo.InvariantCulture, out s))
                return null;
            tage.Add((s, w));
        }
        uint maske = tage.Aggregate(0u, (m, t) => m | (uint)(1 << t.Wochentag));
        // A missing or unknown WKST falls back to Monday (index 1).
        int wochenTag = Wert("WKST") is { } wt ? Array.IndexOf(Kuerzel, wt) is >= 0 and var i ? i : 1 : 1;
        var ersterTag = (DayOfWeek)wochenTag;

        int art;
        uint wert = 0;
        string freq = Wert("FREQ") ?? "";
        if (freq == "DAILY" && tage.Count == 0 && Wert("BYMONTHDAY") is null
            && Wert("BYMONTH") is null && Wert("BYSETPOS") is null)
        {
            // Days become minutes here, so INTERVAL=2 is stored as 2880.
            periode = periode * 1440;
            art = ArtTaeglich;
        }
        else if (freq == "WEEKLY" && tage.All(t => t.Stelle == 0) && Wert("BYMONTHDAY") is null
            && Wert("BYMONTH") is null && Wert("BYSETPOS") is null)
        {
            art = ArtWoechentlich;
            // Weekly without BYDAY repeats on the weekday of beginn.
            if (maske == 0) maske = 1u << (int)beginn.DayOfWeek;
        }
        else if (freq == "MONTHLY" || freq == "YEARLY")
        {
            // Yearly is stored as months, so INTERVAL=2 becomes 24. The month stepping in Tage
            // then starts from beginn's month.
            if (freq == "YEARLY") periode *= 12;
            // BYMONTH is accepted only for YEARLY and only as the plain month number of beginn:
            // "3" matches March, "03" does not.
            if (Wert("BYMONTH") is { } monat && (freq != "YEARLY" || monat != beginn.Month.ToString(CultureInfo.InvariantCulture)))
                return null;
            // null means no BYSETPOS; 1 to 4 and -1 are kept, and any other value becomes 0, which
            // the next line rejects.
            int? stellung = Wert("BYSETPOS") is { } st
                ? int.TryParse(st, CultureInfo.InvariantCulture, out int position) && (position is >= 1 and <= 4 or -1) ? position : 0
                : null;
            if (stellung == 0) return null;
            if (Wert("BYMONTHDAY") is { } tagImMonat)
            {
                // BYMONTHDAY excludes BYDAY and BYSETPOS and must be 1 to 31 or -1; -1 selects the
                // last-day kind.
                if (tage.Count > 0 || stellung is not null || !int.TryParse(tagImMonat, CultureInfo.InvariantCulture, out int imMonat)
                    || imMonat is < -1 or 0 or > 31)
                {
                    return null;
                }
                if (imMonat == -1) { art = ArtMonatlichLetzter; }
                else { art = ArtMonatlich; wert = (uint)imMonat; }
            }
            else if (tage.Count == 1 && stellung is null && tage[0].Stelle is >= 1 and <= 4 or -1)
            {
                // A single positioned day such as "-1FR" becomes the n-th kind, with -1 stored as
                // 5 (last).
                art = ArtMonatlichNter; wert = (uint)(tage[0].Stelle == -1 ? 5 : tage[0].Stelle);
            }
            else if (tage.Count >= 1 && tage.All(t => t.Stelle == 0) && stellung is { } s)
            {
                // Several positionless days with BYSETPOS, e.g. BYDAY=MO,TU,WE,TH,FR;BYSETPOS=-1,
                // select the last weekday of the month.
                art = ArtMonatlichNter; wert = (uint)(s == -1 ? 5 : s);
            }
            else if (tage.Count == 0 && stellung is null)
            {
                // Without BYDAY or BYMONTHDAY, the day of the month comes from beginn.
                art = ArtMonatlich; wert = (uint)beginn.Day;
            }
            else return null;
        }
        else return null;

        var entfallene = new HashSet<DateTime>((geloescht ?? Array.Empty<DateTime>()).Select(t => t.Date));
        // An end before the begin gives a zero duration.
        TimeSpan dauer = ende < beginn ? TimeSpan.Zero : ende - beginn;
        DateTime tag0 = beginn.Date;
        if (Wert("COUNT") is { } zahl)
        {
            // COUNT must be 1 to 9999 and cannot be combined with UNTIL.
            if (!uint.TryParse(zahl, CultureInfo.InvariantCulture, out uint anzahl) || anzahl > 9999 || anzahl == 0
                || Wert("UNTIL") is not null)
            {
                return null;
            }
            // A temporary open-ended series lists matching dates from the first day; the COUNT-th
            // date becomes the end date. If there are fewer dates, the default value makes the
            // result null.
            var zwischen = new Terminserie(art, periode, maske, wert, ersterTag, tag0, OhneEnde,
                beginn.TimeOfDay, dauer, new(), new());
            DateTime w = zwischen.Tage(tag0, OhneEnde).Take((int)anzahl).LastOrDefault();
            return w == default ? null
                : new Terminserie(art, periode, maske, wert, ersterTag, tag0, w,
                    beginn.TimeOfDay, dauer, entfallene, new(), EndeAnzahl, anzahl);
        }
        DateTime bis = OhneEnde;
        if (Wert("UNTIL") is { } endeText)
        {
            if (DateTime.TryParseExact(endeText, "yyyyMMdd", CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime ganz))
                bis = ganz;
            else if (DateTime.TryParseExact(endeText.TrimEnd('Z'), "yyyyMMdd'T'HHmmss", CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime zeitig))
            {
                // A trailing Z marks UTC, which is converted to local time; without it the time is
                // taken as local.
                DateTime als = endeText.EndsWith('Z') ? DateTime.SpecifyKind(zeitig, DateTimeKind.Utc).ToLocalTime() : zeitig;
                // The time of day is subtracted before taking the date. UNTIL=20240110T090000 with
                // a 09:00 start gives 10 January; with a 10:00 start it gives 9 January.
                bis = (als - beginn.TimeOfDay).Date;
            }
            else return null;
        }
        // No end kind is passed, so the constructor sets EndeNie for OhneEnde and EndeDatum
        // otherwise.
        return bis < tag0 ? null
            : new Terminserie(art, periode, maske, wert, ersterTag, tag0, bis, beginn.TimeOfDay, dauer, entfallene, new());
    }

    /// <summary>
    /// Die Serie als Regeltext (FREQ=…;INTERVAL=…), wie ihn andere Kalenderprogramme verstehen.
    /// </summary>
    public string Regel(bool ganztaegig)
    {
        // Lists the masked weekdays starting from the first day of the week; with Monday first, a
        // Sunday and Wednesday mask gives "WE,SU".
        string Tage() => string.Join(',', Enumerable.Range(0, 7)
            .Select(t => (t + (int)_ersterTag) % 7)
            .Where(t => (_tage & 1 << t) != 0)
            .Select(t => Kuerzel[t]));
        string Zahl(uint z) => z.ToString(CultureInfo.InvariantCulture);

        var m = new StringBuilder();
        // A monthly kind whose period is a multiple of 12 is written as YEARLY, with BYMONTH taken
        // from the start month.
        bool jaehrlich = _art is not ArtTaeglich and not ArtWoechentlich && _periode % 12 == 0;
        switch (_art)
        {
            case ArtTaeglich:
                m.Append("FREQ=DAILY;INTERVAL=").Append(Zahl(Math.Max(1, _periode / 1440)));
                break;
            case ArtWoechentlich:
                m.Append("FREQ=WEEKLY;INTERVAL=").Append(Zahl(_periode)).Append(";BYDAY=").Append(Tage())
                    .Append(";WKST=").Append(Kuerzel[(int)_ersterTag]);
                break;
            default:
                m.Append(jaehrlich ? "FREQ=YEARLY;INTERVAL=" + Zahl(_periode / 12) + ";BYMONTH=" + Zahl((uint)_start.Month)
                    : "FREQ=MONTHLY;INTERVAL=" + Zahl(_periode));
                if (_art is ArtMonatlichLetzter or ArtHijriLetzter) m.Append(";BYMONTHDAY=-1");
                else if (_art is ArtMonatlichNter or ArtHijriNter)
                    m.Append(";BYDAY=").Append(Tage()).Append(";BYSETPOS=").Append(_wert >= 5 ? "-1" : Zahl(Math.Max(1, _wert)));
                else m.Append(";BYMONTHDAY=").Append(Zahl(Math.Clamp(_wert, 1, 31)));
                break;
        }
        // The end date is written as UNTIL only for a real end; an all-day series gets a bare
        // date, otherwise the end date plus the start time, which AusRegel reverses by subtracting
        // the time again.
        if (_endeArt == EndeAnzahl && _anzahl > 0)
            m.Append(";COUNT=").Append(Zahl(_anzahl));
        else if (_ende.Year < 4500)
            m.Append(";UNTIL=").Append(ganztaegig
                ? _ende.ToString("yyyyMMdd", CultureInfo.InvariantCulture)
                : (_ende + _beginn).ToString("yyyyMMdd'T'HHmmss", CultureInfo.InvariantCulture));
        return m.ToString();
    }

    /// <summary>
    /// Die neu geschriebene Datei; das Ursprungsbild wird unverändert wiederholt, wenn nichts geändert wurde.
    /// </summary>
    public byte[] Schreibe() => _quelle is { } q ? [.. q] : Baue(nurMuster: false);

    /// <summary>
    /// Nur der Regelteil der Datei, ohne Uhrzeiten und abweichende Vorkommen.
    /// </summary>
    public byte[] SchreibeMuster() => Baue(nurMuster: true);

    /// <summary>
    /// Builds the image front to back in a fixed order: a header with the period offset, the
    /// kind-specific fields, the end fields, the struck and changed dates, and the start and end,
    /// where nurMuster stops. Otherwise it continues with the times of day and the exceptions,
    /// first with ANSI texts and then with Unicode texts.
    /// </summary>
    private byte[] Baue(bool nurMuster)
    {
        var m = new MemoryStream();
        // Both helpers write little-endian, and U16 truncates its argument to 16 bits.
        void U16(int z) { Span<byte> s = stackalloc byte[2]; System.Buffers.Binary.BinaryPrimitives.WriteUInt16LittleEndian(s, (ushort)z); m.Write(s); }
        void U32(uint z) { Span<byte> s = stackalloc byte[4]; System.Buffers.Binary.BinaryPrimitives.WriteUInt32LittleEndian(s, z); m.Write(s); }

        bool jaehrlich = _art is not ArtTaeglich and not ArtWoechentlich && _periode % 12 == 0;
        int artCode = _art switch { ArtTaeglich => 0x200A, ArtWoechentlich => 0x200B, _ => jaehrlich ? 0x200D : 0x200C };
        // Versatz des Serienbeginns innerhalb einer Periode.
        uint ident = _art switch
        {
            ArtTaeglich => LokaleMinute(_start) % Math.Max(1, _periode),
            ArtWoechentlich => LokaleMinute(_start.AddDays(-(((int)_start.DayOfWeek - (int)_ersterTag + 7) % 7))) % (_periode * 7 * 1440),
            _ => LokaleMinute(Basis.AddMonths((int)(((_start.Year - 1601) * 12L + _start.Month - 1) % _periode))),
        };

        U16(0x3004); U16(0x3004); U16(artCode); U16(_art); U16(0);
        U32(ident); U32(_periode); U32(0);
        // Weekly writes the mask; the day-of-month kinds write the day, or 31 for the last-day
        // kinds; the n-th kinds write the mask, then the position. Daily writes nothing here.
        switch (_art)
        {
            case ArtWoechentlich:
                U32(_tage); break;
            case ArtMonatlich or ArtMonatlichLetzter or ArtHijriMonatlich or ArtHijriLetzter:
                U32(_art == ArtMonatlichLetzter || _art == ArtHijriLetzter ? 31 : _wert); break;
            case ArtMonatlichNter or ArtHijriNter:
                U32(_tage); U32(_wert); break;
        }
        // Count-ended series write their stored count and never-ending ones write 10. Date-ended
        // ones count the rule dates from start through end inclusive, struck dates included, since
        // Tage does not filter them.
        int anzahl = _endeArt == EndeAnzahl ? (int)_anzahl : _endeArt == EndeNie ? 10 : Tage(_start, _ende.AddDays(1)).Count();
        U32(_endeArt); U32((uint)anzahl); U32((uint)_ersterTag);
        // Gestrichene Tage
        var geloescht = _weg.Order().ToList();
        U32((uint)geloescht.Count);
        // Each struck date is written as the minute value of its midnight.
        foreach (DateTime d in geloescht) U32(LokaleMinute(d));

        var ausnahmen = _ausnahmen.OrderBy(a => a.Beginn).ToList();
        // Changed dates come from each exception's Beginn date, not from Original, and each
        // appears only once.
        var geaendert = ausnahmen.Select(a => LokaleMinute(a.Beginn.Date)).Distinct().Order().ToList();
        U32((uint)geaendert.Count);
        foreach (uint a in geaendert)
            U32(a);

        // A series ending in or after 4500 is written with OhneEnde.
        U32(LokaleMinute(_start)); U32(LokaleMinute(_ende.Year >= 4500 ? OhneEnde : _ende));
        if (nurMuster) return m.ToArray();

        U32(0x3006); U32(0x3009);
        // Start and end as minutes after midnight: a 09:30 start lasting 90 minutes gives 570 and
        // 660, and the end can exceed 1440 for multi-day occurrences.
        U32((uint)_beginn.TotalMinutes);
        U32((uint)(_beginn + _dauer).TotalMinutes);
        U16(ausnahmen.Count);
        // Betreff und Ort stehen hier als ANSI-Text (CP-1252).
        var kodierung = CodePagesEncodingProvider.Instance.GetEncoding(1252) ?? Encoding.Latin1;
        foreach (var a in ausnahmen)
        {
            U32(LokaleMinute(a.Beginn)); U32(LokaleMinute(a.Ende)); U32(LokaleMinute(a.Original ?? a.Beginn));
            // Bit 1 marks a subject and bit 16 a location; only the texts that are present follow.
            U16(Flaggen(a));
            if (a.Betreff is not null) Ansi(a.Betreff);
            if (a.Ort is not null) Ansi(a.Ort);
        }
        // Erweiterter Teil mit den Texten als Unicode.
        U32(0);
        // Every exception gets three fixed words here, but times and UTF-16 texts only when it has
        // a subject or location. Each text is cut to 255 characters and preceded by its 16-bit
        // character count.
        foreach (var a in ausnahmen)
        {
            U32(4); U32(0); U32(0);
            if ((Flaggen(a) & (1 | 16)) == 0) continue; // ohne eigene Texte
            U32(LokaleMinute(a.Beginn)); U32(LokaleMinute(a.Ende)); U32(LokaleMinute(a.Original ?? a.Beginn));
            foreach (string? t in new[] { a.Betreff, a.Ort })
            {
                if (t is null) continue;
                string gekuerzt = t.Length > 255 ? t[..255] : t;
                U16(gekuerzt.Length);
                m.Write(Encoding.Unicode.GetBytes(gekuerzt));
            }
            U32(0);
        }
        U32(0);
        return m.ToArray();

        ushort Flaggen(Serienvorkommen a) => (ushort)((a.Betreff is null ? 0 : 1) | (a.Ort is null ? 0 : 16));
        // Writes two 16-bit lengths, the byte count plus one and then the byte count, followed by
        // the CP-1252 bytes of at most 255 characters.
        void Ansi(string t)
        {
            byte[] z = kodierung.GetBytes(t.Length > 255 ? t[..255] : t);
            U16(z.Length + 1);
            U16(z.Length);
            m.Write(z);
        }
    }

    /// <summary>Nullpunkt der Zeitwerte in der Datei.</summary>
    private static readonly DateTime Basis = new(1601, 1, 1);
    /// <summary>Enddatum einer Serie ohne Ende.</summary>
    private static readonly DateTime OhneEnde = new(4500, 8, 31);
    /// <summary>
    /// The index equals the DayOfWeek value, so it is used both to parse and to write weekday codes
    /// and bit positions.
    /// </summary>
    private static readonly string[] Kuerzel = ["SU", "MO", "TU", "WE", "TH", "FR", "SA"];

    /// <summary>
    /// Minuten seit dem Nullpunkt <see cref="Basis"/>, wie die Datei ihre Zeitwerte führt.
    /// </summary>
    internal static uint LokaleMinute(DateTime t) => (uint)(t - Basis).TotalMinutes;
}
