/*
 * Models a recurring appointment series and converts it between three forms: the stored binary
 * blob, a KEY=VALUE rule string and a list of concrete occurrences. Lies hands the blob to Lesen
 * and turns read failures into null. AusRegel builds a model from a rule string, and Regel renders
 * the rule string back. Vorkommenstarts enumerates the pattern dates for the daily, weekly and
 * monthly kinds, and Vorkommen turns them into timed occurrences, drops deleted dates and merges
 * in the modified ones. MitAusnahme returns a new model without the source bytes, so Schreibe then
 * generates a blob through Schreiben; an unchanged read model returns its kept source bytes
 * instead.
 */
using System.Buffers.Binary;
using System.Globalization;
using System.Text;
using Localization;

namespace AlnoTo.Office.Mail;

/// <summary>
/// <para>Data model and reader for Outlook's recurrence pattern blob.</para>
/// <para>If the source blob is stored, an unmodified model is written back verbatim.
/// Otherwise the blob is generated canonically (layout per MS-OXOCAL, AppointmentRecurrencePattern).</para>
/// </summary>
public sealed partial class Terminserie
{
    /// <summary>Protective limit against endless loops on degenerate input.</summary>
    private const int AnzahlVorkommenLimit = 100_000;

    /// <summary>End type: the series ends on a date.</summary>
    private const uint EndeNachDatum = 0x2021;
    /// <summary>End type: the series ends after a number of occurrences.</summary>
    private const uint EndeNachAnzahl = 0x2022;
    /// <summary>End type: the series has no end.</summary>
    private const uint KeinEnde = 0x2023;

    /// <summary>
    /// Origin of every minute timestamp in the blob. It is also the base for the monthly first-time
    /// value in Schreiben.
    /// </summary>
    private static readonly DateTime Epoche = new(1601, 1, 1);
    /// <summary>
    /// End date used for series without an end. The constructor, Regel and Schreiben all treat any
    /// year from 4500 on as having no end.
    /// </summary>
    private static readonly DateTime OffenesEnde = new(4500, 8, 31);

    /// <summary>
    /// Indexed by DayOfWeek value, so an index is also the bit position in wochenmaske. AusRegel
    /// looks rule parts up here, and Regel and Wochentage write names from here.
    /// </summary>
    private static readonly string[] wochentageNamen =
    [
        StringTable.GetString292(), StringTable.GetString293(), StringTable.GetString294(), StringTable.GetString295(),
        StringTable.GetString296(), StringTable.GetString297(), StringTable.GetString298()
    ];

    /// <summary>
    /// Pattern kind as listed in the constructor docs; Schreiben also writes it as a 16-bit field.
    /// </summary>
    private readonly int rekurrenz;
    /// <summary>
    /// Unit depends on the kind: minutes for daily (days times 1440), weeks for weekly, months for
    /// monthly, and yearly is stored as a multiple of 12 months.
    /// </summary>
    private readonly uint intervall;
    /// <summary>
    /// Bit n set means DayOfWeek n is selected; only the weekly and nth-weekday kinds use it.
    /// </summary>
    private readonly uint wochenmaske;
    /// <summary>
    /// For the nth-weekday kinds, 1 to 4 selects that match and 5 or more selects the last one.
    /// </summary>
    private readonly uint tag;
    /// <summary>
    /// First day of the week. It anchors the weekly week starts and the order in which Wochentage
    /// lists names.
    /// </summary>
    private readonly DayOfWeek tagDerWoche;
    /// <summary>
    /// Date without time of the first occurrence; enumeration never yields anything earlier.
    /// </summary>
    private readonly DateTime muster;
    /// <summary>
    /// Last calendar date that can still hold an occurrence; it is inclusive.
    /// </summary>
    private readonly DateTime ende;
    /// <summary>
    /// Time of day added to each pattern date to get an occurrence start.
    /// </summary>
    private readonly TimeSpan startzeit;
    /// <summary>
    /// Length of every regular occurrence; AusRegel never makes it negative.
    /// </summary>
    private readonly TimeSpan gueltigkeit;
    /// <summary>
    /// Pattern dates at midnight whose regular occurrence is hidden. MitAusnahme also adds the date
    /// an exception replaces.
    /// </summary>
    private readonly HashSet<DateTime> geloescht;
    /// <summary>
    /// Modified occurrences with their own start and end; Vorkommen adds them separately from the
    /// pattern.
    /// </summary>
    private readonly List<Serienvorkommen> ausnahmen;
    /// <summary>
    /// One of the three end-type constants once the constructor has run.
    /// </summary>
    private readonly uint ende2;
    /// <summary>
    /// Occurrence count; Regel and Schreiben read it only when ende2 is EndeNachAnzahl.
    /// </summary>
    private readonly uint anzahlwiederholungen;
    /// <summary>
    /// Kept blob bytes; when present, Schreibe returns a copy of them instead of generating a blob.
    /// </summary>
    private readonly byte[]? quelle;

    /// <summary>Creates the model from its recurrence parameters.</summary>
    /// <param name="rekurrenz">0 = daily, 1 = weekly, 2/10 = day of month, 3/11 = nth weekday of month,
    /// 4/12 = last day of month.</param>
    private Terminserie(int rekurrenz, uint intervall, uint wochenmaske, uint tag, DayOfWeek tagDerWoche,
        DateTime muster, DateTime ende, TimeSpan startzeit, TimeSpan gueltigkeit,
        HashSet<DateTime> geloescht, List<Serienvorkommen> ausnahmen, uint ende2 = 0,
        uint anzahlwiederholungen = 0, byte[]? quelle = null)
    {
        // if available, the source bytes for lossless writing
        this.quelle = quelle;
        // The collections are stored by reference, so callers pass fresh sets and lists, as
        // MitAusnahme and Ohne do.
        this.rekurrenz = rekurrenz;
        this.intervall = intervall;
        this.wochenmaske = wochenmaske;
        this.tag = tag;           // day of month OR nth weekday index
        this.tagDerWoche = tagDerWoche;
        this.muster = muster;
        this.ende = ende;
        this.startzeit = startzeit;
        this.gueltigkeit = gueltigkeit;
        this.geloescht = geloescht;
        this.ausnahmen = ausnahmen;

        // Unknown end types are derived from the end date.
        this.ende2 = ende2 is >= EndeNachDatum and <= KeinEnde ? ende2 : ende.Year >= 4500 ? KeinEnde : EndeNachDatum;
        // Worked example for ende2 above: the default 0 with an end in year 4500 becomes KeinEnde,
        // and with an earlier end it becomes EndeNachDatum.
        this.anzahlwiederholungen = anzahlwiederholungen;
    }

    /// <summary>Reads the blob of an Outlook <c>RecurrencePattern</c>.
    /// Returns <see langword="null"/> if the data is not interpretable as a recurrence pattern.</summary>
    /// <param name="daten">Content of the <c>0x8216</c> item property (PidLidAppointmentRecur).</param>
    public static Terminserie? Lies(byte[] daten)
    {
        // A null array throws; it is not reported as uninterpretable.
        ArgumentNullException.ThrowIfNull(daten);

        // Only out-of-range, index and invalid-data exceptions from Lesen become null; any other
        // exception reaches the caller.
        try
        {
            return Lesen(daten);
        }
        catch (Exception e) when (e is ArgumentOutOfRangeException
            or IndexOutOfRangeException or InvalidDataException)
        {
            return null;
        }
    }

    /// <summary>Decodes <paramref name="bytes"/> with code page 1252 (Latin-1 as fallback).</summary>
    private static string AsciiDecode(ReadOnlySpan<byte> bytes)
    {
        return (CodePagesEncodingProvider.Instance.GetEncoding(1252) ?? Encoding.Latin1).GetString(bytes);
    }

    /// <summary>The date of the first occurrence.</summary>
    public DateTime Start => muster;
    /// <summary>Last calendar date of the series.</summary>
    public DateTime Ende => this.ende;

    /// <summary>Computes all occurrences in the interval <paramref name="von"/> to
    /// <paramref name="bis"/>, including modified ones, ordered by start.</summary>
    /// <param name="bis">Exclusive end of the interval.</param>
    public IReadOnlyList<Serienvorkommen> Vorkommen(DateTime von, DateTime bis)
    {
        var ergebnis = new List<Serienvorkommen>();
        // The search starts the duration, rounded up to whole days, before von. This catches
        // occurrences that start earlier but still run into the interval; a duration of 1.5 days
        // steps back 2 days.
        var ersterKandidat = von.Date.AddDays(-Math.Ceiling(gueltigkeit.TotalDays));

        foreach (var start in Vorkommenstarts(ersterKandidat, bis))
        {
            // Matching is against the midnight pattern date, so entries in geloescht must be pure
            // dates to take effect.
            if (geloescht.Contains(start))
            {
                continue;
            }

            var beginn = start + startzeit;
            var ende = beginn + gueltigkeit;

            // A date inside the window can still start at or after bis once startzeit is added;
            // such starts are skipped.
            if (beginn >= bis)
            {
                continue;
            }
            // Overlap rule: an occurrence counts if it ends after von. A zero-length one counts
            // only if it starts at or after von. With von at 10:00, a zero-length occurrence at
            // 10:00 is kept, but a one-hour occurrence ending at 10:00 is not.
            if (ende > von || (ende == beginn && beginn >= von))
            {
                ergebnis.Add(new Serienvorkommen(beginn, ende, null, null));
            }
        }

        // Exceptions use the same overlap rule and skip the geloescht check. The regular
        // occurrence an exception replaces is already hidden because MitAusnahme put its date into
        // geloescht.
        ergebnis.AddRange(ausnahmen.Where(a => a.Beginn < bis && (a.Ende > von || (a.Ende == a.Beginn && a.Beginn >= von))));
        var reihenfolge = new List<Serienvorkommen>();
        // Regular and modified occurrences are merged into one list sorted by start.
        reihenfolge.AddRange(ergebnis.OrderBy(o => o.Beginn));
        return reihenfolge.AsReadOnly();
    }

    /// <summary>Calendar dates of all recurring occurrences between <paramref name="von"/> and <paramref name="bis"/>.</summary>
    private IEnumerable<DateTime> Vorkommenstarts(DateTime von, DateTime bis)
    {
        // The last date is the earlier of bis's date and ende, both inclusive. A date equal to
        // bis's date is still yielded, and Vorkommen filters it by time.
        var letzterTag = bis.Date < this.ende ? bis.Date : this.ende;
        // Nothing before the first occurrence is ever yielded.
        if (von < muster)
        {
            von = muster;
        }
        // Counts loop iterations rather than yielded dates; the loops stop once
        // AnzahlVorkommenLimit is reached.
        var ausgegeben = 0;

        switch (rekurrenz)
        {
            case 0: // daily
                {
                    // The stored daily interval is in minutes: 2880 gives a 2-day step, and
                    // anything below 1440 gives 1 day.
                    var schritt = (int)Math.Max(1u, intervall / 1440u);
                    // start at the last index before the interval to avoid walking over old dates
                    for (var dt = muster.AddDays(schritt * Math.Max(0, (von - muster).Days / schritt - 1));
                        dt <= letzterTag && ausgegeben++ < AnzahlVorkommenLimit; dt = dt.AddDays(schritt))
                    {
                        // The loop jumps close to von instead of walking from muster. With step 3
                        // and von 10 days after muster, 10/3 = 3, minus 1 is 2, so it starts at
                        // day 6; day 9 is skipped and day 12 is yielded. The minus one keeps the
                        // jump from landing past von.
                        if (dt >= von)
                        {
                            yield return dt;
                        }
                    }
                    break;
                }
            case 1: // weekly
                {
                    // Moves back from muster to the nearest day on or before it whose weekday is
                    // tagDerWoche. With muster on a Wednesday (3) and tagDerWoche Monday (1), (3 -
                    // 1 + 7) % 7 = 2 days back.
                    var wochenstart = muster.AddDays(-(((int)muster.DayOfWeek - (int)tagDerWoche + 7) % 7));
                    // recurring weeks only at times 0, intervall, 2*intervall, ...
                    for (var woche = wochenstart.AddDays(7 * Math.Max(0L, (von - wochenstart).Days / 7 / intervall - 1) * intervall);
                        woche <= letzterTag && ausgegeben++ < AnzahlVorkommenLimit; woche = woche.AddDays(7 * intervall))
                    {
                        // Each qualifying week is scanned day by day against the mask. The dt >=
                        // muster check drops days of the first week that fall before the first
                        // occurrence. The jump works like the daily one: with interval 2 and von 5
                        // weeks in, it starts at week (5/2 - 1) * 2 = 2.
                        for (var tageOffset = 0; tageOffset < 7; tageOffset++)
                        {
                            var dt = woche.AddDays(tageOffset);
                            if (((wochenmaske >> (int)dt.DayOfWeek) & 1) != 0
                                && dt >= von && dt >= muster && dt <= letzterTag)
                            {
                                yield return dt;
                            }
                        }
                    }
                    break;
                }
            default: // monthly patterns
                {
                    // Months are counted from the first of muster's month. With interval 3 and von
                    // 7 months in, (7/3 - 1) * 3 = 3 months is the starting jump.
                    var monatsstart = new DateTime(muster.Year, muster.Month, 1);
                    var monatsOffset = (von.Year - monatsstart.Year) * 12L + von.Month - monatsstart.Month;
                    for (var monat = monatsstart.AddMonths((int)(Math.Max(0L, monatsOffset / intervall - 1) * intervall));
                        monat <= letzterTag && ausgegeben++ < AnzahlVorkommenLimit; monat = monat.AddMonths((int)intervall))
                    {
                        // A month with no matching day returns null and is skipped; the other
                        // bounds are the same as for the weekly kind.
                        if (VorkommenImMonat(monat) is { } dt && dt >= von && dt >= muster && dt <= letzterTag)
                        {
                            yield return dt;
                        }
                    }
                    break;
                }
        }
    }

    /// <summary>Returns the occurrence date within the month starting at <paramref name="monat"/>;
    /// <see langword="null"/> when no day of the month matches the weekday mask.</summary>
    private DateTime? VorkommenImMonat(DateTime monat)
    {
        // Used for every monthly kind; any kind not listed below is treated as day of the month.
        var tageImMonat = DateTime.DaysInMonth(monat.Year, monat.Month);
        switch (rekurrenz)
        {
            // The last-day kinds use the month length, so a 29-day February gives monat plus 28
            // days.
            case 4:
            case 12:
                // last day of the month
                return monat.AddDays(tageImMonat - 1);
            case 3:
            case 11:
                {
                    // All days of the month whose weekday bit is set, in date order; several
                    // selected weekdays share one list.
                    var passendeTage = Enumerable.Range(0, tageImMonat)
                        .Select(d => monat.AddDays(d))
                        .Where(d => ((wochenmaske >> (int)d.DayOfWeek) & 1) != 0)
                        .ToList();
                    if (passendeTage.Count == 0)
                    {
                        return null;
                    }
                    // tag picks the nth entry of that combined list. With Monday and Wednesday
                    // selected, tag 2 is the second matching day, not the second Monday. tag 0
                    // acts as 1, and tag 5 or more, or a tag beyond the list, gives the last
                    // entry.
                    return tag >= 5u || tag > passendeTage.Count
                        ? passendeTage[^1]
                        : passendeTage[(int)Math.Max(1u, tag) - 1];
                }
            // tag 31 gives the 30th in a 30-day month, and tag 0 gives the 1st.
            default:
                // day of the month, clamped to the month's length
                return monat.AddDays(Math.Clamp((int)tag, 1, tageImMonat) - 1);
        }
    }

    /// <summary>Number of stored modified occurrences.</summary>
    public int GeaenderteTermine => ausnahmen.Count;
    /// <summary>The modified occurrences.</summary>
    public IReadOnlyList<Serienvorkommen> Ausnahmen
    {
        get
        {
            // Returns a sorted copy, so callers cannot change the internal list.
            var liste = new List<Serienvorkommen>();
            liste.AddRange(ausnahmen.OrderBy(a => a.Beginn));
            return liste.AsReadOnly();
        }
    }

    /// <summary>Returns a new model in which the occurrence that is originally planned for
    /// <paramref name="original"/> (calendar date) is changed.</summary>
    /// <param name="original">Originally planned start date (no time).</param>
    /// <remarks>An exception already existing for this date is <b>replaced</b>.</remarks>
    public Terminserie MitAusnahme(DateTime original, DateTime beginn, DateTime ende, string? betreff, string? ort)
    {
        var originalTag = original.Date;
        // Drops any exception tied to the same original date; an exception without Original is
        // keyed by its own start date.
        var neueAusnahmen = ausnahmen.Where(a => (a.Original ?? a.Beginn).Date != originalTag).ToList();
        // An end before the start becomes a zero-length occurrence. Original is set to the planned
        // start time, which is the date plus startzeit.
        neueAusnahmen.Add(new Serienvorkommen(beginn, ende < beginn ? beginn : ende, betreff, ort)
        {
            Original = originalTag + startzeit
        });
        // Builds a new model without source bytes, so writing it generates a blob. The current
        // sets are copied, and the original date is added to the deleted dates so the regular
        // occurrence stays hidden.
        return new Terminserie(rekurrenz, intervall, wochenmaske, tag, tagDerWoche, muster, this.ende, startzeit,
            gueltigkeit, new HashSet<DateTime>(geloescht) { originalTag }, neueAusnahmen, ende2,
            anzahlwiederholungen);
    }

    /// <summary>Returns a new model in which the occurrence planned for <paramref name="original"/> (calendar date)
    /// is removed, including a modified occurrence for that date.</summary>
    public Terminserie Ohne(DateTime original)
    {
        var originalTag = original.Date;
        // If an exception exists for the date, that exception is dropped and the date is marked
        // deleted in a new model.
        if (ausnahmen.Any(a => (a.Original ?? a.Beginn).Date == originalTag))
        {
            var neueAusnahmen = ausnahmen.Where(a => (a.Original ?? a.Beginn).Date != originalTag).ToList();
            return new Terminserie(rekurrenz, intervall, wochenmaske, tag, tagDerWoche, muster, this.ende, startzeit,
                gueltigkeit, new HashSet<DateTime>(geloescht) { originalTag }, neueAusnahmen, ende2,
                anzahlwiederholungen);
        }
        return OhneTag(originalTag);
    }

    /// <summary>Calendar dates that are permanently removed.</summary>
    public IReadOnlyList<DateTime> Geloescht
    {
        get
        {
            // Returns a copy sorted ascending.
            var liste = new List<DateTime>();
            liste.AddRange(geloescht.Order());
            return liste.AsReadOnly();
        }
    }

    /// <summary>Creates a series from a rule string for the editing dialog;
    /// writing always generates a canonical blob.</summary>
    /// <param name="regel">Format of <see cref="Regel"/>.</param>
    /// <param name="geloescht">Calendar dates that are permanently removed.</param>
    public static Terminserie? AusRegel(string regel, DateTime beginn, DateTime ende,
        IEnumerable<DateTime>? geloescht = null)
    {
        ArgumentNullException.ThrowIfNull(regel);
        // Split KEY=VALUE pairs
        var felder = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // Entries are split on ';', trimmed, and empty ones dropped. Keys compare
        // case-insensitively and values are upper-cased. A repeated key keeps its last value.
        foreach (var paar in regel.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            var trenner = paar.IndexOf('=', StringComparison.Ordinal);
            // A pair with no '=', or with '=' first (an empty key), rejects the whole rule.
            if (trenner <= 0)
            {
                return null;
            }
            felder[paar[..trenner]] = paar[(trenner + 1)..].ToUpperInvariant();
        }
        // Only the nine keys from the string table are accepted; any other key returns null.
        if (felder.Keys.Except([StringTable.GetString266(), StringTable.GetString267(), StringTable.GetString268(),
                StringTable.GetString269(), StringTable.GetString270(), StringTable.GetString271(),
                StringTable.GetString272(), StringTable.GetString273(), StringTable.GetString274()],
            StringComparer.OrdinalIgnoreCase).Any())
        {
            return null; // unknown keys cannot be expressed
        }

        var intervall = 1u;
        var intervall_feld = felder.GetValueOrDefault(StringTable.GetString267());
        // The interval defaults to 1; a given value must parse as 1 to 999.
        if (intervall_feld is not null && (!uint.TryParse(intervall_feld, CultureInfo.InvariantCulture, out intervall) || intervall > 999u || intervall == 0u))
        {
            return null;
        }

        // A missing weekday key falls back to a string-table default value.
        var wochentageAnteile = (felder.GetValueOrDefault(StringTable.GetString270())
            ?? StringTable.GetString59()).Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        var wochentageFelder = new List<(int Position, int Wochentag)>();
        foreach (var anteil in wochentageAnteile)
        {
            // The last two characters of each part must be a weekday name. Any longer prefix must
            // parse as an integer position, so a part with prefix 2 yields position 2 for that
            // weekday.
            var wochentag = Array.IndexOf(wochentageNamen, anteil.Length >= 2 ? anteil[^2..] : anteil);
            var position = 0;
            if (wochentag < 0 || (anteil.Length > 2 && !int.TryParse(anteil[..^2], CultureInfo.InvariantCulture, out position)))
            {
                return null;
            }
            wochentageFelder.Add((position, wochentag));
        }
        // The parts are ORed into a bit mask, so a repeated weekday collapses into one bit.
        var wochenmaske = wochentageFelder.Aggregate(0u, (m, f) => m | (1u << f.Wochentag));
        var wochentagDesDatumswertes = felder.GetValueOrDefault(StringTable.GetString274());
        var wochenstartIndex = wochentagDesDatumswertes is null ? -1 : Array.IndexOf(wochentageNamen, wochentagDesDatumswertes);
        // A missing or unknown week-start name gives index 1, which is Monday in DayOfWeek.
        var dayOfWeek = (DayOfWeek)(wochenstartIndex >= 0 ? wochenstartIndex : 1);
        var tag = 0u;

        var frequenz = felder.GetValueOrDefault(StringTable.GetString266()) ?? StringTable.GetString59();
        int rekurrenz;
        // Daily is accepted only with no weekday parts and none of the day-of-month, month or
        // position keys. The interval is stored in minutes, so 3 becomes 4320.
        if (frequenz == StringTable.GetString275() && wochentageFelder.Count == 0
            && felder.GetValueOrDefault(StringTable.GetString271()) is null
            && felder.GetValueOrDefault(StringTable.GetString272()) is null
            && felder.GetValueOrDefault(StringTable.GetString273()) is null)
        {
            rekurrenz = 0; // daily
            intervall *= 1440; // minutes
        }
        else if (frequenz == StringTable.GetString276() && wochentageFelder.All(wf => wf.Position == 0)
            && felder.GetValueOrDefault(StringTable.GetString271()) is null
            && felder.GetValueOrDefault(StringTable.GetString272()) is null
            && felder.GetValueOrDefault(StringTable.GetString273()) is null)
        {
            // Weekly needs weekday parts without positions. An empty mask takes the weekday of
            // beginn.
            rekurrenz = 1;
            wochenmaske = wochenmaske == 0 ? 1u << (int)beginn.DayOfWeek : wochenmaske;
        }
        else if (frequenz == StringTable.GetString277() || frequenz == StringTable.GetString278())
        {
            // yearly series are stored as monthly series with a multiple of 12 months
            var jaehrlich = frequenz == StringTable.GetString278();
            // A yearly interval of 2 is stored as 24 months.
            intervall = jaehrlich ? intervall * 12 : intervall;
            // the month is only accepted when it matches the start date
            if (felder.GetValueOrDefault(StringTable.GetString272()) is { } jahresmonat
                && !(jaehrlich && jahresmonat == beginn.Month.ToString(CultureInfo.InvariantCulture)))
            {
                return null;
            }
            // The position key must be 1 to 4 or -1. Anything else maps to 0 and is rejected
            // below; an absent key stays null.
            int? wocheMonat = felder.GetValueOrDefault(StringTable.GetString273()) is { } posFeld
                ? (int.TryParse(posFeld, CultureInfo.InvariantCulture, out var pos) && (pos is >= 1 and <= 4 || pos == -1) ? pos : 0)
                : null;
            if (wocheMonat == 0)
            {
                return null;
            }
            if (felder.GetValueOrDefault(StringTable.GetString271()) is { } tagImMonatFeld)
            {
                // A day of the month excludes weekday parts and the position key. -1 selects the
                // last-day kind, and 1 to 31 selects the day-of-month kind.
                if (wochentageFelder.Count > 0 || wocheMonat is not null
                    || !int.TryParse(tagImMonatFeld, CultureInfo.InvariantCulture, out var t)
                    || t < -1 || t > 31 || t == 0)
                {
                    return null;
                }
                if (t == -1)
                {
                    rekurrenz = 4; // monthly last day
                    tag = 0;
                }
                else
                {
                    tag = (uint)t;
                    rekurrenz = 2; // monthly day of the month
                }
            }
            else if (wochentageFelder.Count == 1 && wocheMonat is null
                && (wochentageFelder[0].Position is >= 1 and <= 4 || wochentageFelder[0].Position == -1))
            {
                // A single weekday with its own position becomes nth-weekday; -1 becomes 5, which
                // VorkommenImMonat reads as the last match.
                tag = (uint)(wochentageFelder[0].Position == -1 ? 5 : wochentageFelder[0].Position);
                rekurrenz = 3; // monthly ordinal weekday
            }
            else if (wochentageFelder.Count >= 1 && wocheMonat is { } wm && wochentageFelder.All(wf => wf.Position == 0))
            {
                // Weekdays without positions plus the position key select the nth day of the
                // combined list; -1 again becomes 5.
                tag = (uint)(wm == -1 ? 5 : wm);
                rekurrenz = 3; // monthly ordinal weekday
            }
            else if (wochentageFelder.Count == 0 && wocheMonat is null)
            {
                // With neither weekdays nor a position, the series repeats on beginn's day of the
                // month.
                tag = (uint)beginn.Day;
                rekurrenz = 2; // monthly day of the month
            }
            else
            {
                return null;
            }
        }
        else
        {
            return null;
        }

        // Deleted values are reduced to dates so they match the pattern dates in Vorkommen.
        var geloeschteDaten = new HashSet<DateTime>((geloescht ?? Array.Empty<DateTime>()).Select(d => d.Date));
        // An end before the start gives a zero duration.
        var gueltigkeit = ende < beginn ? TimeSpan.Zero : ende - beginn;
        var muster = beginn.Date;
        // COUNT is converted to the date of the last occurrence
        var anzahlFeld = felder.GetValueOrDefault(StringTable.GetString268());
        if (anzahlFeld is not null)
        {
            // The count must be 1 to 9999 and cannot be combined with the end-date key.
            if (!uint.TryParse(anzahlFeld, CultureInfo.InvariantCulture, out var anzahl)
                || anzahl > 9999u || anzahl == 0u
                || felder.GetValueOrDefault(StringTable.GetString269()) is not null)
            {
                return null;
            }
            // A temporary open-ended model enumerates the pattern from muster. The date of the
            // count-th occurrence becomes the end, and the count and EndeNachAnzahl are stored.
            var statt = new Terminserie(rekurrenz, intervall, wochenmaske, tag, dayOfWeek, muster,
                OffenesEnde, beginn.TimeOfDay, gueltigkeit, [], []);
            var letzter = statt.Vorkommenstarts(muster, OffenesEnde).Take((int)anzahl).LastOrDefault();
            // If no date was produced, no series can be built.
            return letzter == default
                ? null : new Terminserie(rekurrenz, intervall, wochenmaske, tag, dayOfWeek, muster,
                    letzter, beginn.TimeOfDay, gueltigkeit, geloeschteDaten, [], EndeNachAnzahl, anzahl);
        }
        var letzterTag = OffenesEnde;
        var endeFeld = felder.GetValueOrDefault(StringTable.GetString269());
        if (endeFeld is not null)
        {
            // Tries the date-only format first, then the date-time format with an optional
            // trailing Z.
            if (DateTime.TryParseExact(endeFeld, StringTable.GetString104(), CultureInfo.InvariantCulture,
                DateTimeStyles.None, out var enddatum))
            {
                letzterTag = enddatum;
            }
            else if (DateTime.TryParseExact(endeFeld.TrimEnd('Z'), StringTable.GetString135(),
                CultureInfo.InvariantCulture, DateTimeStyles.None, out var endzeitpunkt))
            {
                // A trailing Z marks UTC, which is converted to local time.
                var lokal = endeFeld.EndsWith('Z')
                    ? DateTime.SpecifyKind(endzeitpunkt, DateTimeKind.Utc).ToLocalTime()
                    : endzeitpunkt;
                // Subtracting beginn's time of day before taking the date maps an end at the last
                // occurrence's start onto that date. With a 09:00 start, an end at 09:00 on day D
                // gives D, and 08:00 on D gives the day before.
                letzterTag = (lokal - beginn.TimeOfDay).Date;
            }
            else
            {
                return null;
            }
        }
        // An end before the first date yields null. The new model starts with no exceptions.
        return letzterTag < muster ? null
            : new Terminserie(rekurrenz, intervall, wochenmaske, tag, dayOfWeek, muster, letzterTag,
                beginn.TimeOfDay, gueltigkeit, geloeschteDaten, []);
    }

    /// <summary>Canonical rule text for the editing dialog, readable again by <see cref="AusRegel"/>.</summary>
    public string Regel(bool ganztaegig)
    {
        var sb = new StringBuilder();
        // A monthly kind whose interval is a multiple of 12 is written as yearly; Schreiben uses
        // the same test.
        var jaehrlich = rekurrenz != 0 && rekurrenz != 1 && intervall % 12 == 0; // yearly has a multiple of 12 months
        switch (rekurrenz)
        {
            case 0:
                // Converts the stored minutes back to days, at least 1.
                sb.Append(StringTable.GetString279()).Append(ToInvariantText(Math.Max(1u, intervall / 1440)));
                break;
            case 1:
                // Weekly output is the interval, the weekday list and the week-start name.
                sb.Append(StringTable.GetString280()).Append(ToInvariantText(intervall)).Append(StringTable.GetString281())
                    .Append(Wochentage()).Append(StringTable.GetString282()).Append(wochentageNamen[(int)tagDerWoche]);
                break;
            default:
                // Yearly output carries interval / 12 and muster's month, the only month AusRegel
                // accepts back.
                sb.Append(jaehrlich
                    ? StringTable.GetString284() + ToInvariantText(intervall / 12) + StringTable.GetString285() + ToInvariantText((uint)muster.Month)
                    : StringTable.GetString283() + ToInvariantText(intervall));
                if (rekurrenz is 4 or 12)
                {
                    sb.Append(StringTable.GetString286());
                }
                else if (rekurrenz is 3 or 11)
                {
                    // tag 5 or more is written with a separate string-table text for the last
                    // position.
                    sb.Append(StringTable.GetString281()).Append(Wochentage()).Append(StringTable.GetString287())
                        .Append(tag >= 5u ? StringTable.GetString288() : ToInvariantText(Math.Max(1u, tag)));
                }
                else
                {
                    // The day of the month is clamped to 1 to 31.
                    sb.Append(StringTable.GetString289()).Append(ToInvariantText(Math.Clamp(tag, 1u, 31u)));
                }
                break;
        }

        // A count end is written only for EndeNachAnzahl with a positive count; otherwise a date
        // end is written if ende lies before year 4500.
        if (ende2 == EndeNachAnzahl && anzahlwiederholungen > 0)
        {
            sb.Append(StringTable.GetString290()).Append(ToInvariantText(anzahlwiederholungen));
        }
        else if (this.ende.Year < 4500)
        {
            // A non-all-day end adds startzeit to ende, which the subtraction in AusRegel removes
            // again.
            sb.Append(StringTable.GetString291()).Append(ganztaegig
                ? this.ende.ToString(StringTable.GetString104(), CultureInfo.InvariantCulture)
                : (this.ende + startzeit).ToString(StringTable.GetString135(), CultureInfo.InvariantCulture));
        }

        return sb.ToString();
    }

    /// <summary>The selected weekdays, starting with the first day of the week.</summary>
    private string Wochentage()
    {
        // Rotates the weekday indexes so the list starts at tagDerWoche. With Monday the order is
        // 1 to 6 and then 0, so Sunday comes last.
        return string.Join(',', Enumerable.Range(0, 7)
            .Select(d => (d + (int)tagDerWoche) % 7)
            .Where(d => ((wochenmaske >> d) & 1) != 0)
            .Select(d => wochentageNamen[d]));
    }

    // ── Canonical writing ──

    /// <summary>
    /// <para>Writes the model as recurrence blob. The blob of a read file is written again
    /// verbatim; for a newly created or changed model a canonical blob is generated.</para>
    /// <para>The layout follows MS-OXOCAL (AppointmentRecurrencePattern) with
    /// <c>ReaderVersion</c>/<c>WriterVersion</c> 0x3004 and <c>ReaderVersion2</c>/<c>WriterVersion2</c> 0x3006/0x3009.</para>
    /// </summary>
    public byte[] Schreibe()
    {
        // Returns a copy, so callers cannot change the kept bytes.
        return quelle is not null
            ? quelle.ToArray()
            : Schreiben(nurMuster: false);
    }

    /// <summary>Writes only the recurrence pattern, without appointment times and exceptions.</summary>
    public byte[] SchreibeMuster() => Schreiben(nurMuster: true);

    /// <summary>
    /// Pattern fields are written first, then the deleted and modified dates and the start and end
    /// dates. Unless nurMuster is set, the times, exception details and extended exception blocks
    /// follow.
    /// </summary>
    private byte[] Schreiben(bool nurMuster)
    {
        var zustand = new WriterState { Stream = new MemoryStream() };
        var jaehrlich = rekurrenz != 0 && rekurrenz != 1 && intervall % 12 == 0;
        // The frequency code depends on the kind and the yearly test.
        var frequenz = rekurrenz switch
        {
            0 => 0x200A,
            1 => 0x200B,
            _ => jaehrlich ? 0x200D : 0x200C
        };
        // The first-time value is the pattern anchor reduced modulo the period. Daily takes
        // muster's minutes modulo the interval minutes. Weekly takes the week start modulo the
        // interval in weeks expressed as minutes. Monthly takes muster's month count since Epoche
        // modulo the interval and turns it back into a date after Epoche.
        var ersterZeitpunkt = rekurrenz switch
        {
            0 => ToMinutesSinceEpoch(muster) % Math.Max(1u, intervall),
            1 => ToMinutesSinceEpoch(muster.AddDays(-(((int)muster.DayOfWeek - (int)tagDerWoche + 7) % 7))) % (intervall * 7u * 1440u),
            _ => ToMinutesSinceEpoch(Epoche.AddMonths((int)(((muster.Year - 1601) * 12 + muster.Month - 1) % (long)intervall)))
        };

        Schreibe16(0x3004, ref zustand); // ReaderVersion
        Schreibe16(0x3004, ref zustand); // WriterVersion
        Schreibe16(frequenz, ref zustand);
        Schreibe16(rekurrenz, ref zustand);
        Schreibe16(0, ref zustand); // CalendarType
        Schreibe32(ersterZeitpunkt, ref zustand);
        Schreibe32(intervall, ref zustand);
        Schreibe32(0u, ref zustand); // SlidingFlag
        // The kind-specific fields: the mask for weekly, the day for the day-of-month kinds, 31
        // for the last-day kinds, and the mask plus the nth index for the weekday kinds. Daily
        // writes none.
        switch (rekurrenz)
        {
            case 1:
                Schreibe32(wochenmaske, ref zustand);
                break;
            case 2:
            case 4:
            case 10:
            case 12:
                Schreibe32(rekurrenz is 4 or 12 ? 31u : tag, ref zustand);
                break;
            case 3:
            case 11:
                Schreibe32(wochenmaske, ref zustand);
                Schreibe32(tag, ref zustand);
                break;
        }

        // The stored count for a count end, 10 for no end, and otherwise the number of pattern
        // dates from muster through ende. That number includes deleted dates, because
        // Vorkommenstarts does not filter them.
        var anzahl = ende2 == EndeNachAnzahl ? (int)anzahlwiederholungen
            : ende2 == KeinEnde ? 10
            : Vorkommenstarts(muster, ende.AddDays(1)).Count();
        Schreibe32(ende2, ref zustand);
        Schreibe32((uint)anzahl, ref zustand);
        Schreibe32((uint)tagDerWoche, ref zustand);

        // Deleted dates are written ascending as midnight minute values.
        var geloeschteDaten = geloescht.Order().ToList();
        Schreibe32((uint)geloeschteDaten.Count, ref zustand);
        foreach (var datum in geloeschteDaten)
        {
            Schreibe32(ToMinutesSinceEpoch(datum), ref zustand);
        }

        var sortierteAusnahmen = ausnahmen.OrderBy(a => a.Beginn).ToList();
        // Each exception contributes its start date once; the dates are deduplicated and sorted.
        var geaenderteDaten = sortierteAusnahmen.Select(a => ToMinutesSinceEpoch(a.Beginn.Date)).Distinct().Order().ToList();
        Schreibe32((uint)geaenderteDaten.Count, ref zustand);
        foreach (var datum in geaenderteDaten)
        {
            Schreibe32(datum, ref zustand);
        }

        Schreibe32(ToMinutesSinceEpoch(muster), ref zustand);
        // Any end from year 4500 on is normalized to OffenesEnde.
        Schreibe32(ToMinutesSinceEpoch(ende.Year >= 4500 ? OffenesEnde : ende), ref zustand);
        if (nurMuster)
        {
            return zustand.Stream.ToArray();
        }

        Schreibe32(0x3006u, ref zustand); // ReaderVersion2
        Schreibe32(0x3009u, ref zustand); // WriterVersion2
        // Start and end are minutes within the start day; the end value exceeds 1440 for
        // occurrences that run past midnight.
        Schreibe32((uint)startzeit.TotalMinutes, ref zustand);
        Schreibe32((uint)(startzeit + gueltigkeit).TotalMinutes, ref zustand);
        Schreibe16(sortierteAusnahmen.Count, ref zustand);
        // The encoding must be set here because SchreibeText relies on it.
        zustand.Encoding = CodePagesEncodingProvider.Instance.GetEncoding(1252) ?? Encoding.Latin1;
        foreach (var ausnahme in sortierteAusnahmen)
        {
            Schreibe32(ToMinutesSinceEpoch(ausnahme.Beginn), ref zustand);
            Schreibe32(ToMinutesSinceEpoch(ausnahme.Ende), ref zustand);
            Schreibe32(ToMinutesSinceEpoch(ausnahme.Original ?? ausnahme.Beginn), ref zustand);
            // The flag bits announce which texts follow, in the order subject then location.
            Schreibe16(GetOccurrenceFlags(ausnahme), ref zustand);
            if (ausnahme.Betreff is not null)
            {
                SchreibeText(ausnahme.Betreff, ref zustand);
            }
            if (ausnahme.Ort is not null)
            {
                SchreibeText(ausnahme.Ort, ref zustand);
            }
        }

        Schreibe32(0u, ref zustand); // ReservedBlock1Size
        foreach (var ausnahme in sortierteAusnahmen)
        {
            Schreibe32(4u, ref zustand); // ChangeHighlightSize
            Schreibe32(0u, ref zustand); // ChangeHighlightValue
            Schreibe32(0u, ref zustand); // ReservedBlockEE1Size
            // 0x11 matches either text flag. Only such exceptions repeat their times and texts as
            // UTF-16 with a character count, cut to 255 characters.
            if ((GetOccurrenceFlags(ausnahme) & 0x11) != 0)
            {
                Schreibe32(ToMinutesSinceEpoch(ausnahme.Beginn), ref zustand);
                Schreibe32(ToMinutesSinceEpoch(ausnahme.Ende), ref zustand);
                Schreibe32(ToMinutesSinceEpoch(ausnahme.Original ?? ausnahme.Beginn), ref zustand);
                foreach (var text in new[] { ausnahme.Betreff, ausnahme.Ort })
                {
                    if (text is not null)
                    {
                        var gekuerzt = text.Length > 255 ? text[..255] : text;
                        Schreibe16(gekuerzt.Length, ref zustand);
                        zustand.Stream.Write(Encoding.Unicode.GetBytes(gekuerzt));
                    }
                }
                Schreibe32(0u, ref zustand); // ReservedBlockEE2Size
            }
        }

        Schreibe32(0u, ref zustand); // ReservedBlock2Size
        return zustand.Stream.ToArray();
    }

    private static ushort Lies16(ref ReaderState zustand)
    {
        // Reads little-endian at Position and advances it. Reading past the end makes AsSpan throw
        // ArgumentOutOfRangeException, which Lies turns into null.
        var wert = BinaryPrimitives.ReadUInt16LittleEndian(zustand.Data.AsSpan(zustand.Position, 2));
        zustand.Position += 2;
        return wert;
    }

    private static uint Lies32(ref ReaderState zustand)
    {
        var wert = BinaryPrimitives.ReadUInt32LittleEndian(zustand.Data.AsSpan(zustand.Position, 4));
        zustand.Position += 4;
        return wert;
    }

    /// <summary>Skips a block whose length precedes it as 32-bit value.</summary>
    private static void Ueberspringen(ref ReaderState zustand)
    {
        // Only moves Position; an overrun shows up at the next read.
        var laenge = (int)Lies32(ref zustand);
        zustand.Position += laenge;
    }

    /// <summary>Converts minutes since 1601-01-01 into a <see cref="DateTime"/>.</summary>
    internal static DateTime FromMinutesSinceEpoch(uint minuten)
    {
        return Epoche.AddMinutes(minuten);
    }

    /// <summary>Converts a <see cref="DateTime"/> into minutes since 1601-01-01.</summary>
    internal static uint ToMinutesSinceEpoch(DateTime zeitpunkt)
    {
        // Fractional minutes are truncated by the cast to uint.
        return (uint)(zeitpunkt - Epoche).TotalMinutes;
    }

    internal static string ToInvariantText(uint value) => value.ToString(CultureInfo.InvariantCulture);

    /// <summary>Override flags of an exception: 0x01 = subject, 0x10 = location.</summary>
    internal static ushort GetOccurrenceFlags(Serienvorkommen vorkommen)
    {
        // The result is 0 when the exception changes neither subject nor location.
        return (ushort)((vorkommen.Betreff is not null ? 1 : 0) | (vorkommen.Ort is not null ? 16 : 0));
    }

    /// <summary>Writes a little-endian unsigned 16-bit value.</summary>
    private static void Schreibe16(int wert, ref WriterState zustand)
    {
        Span<byte> puffer = stackalloc byte[2];
        // Only the low 16 bits of wert are written.
        BinaryPrimitives.WriteUInt16LittleEndian(puffer, (ushort)wert);
        zustand.Stream.Write(puffer);
    }

    /// <summary>Writes a little-endian unsigned 32-bit value.</summary>
    private static void Schreibe32(uint wert, ref WriterState zustand)
    {
        Span<byte> puffer = stackalloc byte[4];
        BinaryPrimitives.WriteUInt32LittleEndian(puffer, wert);
        zustand.Stream.Write(puffer);
    }

    /// <summary>Writes a string, cut to 255 characters, with its two length prefixes in code page 1252.</summary>
    private static void SchreibeText(string text, ref WriterState zustand)
    {
        // Code page 1252 uses one byte per character. The first prefix is the byte count plus one
        // and the second is the byte count.
        var bytes = zustand.Encoding!.GetBytes(text.Length > 255 ? text[..255] : text);
        Schreibe16(bytes.Length + 1, ref zustand);
        Schreibe16(bytes.Length, ref zustand);
        zustand.Stream.Write(bytes);
    }

    /// <summary>
    /// Passed by ref so that advancing Position is visible to the caller.
    /// </summary>
    private struct ReaderState
    {
        public byte[] Data;
        public int Position;
    }

    /// <summary>
    /// Passed by ref like ReaderState; Encoding stays null until exceptions are written.
    /// </summary>
    private struct WriterState
    {
        public MemoryStream Stream;
        public Encoding? Encoding;
    }
}
