/*
 * Reads iCalendar text into event and task records and writes events, tasks, invitations, replies
 * and time-zone blocks back out. Reading starts from Inhaltszeilen.Lies, which yields named
 * content lines. Lies and LiesAufgaben cut VEVENT and VTODO blocks out of that stream by tracking
 * nesting depth and hand each block to Ereignis or Aufgabe. Lies then folds RECURRENCE-ID blocks
 * into the series of the matching master event. Zeit and Dauer turn date and duration values into
 * local times and spans. Schreibe, Einladen and SchreibeAlle share the private Schreibe overload,
 * which adds a VTIMEZONE from Zeitzone and Umstellungen whenever a timed series is written with
 * TZID.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace AlnoTo.Office.Mail;

/// <summary>Liest und schreibt Kalenderdaten im iCalendar-Format.</summary>
public static class ICalendar
{
    /// <summary>
    /// Returns one event per UID in document order; the first valid block for a UID wins and later
    /// ones are dropped. Override blocks are collected first and applied afterwards, so they attach
    /// even when they appear before their master event.
    /// </summary>
    public static IReadOnlyList<KalenderEreignis> Lies(string text)
    {
        ArgumentNullException.ThrowIfNull(text);
        List<KalenderEreignis> ereignisse = [];
        // Each entry holds the raw lines of one RECURRENCE-ID block, waiting for the second pass
        // below.
        List<List<Inhaltszeile>> abweichungen = [];
        List<Inhaltszeile> block = null;
        // Counts components nested inside the current event, such as VALARM, so that their END
        // lines do not close the event.
        int tiefe = 0;
        foreach (Inhaltszeile zeile in Inhaltszeilen.Lies(text))
        {
            // A BEGIN:VEVENT always starts a fresh block, so any block still open at that point is
            // discarded.
            if (zeile.Name == "BEGIN" && zeile.Wert.Trim().Equals("VEVENT", StringComparison.OrdinalIgnoreCase))
            {
                block = [];
                tiefe = 0;
            }
            else if (block != null && zeile.Name == "BEGIN")
            {
                tiefe++;
                block.Add(zeile);
            }
            else if (block != null && zeile.Name == "END" && tiefe > 0)
            {
                tiefe--;
                block.Add(zeile);
            }
            else if (block != null && zeile.Name == "END")
            {
                // A block with RECURRENCE-ID describes one changed occurrence of a series rather
                // than a standalone event.
                if (block.Any(z => z.Name == "RECURRENCE-ID"))
                {
                    abweichungen.Add(block);
                }
                else if (Ereignis(block) is { } ereignis && ereignisse.All(x => x.Uid != ereignis.Uid))
                {
                    ereignisse.Add(ereignis);
                }
                block = null;
            }
            else
            {
                // Lines outside any event leave block null and are ignored.
                block?.Add(zeile);
            }
        }
        // Second pass: each override rewrites the Serie of its master. An override is dropped if
        // no recurring event has its UID or if its RECURRENCE-ID cannot be parsed.
        foreach (List<Inhaltszeile> zeilen in abweichungen)
        {
            Inhaltszeile Zeile(string name) => zeilen.FirstOrDefault(z => z.Name == name);

            // Only events that have a Serie qualify, so a UID match on a one-off event is ignored.
            int index = ereignisse.FindIndex(x => x.Uid == Zeile("UID")?.Wert.Trim() && x.Serie != null);
            if (index < 0 || Zeile("RECURRENCE-ID") is not { } kennung || Zeit(kennung) is not { } original)
            {
                continue;
            }
            KalenderEreignis serienTermin = ereignisse[index];
            Terminserie serie = serienTermin.Serie;
            // A cancelled occurrence becomes an exclusion at its original time and keeps no
            // override data.
            if ((Zeile("STATUS")?.Wert.Trim() ?? "").Equals("CANCELLED", StringComparison.OrdinalIgnoreCase))
            {
                ereignisse[index] = serienTermin with { Serie = serie.Ohne(original.Zeitpunkt) };
                continue;
            }
            // Without its own DTSTART, the occurrence keeps its original start.
            DateTime beginn = Zeile("DTSTART") is { } start && Zeit(start) is { } von ? von.Zeitpunkt : original.Zeitpunkt;
            // The end comes from DTEND if it is not before the start, otherwise from a
            // non-negative DURATION, otherwise from the master's length. Example: master
            // 10:00–11:00, override DTSTART 14:00 with neither property gives 15:00.
            DateTime ende = Zeile("DTEND") is { } dtend && Zeit(dtend) is { } bis && bis.Zeitpunkt >= beginn
                ? bis.Zeitpunkt
                : Zeile("DURATION") is { } duration && Dauer(duration.Wert) is { } dauer && dauer >= TimeSpan.Zero
                    ? beginn + dauer
                    : beginn + (serienTermin.Ende - serienTermin.Beginn);
            // Summary and location fall back to the master's values; just below, only values that
            // differ are passed on, and null there means the occurrence inherits from the master.
            string betreff = Zeile("SUMMARY") is { } summary ? Inhaltszeilen.Text(summary.Wert).Trim() : serienTermin.Betreff;
            string ort = Zeile("LOCATION") is { } location ? Inhaltszeilen.Text(location.Wert).Trim() : serienTermin.Ort;
            ereignisse[index] = serienTermin with
            {
                Serie = serie.MitAusnahme(original.Zeitpunkt, beginn, ende, betreff != serienTermin.Betreff ? betreff : null, ort != serienTermin.Ort ? ort : null)
            };
        }
        return ereignisse;
    }

    /// <summary>
    /// Returns null when the text has no METHOD line or no readable event. The subject is the first
    /// event from Lies, and its raw block is then searched again for organizer, sequence and
    /// attendees, which KalenderEreignis does not hold.
    /// </summary>
    public static Einladung LiesEinladung(string text)
    {
        ArgumentNullException.ThrowIfNull(text);
        List<Inhaltszeile> zeilen = Inhaltszeilen.Lies(text);
        Inhaltszeile methode = zeilen.FirstOrDefault(z => z.Name == "METHOD");
        if (methode == null)
        {
            return null;
        }
        IReadOnlyList<KalenderEreignis> ereignisse = Lies(text);
        if (ereignisse == null || ereignisse.Count < 1 || ereignisse[0] == null)
        {
            return null;
        }
        KalenderEreignis ereignis = ereignisse[0];
        List<Inhaltszeile> block = [];
        bool imEreignis = false;
        int tiefe = 0;
        // Scanning stops at the END:VEVENT of the block whose UID matches the event and that
        // carries no RECURRENCE-ID, so block then holds exactly that event's lines.
        foreach (Inhaltszeile zeile in zeilen)
        {
            if (zeile.Name == "BEGIN" && zeile.Wert.Trim().Equals("VEVENT", StringComparison.OrdinalIgnoreCase))
            {
                imEreignis = true;
                tiefe = 0;
                block.Clear();
            }
            else if (imEreignis && zeile.Name == "END" && zeile.Wert.Trim().Equals("VEVENT", StringComparison.OrdinalIgnoreCase))
            {
                if (block.Any(t => t.Name == "UID" && t.Wert.Trim() == ereignis.Uid) && !block.Any(t => t.Name == "RECURRENCE-ID"))
                {
                    break;
                }
                imEreignis = false;
            }
            else if (imEreignis && zeile.Name == "BEGIN")
            {
                tiefe++;
            }
            else if (imEreignis && zeile.Name == "END" && tiefe > 0)
            {
                tiefe--;
            }
            else if (imEreignis && tiefe == 0)
            {
                block.Add(zeile);
            }
        }
        // Maps each attendee's mail address to its upper-cased PARTSTAT, with addresses compared
        // case-insensitively. A later ATTENDEE with the same address overwrites the earlier one,
        // and attendees without a usable address or PARTSTAT are skipped.
        Dictionary<string, string> antworten = new(StringComparer.OrdinalIgnoreCase);
        foreach (Inhaltszeile zeile in block.Where(z => z.Name == "ATTENDEE"))
        {
            if (Adresse(zeile) is { } adresse && zeile.Werte("PARTSTAT").FirstOrDefault() is { Length: > 0 } status)
            {
                antworten[adresse.Mail] = status.ToUpperInvariant();
            }
        }
        // SEQUENCE is read with NumberStyles.None, so only plain digits count and anything else
        // gives 0. OfType drops attendees for which Adresse returned null.
        return new Einladung(
            methode.Wert.Trim().ToUpperInvariant(),
            ereignis,
            block.FirstOrDefault(z => z.Name == "ORGANIZER") is { } organisator ? Adresse(organisator) : null,
            int.TryParse(block.FirstOrDefault(z => z.Name == "SEQUENCE")?.Wert.Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out int sequenz) ? sequenz : 0,
            [.. block.Where(z => z.Name == "ATTENDEE").Select(Adresse).OfType<(string, string)>()])
        {
            Antworten = antworten
        };
    }

    /// <summary>
    /// Builds a METHOD:REPLY calendar that names only the answering attendee, with the event's UID,
    /// SEQUENCE and times so the organizer can match the reply.
    /// </summary>
    public static string Antwort(Einladung e, string name, string mail, Teilnahme teilnahme, DateTime jetztUtc)
    {
        // Double quotes become apostrophes because a quoted parameter value cannot contain a
        // double quote.
        static string Cn(string n) => n.Length > 0 ? ";CN=\"" + n.Replace("\"", "'", StringComparison.Ordinal) + "\"" : "";

        // Treats the stored time as local and converts it to UTC; for example, 10:00 local at
        // UTC+1 becomes …T090000Z.
        static string Utc(DateTime t) => DateTime.SpecifyKind(t, DateTimeKind.Local).ToUniversalTime().ToString("yyyyMMdd'T'HHmmss'Z'", CultureInfo.InvariantCulture);

        ArgumentNullException.ThrowIfNull(e);
        StringBuilder sb = new();

        void Z(string zeile) => Inhaltszeilen.Schreibe(sb, zeile);

        KalenderEreignis ereignis = e.Ereignis;
        Z("BEGIN:VCALENDAR");
        Z("VERSION:2.0");
        Z("PRODID:-//Wellavik//Wellavik.Mail//DE");
        Z("METHOD:REPLY");
        Z("BEGIN:VEVENT");
        Z("UID:" + ereignis.Uid);
        // jetztUtc is formatted as given with a Z suffix and is not converted, so callers must
        // pass a UTC time.
        Z("DTSTAMP:" + jetztUtc.ToString("yyyyMMdd'T'HHmmss'Z'", CultureInfo.InvariantCulture));
        Z("SEQUENCE:" + e.Sequenz.ToString(CultureInfo.InvariantCulture));
        if (e.Organisator is { } organisator)
        {
            Z("ORGANIZER" + Cn(organisator.Item1) + ":mailto:" + organisator.Item2);
        }
        // Every Teilnahme value other than Zugesagt and Vorbehalt is sent as DECLINED.
        string status = teilnahme switch
        {
            Teilnahme.Zugesagt => "ACCEPTED",
            Teilnahme.Vorbehalt => "TENTATIVE",
            _ => "DECLINED",
        };
        Z("ATTENDEE;PARTSTAT=" + status + Cn(name) + ":mailto:" + mail);
        Z("SUMMARY:" + Inhaltszeilen.Maskiere(ereignis.Betreff));
        // All-day events are written as date-only values and timed events as UTC.
        Z(ereignis.Ganztaegig ? "DTSTART;VALUE=DATE:" + ereignis.Beginn.ToString("yyyyMMdd", CultureInfo.InvariantCulture) : "DTSTART:" + Utc(ereignis.Beginn));
        Z(ereignis.Ganztaegig ? "DTEND;VALUE=DATE:" + ereignis.Ende.ToString("yyyyMMdd", CultureInfo.InvariantCulture) : "DTEND:" + Utc(ereignis.Ende));
        Z("END:VEVENT");
        Z("END:VCALENDAR");
        return sb.ToString();
    }

    /// <summary>
    /// Works like Lies but for VTODO blocks and without override handling; the first task for each
    /// UID is kept.
    /// </summary>
    public static IReadOnlyList<KalenderAufgabe> LiesAufgaben(string text)
    {
        ArgumentNullException.ThrowIfNull(text);
        List<KalenderAufgabe> aufgaben = [];
        List<Inhaltszeile> block = null;
        int tiefe = 0;
        foreach (Inhaltszeile zeile in Inhaltszeilen.Lies(text))
        {
            // Computed for every line, but it only matters together with a BEGIN or END name.
            bool aufgabeZeile = zeile.Wert.Trim().Equals("VTODO", StringComparison.OrdinalIgnoreCase);
            // The block == null test makes a BEGIN:VTODO inside an open task count as nesting
            // instead of restarting the task.
            if (zeile.Name == "BEGIN" && aufgabeZeile && block == null)
            {
                block = [];
                tiefe = 0;
            }
            else if (block != null && zeile.Name == "END" && aufgabeZeile && tiefe == 0)
            {
                if (Aufgabe(block) is { } aufgabe && aufgaben.All(x => x.Uid != aufgabe.Uid))
                {
                    aufgaben.Add(aufgabe);
                }
                block = null;
            }
            else if (block != null)
            {
                tiefe += zeile.Name == "BEGIN" ? 1 : zeile.Name == "END" ? -1 : 0;
                block.Add(zeile);
            }
        }
        return aufgaben;
    }

    /// <summary>
    /// Separates the task's top-level properties from lines in nested components and keeps only the
    /// first TRIGGER found in those components.
    /// </summary>
    private static KalenderAufgabe Aufgabe(List<Inhaltszeile> zeilen)
    {
        List<Inhaltszeile> eigene = [];
        Inhaltszeile trigger = null;
        int tiefe = 0;
        foreach (Inhaltszeile zeile in zeilen)
        {
            // The depth is updated before the test, so a BEGIN line already sees depth 1. Its
            // matching END brings the depth back to 0 but is excluded by name.
            tiefe += zeile.Name == "BEGIN" ? 1 : zeile.Name == "END" ? -1 : 0;
            if (tiefe == 0 && zeile.Name is not ("BEGIN" or "END"))
            {
                eigene.Add(zeile);
            }
            else if (zeile.Name == "TRIGGER" && trigger == null)
            {
                trigger = zeile;
            }
        }

        Inhaltszeile Eigene(string name) => eigene.FirstOrDefault(z => z.Name == name);

        Inhaltszeile uid = Eigene("UID");
        if (uid == null || uid.Wert.Trim().Length == 0)
        {
            return null;
        }
        // DUE and DTSTART keep only their date part, so any time of day is dropped.
        DateTime? faellig = Eigene("DUE") is { } due && Zeit(due) is { } bis ? bis.Zeitpunkt.Date : null;
        DateTime? beginn = Eigene("DTSTART") is { } start && Zeit(start) is { } von ? von.Zeitpunkt.Date : null;
        // A task counts as done if STATUS is COMPLETED or if any COMPLETED property is present.
        bool erledigt = (Eigene("STATUS")?.Wert.Trim() ?? "").Equals("COMPLETED", StringComparison.OrdinalIgnoreCase) || Eigene("COMPLETED") != null;
        // The value is clamped to 0–100, and values that are not plain digits give 0; a completed
        // task is reported as 100 below regardless.
        int prozent = int.TryParse(Eigene("PERCENT-COMPLETE")?.Wert.Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out int wert) ? Math.Clamp(wert, 0, 100) : 0;
        DateTime? erinnerung = null;
        if (trigger != null)
        {
            // A date-time trigger is taken as the reminder itself. A date-only trigger falls
            // through to Dauer, which rejects it because it does not start with P.
            if (Zeit(trigger) is { } zeitpunkt && !zeitpunkt.Ganztaegig)
            {
                erinnerung = zeitpunkt.Zeitpunkt;
            }
            else if (Dauer(trigger.Wert) is { } versatz && (trigger.Hat("RELATED", "END") ? faellig : beginn ?? faellig) is { } bezug)
            {
                erinnerung = bezug + versatz;
            }
        }
        string regel = Eigene("RRULE")?.Wert.Trim();
        return new KalenderAufgabe
        {
            Uid = uid.Wert.Trim(),
            Betreff = Inhaltszeilen.Text(Eigene("SUMMARY")?.Wert ?? "").Trim(),
            Beschreibung = Inhaltszeilen.Text(Eigene("DESCRIPTION")?.Wert ?? "").Replace("\r\n", "\n", StringComparison.Ordinal).Trim(),
            Faellig = faellig,
            Beginn = beginn,
            Erledigt = erledigt,
            Prozent = erledigt ? 100 : prozent,
            Erinnerung = erinnerung,
            Regel = string.IsNullOrEmpty(regel) ? null : regel,
        };
    }

    /// <summary>
    /// Local Utc only formats its input, so jetztUtc must already be UTC; the reminder is the one
    /// local value converted before writing.
    /// </summary>
    public static string SchreibeAufgabe(KalenderAufgabe a, DateTime jetztUtc)
    {
        static string Utc(DateTime t) => t.ToString("yyyyMMdd'T'HHmmss'Z'", CultureInfo.InvariantCulture);

        ArgumentNullException.ThrowIfNull(a);
        StringBuilder sb = new();

        void Z(string zeile) => Inhaltszeilen.Schreibe(sb, zeile);

        Z("BEGIN:VCALENDAR");
        Z("VERSION:2.0");
        Z("PRODID:-//Wellavik//Wellavik.Mail//DE");
        Z("BEGIN:VTODO");
        Z("UID:" + a.Uid);
        Z("DTSTAMP:" + Utc(jetztUtc));
        Z("SUMMARY:" + Inhaltszeilen.Maskiere(a.Betreff));
        if (a.Beschreibung.Length > 0)
        {
            Z("DESCRIPTION:" + Inhaltszeilen.Maskiere(a.Beschreibung));
        }
        if (a.Beginn is { } beginn)
        {
            Z("DTSTART;VALUE=DATE:" + beginn.ToString("yyyyMMdd", CultureInfo.InvariantCulture));
        }
        if (a.Faellig is { } faellig)
        {
            Z("DUE;VALUE=DATE:" + faellig.ToString("yyyyMMdd", CultureInfo.InvariantCulture));
        }
        if (!string.IsNullOrEmpty(a.Regel))
        {
            Z("RRULE:" + a.Regel);
        }
        // Status is derived: done gives COMPLETED, otherwise a percentage above 0 gives
        // IN-PROCESS, otherwise NEEDS-ACTION.
        Z("STATUS:" + (a.Erledigt ? "COMPLETED" : a.Prozent > 0 ? "IN-PROCESS" : "NEEDS-ACTION"));
        if (a.Erledigt)
        {
            Z("COMPLETED:" + Utc(jetztUtc));
        }
        if (a.Prozent > 0)
        {
            Z("PERCENT-COMPLETE:" + a.Prozent.ToString(CultureInfo.InvariantCulture));
        }
        if (a.Erinnerung is { } erinnerung)
        {
            Z("BEGIN:VALARM");
            Z("ACTION:DISPLAY");
            Z("DESCRIPTION:" + Inhaltszeilen.Maskiere(a.Betreff));
            // The reminder is written as an absolute UTC trigger, so reading it back does not
            // depend on the task's start or due date.
            Z("TRIGGER;VALUE=DATE-TIME:" + Utc(DateTime.SpecifyKind(erinnerung, DateTimeKind.Local).ToUniversalTime()));
            Z("END:VALARM");
        }
        Z("END:VTODO");
        Z("END:VCALENDAR");
        return sb.ToString();
    }

    /// <summary>
    /// Builds an event from one VEVENT block, or returns null if the block has no UID or no
    /// readable DTSTART. Lines of nested components are skipped except for the first TRIGGER among
    /// them.
    /// </summary>
    private static KalenderEreignis Ereignis(List<Inhaltszeile> zeilen)
    {
        List<Inhaltszeile> eigene = [];
        Inhaltszeile trigger = null;
        int tiefe = 0;
        foreach (Inhaltszeile zeile in zeilen)
        {
            if (zeile.Name == "BEGIN")
            {
                tiefe++;
            }
            else if (zeile.Name == "END")
            {
                tiefe--;
            }
            else if (tiefe == 0)
            {
                eigene.Add(zeile);
            }
            else if (zeile.Name == "TRIGGER" && trigger == null)
            {
                trigger = zeile;
            }
        }

        Inhaltszeile Eigene(string name) => eigene.FirstOrDefault(z => z.Name == name);

        Inhaltszeile uid = Eigene("UID");
        if (uid == null || uid.Wert.Trim().Length == 0 || Eigene("DTSTART") is not { } start || Zeit(start) is not { } anfang)
        {
            return null;
        }
        DateTime beginn = anfang.Zeitpunkt;
        bool ganztaegig = anfang.Ganztaegig;
        DateTime ende;
        if (Eigene("DTEND") is { } dtend && Zeit(dtend) is { } bis && bis.Zeitpunkt >= beginn)
        {
            ende = bis.Zeitpunkt;
        }
        else if (Eigene("DURATION") is { } duration && Dauer(duration.Wert) is { } dauer && dauer >= TimeSpan.Zero)
        {
            ende = beginn + dauer;
        }
        else
        {
            // With no usable end, an all-day event lasts one day and a timed event has zero
            // length.
            ende = ganztaegig ? beginn.AddDays(1) : beginn;
        }
        Terminserie serie = null;
        if (Eigene("RRULE") is { } rrule)
        {
            // An EXDATE line may list several comma-separated values. Each value is parsed with
            // that line's parameters, such as TZID, reduced to a date, and dropped if it cannot be
            // read.
            IEnumerable<DateTime> ausgenommen = eigene
                .Where(z => z.Name == "EXDATE")
                .SelectMany(z => z.Wert.Split(',').Select(w => Zeit(z with { Wert = w })?.Zeitpunkt.Date))
                .OfType<DateTime>();
            serie = Terminserie.AusRegel(rrule.Wert, beginn, ende, ausgenommen);
        }
        // The reminder is stored as a lead time before the start. An absolute trigger gives start
        // minus trigger time; a relative trigger is negated, so -PT15M gives 15 minutes. Triggers
        // tied to END are ignored.
        TimeSpan? vorlauf = null;
        if (trigger != null)
        {
            if (Zeit(trigger) is { } zeitpunkt && !zeitpunkt.Ganztaegig)
            {
                vorlauf = beginn - zeitpunkt.Zeitpunkt;
            }
            else if (Dauer(trigger.Wert) is { } versatz && !trigger.Hat("RELATED", "END"))
            {
                vorlauf = -versatz;
            }
        }
        // Negative lead times, meaning reminders after the start, are dropped. CATEGORIES may
        // occur several times; all values are merged and de-duplicated case-insensitively, and the
        // first spelling is kept.
        return new KalenderEreignis
        {
            Uid = uid.Wert.Trim(),
            Betreff = Inhaltszeilen.Text(Eigene("SUMMARY")?.Wert ?? "").Trim(),
            Ort = Inhaltszeilen.Text(Eigene("LOCATION")?.Wert ?? "").Trim(),
            Beschreibung = Inhaltszeilen.Text(Eigene("DESCRIPTION")?.Wert ?? "").Replace("\r\n", "\n", StringComparison.Ordinal).Trim(),
            Beginn = beginn,
            Ende = ende,
            Ganztaegig = ganztaegig,
            Serie = serie,
            Erinnerung = vorlauf >= TimeSpan.Zero ? vorlauf : null,
            Kategorien = eigene.Any(z => z.Name == "CATEGORIES")
                ? [.. eigene.Where(z => z.Name == "CATEGORIES").SelectMany(z => Liste(z.Wert)).Distinct(StringComparer.OrdinalIgnoreCase)]
                : [],
        };
    }

    /// <summary>
    /// Splits a list value on unescaped commas and skips empty entries. Backslash pairs are copied
    /// unchanged so Inhaltszeilen.Text can unescape them; for example, A\,B,C yields two entries,
    /// the first taken from A\,B.
    /// </summary>
    private static IEnumerable<string> Liste(string wert)
    {
        StringBuilder teil = new();
        for (int i = 0; i < wert.Length; i++)
        {
            // A backslash at the very end of the value has no partner and is copied as an ordinary
            // character by the else branch.
            if (wert[i] == '\\' && i + 1 < wert.Length)
            {
                teil.Append(wert[i]).Append(wert[++i]);
            }
            else if (wert[i] == ',')
            {
                string eintrag = Inhaltszeilen.Text(teil.ToString()).Trim();
                if (eintrag.Length > 0)
                {
                    yield return eintrag;
                }
                teil.Clear();
            }
            else
            {
                teil.Append(wert[i]);
            }
        }
        string rest = Inhaltszeilen.Text(teil.ToString()).Trim();
        if (rest.Length > 0)
        {
            yield return rest;
        }
    }

    /// <summary>
    /// Returns a wall-clock time in the local zone with Kind Unspecified, plus a flag for date-only
    /// values. Eight digits mean an all-day date; a trailing Z means UTC converted to local; a
    /// known TZID is converted from that zone; anything else is taken as is.
    /// </summary>
    private static (DateTime Zeitpunkt, bool Ganztaegig)? Zeit(Inhaltszeile z)
    {
        string wert = z.Wert.Trim();
        if (wert.Length == 8 && DateTime.TryParseExact(wert, "yyyyMMdd", CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime tag))
        {
            return (tag, true);
        }
        bool utc = wert.EndsWith('Z');
        if (!DateTime.TryParseExact(utc ? wert[..^1] : wert, "yyyyMMdd'T'HHmmss", CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime zeitpunkt))
        {
            return null;
        }
        if (utc)
        {
            return (DateTime.SpecifyKind(DateTime.SpecifyKind(zeitpunkt, DateTimeKind.Utc).ToLocalTime(), DateTimeKind.Unspecified), false);
        }
        string tzid = z.Werte("TZID").FirstOrDefault();
        // An unknown TZID, or one naming the local zone, leaves the value unconverted.
        if (!string.IsNullOrEmpty(tzid) && Zone(tzid) is { } zone && zone.Id != TimeZoneInfo.Local.Id)
        {
            try
            {
                // ConvertTime throws ArgumentException for a time the source zone skips, for
                // example during a clock change; the value is then kept unconverted.
                return (DateTime.SpecifyKind(TimeZoneInfo.ConvertTime(zeitpunkt, zone, TimeZoneInfo.Local), DateTimeKind.Unspecified), false);
            }
            catch (ArgumentException)
            {
            }
        }
        return (zeitpunkt, false);
    }

    private static TimeZoneInfo Zone(string tzid) => ZoneNamens(tzid);

    /// <summary>
    /// Trims surrounding slashes and double quotes from the TZID and then tries the name itself,
    /// then its Windows mapping, then its IANA mapping. The first zone the system finds is
    /// returned, or null if none is found.
    /// </summary>
    public static TimeZoneInfo ZoneNamens(string tzid)
    {
        ArgumentNullException.ThrowIfNull(tzid);
        string name = tzid.Trim().Trim('/', '"');
        foreach (string kandidat in new[] { name, Zeitzonennamen.Windows(name) ?? "", Zeitzonennamen.Iana(name) ?? "" })
        {
            try
            {
                if (kandidat.Length > 0)
                {
                    return TimeZoneInfo.FindSystemTimeZoneById(kandidat);
                }
            }
            catch (Exception ex) when (ex is TimeZoneNotFoundException or InvalidTimeZoneException or ArgumentException)
            {
            }
        }
        return null;
    }

    /// <summary>
    /// Reads a duration with an optional sign. Weeks and days are allowed only before T, and hours,
    /// minutes and seconds only after it. Example: -PT15M gives -15 minutes, and P1DT2H gives 26
    /// hours.
    /// </summary>
    private static TimeSpan? Dauer(string wert)
    {
        string text = wert.Trim().ToUpperInvariant();
        int vorzeichen = 1;
        if (text.StartsWith('-') || text.StartsWith('+'))
        {
            vorzeichen = text[0] == '-' ? -1 : 1;
            text = text[1..];
        }
        // A valid duration needs at least P, one digit and one unit, which takes three characters.
        if (!text.StartsWith('P') || text.Length < 3)
        {
            return null;
        }
        TimeSpan summe = TimeSpan.Zero;
        long zahl = -1;
        bool zeitteil = false;
        foreach (char zeichen in text[1..])
        {
            if (char.IsAsciiDigit(zeichen))
            {
                zahl = Math.Max(0, zahl) * 10 + (zeichen - '0');
                // Caps each number so the TimeSpan factories below cannot overflow.
                if (zahl > 1_000_000)
                {
                    return null;
                }
            }
            else if (zeichen == 'T')
            {
                zeitteil = true;
            }
            else
            {
                // A unit letter without a number before it makes the value invalid.
                if (zahl < 0)
                {
                    return null;
                }
                // An unknown or misplaced unit adds TimeSpan.MinValue. Because the running sum is
                // never negative, this pushes it below zero and the check below returns null.
                summe += (zeichen, zeitteil) switch
                {
                    ('W', false) => TimeSpan.FromDays(7 * zahl),
                    ('D', false) => TimeSpan.FromDays(zahl),
                    ('H', true) => TimeSpan.FromHours(zahl),
                    ('M', true) => TimeSpan.FromMinutes(zahl),
                    ('S', true) => TimeSpan.FromSeconds(zahl),
                    _ => TimeSpan.MinValue,
                };
                if (summe < TimeSpan.Zero)
                {
                    return null;
                }
                zahl = -1;
            }
        }
        // Digits left over without a unit make the value invalid.
        return zahl < 0 ? summe * vorzeichen : null;
    }

    /// <summary>
    /// Writes a plain event calendar with no METHOD and no participant lines.
    /// </summary>
    public static string Schreibe(KalenderEreignis e, DateTime jetztUtc) => Schreibe(e, jetztUtc, null, null);

    /// <summary>
    /// Collects several events and tasks into one VCALENDAR. Each item is written separately and
    /// its inner component block is cut out. Only one VTIMEZONE is written, built from the first
    /// timed recurring event and its start year.
    /// </summary>
    public static string SchreibeAlle(IEnumerable<KalenderEreignis> termine, IEnumerable<KalenderAufgabe> aufgaben, DateTime jetztUtc)
    {
        ArgumentNullException.ThrowIfNull(termine);
        ArgumentNullException.ThrowIfNull(aufgaben);
        StringBuilder sb = new("BEGIN:VCALENDAR\r\nVERSION:2.0\r\nPRODID:-//Wellavik//Wellavik.Mail//DE\r\nCALSCALE:GREGORIAN\r\n");
        // The events are copied into a collection so they can be enumerated twice.
        termine = [.. termine];
        KalenderEreignis serienTermin = termine.FirstOrDefault(e => e.Serie != null && !e.Ganztaegig);

        // Cuts from the first BEGIN of the given component up to the end of its last END line,
        // where the 6 covers "END:" and CRLF. The override VEVENTs that follow the master are
        // therefore included, while the VTIMEZONE before it is not.
        static string Innen(string text, string art)
        {
            int anfang = text.IndexOf("BEGIN:" + art + "\r\n", StringComparison.Ordinal);
            int schluss = text.LastIndexOf("END:" + art + "\r\n", StringComparison.Ordinal);
            return anfang >= 0 && schluss >= anfang ? text[anfang..(schluss + art.Length + 6)] : "";
        }

        if (serienTermin != null)
        {
            sb.Append(Zeitzone(TimeZoneInfo.Local, serienTermin.Beginn.Year));
        }
        foreach (KalenderEreignis termin in termine)
        {
            sb.Append(Innen(Schreibe(termin, jetztUtc), "VEVENT"));
        }
        foreach (KalenderAufgabe aufgabe in aufgaben)
        {
            sb.Append(Innen(SchreibeAufgabe(aufgabe, jetztUtc), "VTODO"));
        }
        return sb.Append("END:VCALENDAR\r\n").ToString();
    }

    /// <summary>
    /// Writes an invitation with the method upper-cased. SEQUENCE, ORGANIZER and one ATTENDEE per
    /// participant, each asked to reply, are inserted after DTSTAMP; a CANCEL method also marks the
    /// event as cancelled.
    /// </summary>
    public static string Einladen(KalenderEreignis e, string methode, (string, string) organisator, IReadOnlyList<(string, string)> teilnehmer, int sequenz, DateTime jetztUtc)
    {
        ArgumentNullException.ThrowIfNull(methode);
        ArgumentNullException.ThrowIfNull(teilnehmer);
        return Schreibe(e, jetztUtc, methode.ToUpperInvariant(), z =>
        {
            z("SEQUENCE:" + sequenz.ToString(CultureInfo.InvariantCulture));
            z("ORGANIZER" + CommonName(organisator.Item1) + ":mailto:" + organisator.Item2);
            foreach ((string name, string mail) in teilnehmer)
            {
                z("ATTENDEE;ROLE=REQ-PARTICIPANT;PARTSTAT=NEEDS-ACTION;RSVP=TRUE" + CommonName(name) + ":mailto:" + mail);
            }
            if (methode.Equals("CANCEL", StringComparison.OrdinalIgnoreCase))
            {
                z("STATUS:CANCELLED");
            }
        });
    }

    /// <summary>
    /// Prefers IANA names: the zone's own IANA id, then the .NET conversion from a Windows id, then
    /// the Zeitzonennamen table, and finally the Windows id itself.
    /// </summary>
    public static string Tzid(TimeZoneInfo zone)
    {
        ArgumentNullException.ThrowIfNull(zone);
        if (zone.HasIanaId)
        {
            return zone.Id;
        }
        if (TimeZoneInfo.TryConvertWindowsIdToIanaId(zone.Id, out string iana))
        {
            return iana;
        }
        return Zeitzonennamen.Iana(zone.Id) ?? zone.Id;
    }

    /// <summary>
    /// Describes the zone for one year as a VTIMEZONE. A zone without clock changes gets a single
    /// STANDARD part with a fixed offset, and each clock change becomes a yearly rule.
    /// </summary>
    public static string Zeitzone(TimeZoneInfo zone, int jahr)
    {
        // Formats an offset as sign plus hhmm, for example -5 hours as -0500.
        static string Versatz(TimeSpan v) => (v < TimeSpan.Zero ? "-" : "+") + v.Duration().ToString("hhmm", CultureInfo.InvariantCulture);

        ArgumentNullException.ThrowIfNull(zone);
        StringBuilder sb = new();

        void Z(string zeile) => Inhaltszeilen.Schreibe(sb, zeile);

        Z("BEGIN:VTIMEZONE");
        Z("TZID:" + Tzid(zone));
        List<(DateTime, TimeSpan, TimeSpan)> umstellungen = Umstellungen(zone, jahr);
        if (umstellungen.Count == 0)
        {
            TimeSpan versatz = zone.GetUtcOffset(new DateTime(jahr, 1, 1, 0, 0, 0, DateTimeKind.Utc));
            Z("BEGIN:STANDARD");
            Z("TZOFFSETFROM:" + Versatz(versatz));
            Z("TZOFFSETTO:" + Versatz(versatz));
            Z("DTSTART:" + jahr.ToString("0000", CultureInfo.InvariantCulture) + "0101T000000");
            Z("END:STANDARD");
        }
        foreach ((DateTime zeitpunkt, TimeSpan von, TimeSpan nach) in umstellungen)
        {
            // A clock change that raises the offset is written as a daylight part, any other as a
            // standard part.
            string art = nach > von ? "DAYLIGHT" : "STANDARD";
            int tageImMonat = DateTime.DaysInMonth(zeitpunkt.Year, zeitpunkt.Month);
            // The first two letters of the English day name, upper-cased, give the iCalendar
            // weekday code, such as SU.
            string wochentag = Enum.GetName(zeitpunkt.DayOfWeek)[..2].ToUpperInvariant();
            // A change in the month's last seven days becomes "last weekday of the month";
            // otherwise the ordinal is (Day-1)/7+1, so day 10 gives the second weekday. Example:
            // Sunday the 31st in a 31-day month gives -1SU.
            string tagesRegel = zeitpunkt.Day + 7 > tageImMonat
                ? "BYDAY=-1" + wochentag
                : zeitpunkt.Day <= 28
                    ? "BYDAY=" + ((zeitpunkt.Day - 1) / 7 + 1).ToString(CultureInfo.InvariantCulture) + wochentag
                    : "BYMONTHDAY=" + zeitpunkt.Day.ToString(CultureInfo.InvariantCulture);
            Z("BEGIN:" + art);
            Z("TZOFFSETFROM:" + Versatz(von));
            Z("TZOFFSETTO:" + Versatz(nach));
            Z("DTSTART:" + zeitpunkt.ToString("yyyyMMdd'T'HHmmss", CultureInfo.InvariantCulture));
            Z("RRULE:FREQ=YEARLY;BYMONTH=" + zeitpunkt.Month.ToString(CultureInfo.InvariantCulture) + ";" + tagesRegel);
            Z("END:" + art);
        }
        Z("END:VTIMEZONE");
        return sb.ToString();
    }

    /// <summary>
    /// Walks the year in UTC one day at a time. When the offset one day later differs, it probes in
    /// 15-minute steps for the first instant with the new offset. Each change is recorded as local
    /// wall time before the change, old offset and new offset.
    /// </summary>
    private static List<(DateTime, TimeSpan, TimeSpan)> Umstellungen(TimeZoneInfo zone, int jahr)
    {
        List<(DateTime, TimeSpan, TimeSpan)> umstellungen = [];
        TimeSpan schritt = TimeSpan.FromMinutes(15);
        DateTime zeitpunkt = new(jahr, 1, 1, 0, 0, 0, DateTimeKind.Utc);
        DateTime ende = zeitpunkt.AddYears(1);
        TimeSpan tag = TimeSpan.FromDays(1);
        TimeSpan versatz = zone.GetUtcOffset(zeitpunkt);
        while (zeitpunkt < ende)
        {
            if (zone.GetUtcOffset(zeitpunkt + tag) == versatz)
            {
                zeitpunkt += tag;
                continue;
            }
            for (DateTime probe = zeitpunkt + schritt; probe <= zeitpunkt + tag; probe += schritt)
            {
                TimeSpan neu = zone.GetUtcOffset(probe);
                if (neu != versatz)
                {
                    // Example: a change from +1 to +2 at 01:00 UTC is recorded at 02:00 local
                    // time.
                    umstellungen.Add((DateTime.SpecifyKind(probe + versatz, DateTimeKind.Unspecified), versatz, neu));
                    versatz = neu;
                    // The walk continues from the found instant, so a second change within the
                    // same day is still found.
                    zeitpunkt = probe;
                    break;
                }
            }
        }
        return umstellungen;
    }

    /// <summary>
    /// Timed recurring events are written in local wall time with TZID plus a VTIMEZONE, so
    /// occurrences follow clock changes. Single timed events are written in UTC and all-day events
    /// as dates.
    /// </summary>
    private static string Schreibe(KalenderEreignis e, DateTime jetztUtc, string methode, Action<Action<string>> zusatz)
    {
        ArgumentNullException.ThrowIfNull(e);
        StringBuilder sb = new();
        bool mitZone = e.Serie != null && !e.Ganztaegig;

        void Z(string zeile) => Inhaltszeilen.Schreibe(sb, zeile);

        string Zeitwert(DateTime t)
        {
            if (e.Ganztaegig)
            {
                return ";VALUE=DATE:" + t.ToString("yyyyMMdd", CultureInfo.InvariantCulture);
            }
            if (mitZone)
            {
                return ";TZID=" + Tzid(TimeZoneInfo.Local) + ":" + t.ToString("yyyyMMdd'T'HHmmss", CultureInfo.InvariantCulture);
            }
            return ":" + DateTime.SpecifyKind(t, DateTimeKind.Local).ToUniversalTime().ToString("yyyyMMdd'T'HHmmss'Z'", CultureInfo.InvariantCulture);
        }

        Z("BEGIN:VCALENDAR");
        Z("VERSION:2.0");
        Z("PRODID:-//Wellavik//Wellavik.Mail//DE");
        Z("CALSCALE:GREGORIAN");
        if (methode != null)
        {
            Z("METHOD:" + methode);
        }
        if (mitZone)
        {
            sb.Append(Zeitzone(TimeZoneInfo.Local, e.Beginn.Year));
        }
        Z("BEGIN:VEVENT");
        Z("UID:" + e.Uid);
        Z("DTSTAMP:" + jetztUtc.ToString("yyyyMMdd'T'HHmmss'Z'", CultureInfo.InvariantCulture));
        // Invitation lines from the caller are inserted here, right after DTSTAMP.
        zusatz?.Invoke(Z);
        Z("SUMMARY:" + Inhaltszeilen.Maskiere(e.Betreff));
        if (e.Ort.Length > 0)
        {
            Z("LOCATION:" + Inhaltszeilen.Maskiere(e.Ort));
        }
        if (e.Beschreibung.Length > 0)
        {
            Z("DESCRIPTION:" + Inhaltszeilen.Maskiere(e.Beschreibung));
        }
        Z("DTSTART" + Zeitwert(e.Beginn));
        // An end before the start is written as the start.
        Z("DTEND" + Zeitwert(e.Ende < e.Beginn ? e.Beginn : e.Ende));
        if (e.Kategorien.Count > 0)
        {
            Z("CATEGORIES:" + string.Join(",", e.Kategorien.Select(Inhaltszeilen.Maskiere)));
        }
        IReadOnlyList<Serienvorkommen> ausnahmen = e.Serie?.Ausnahmen ?? Array.Empty<Serienvorkommen>();
        Terminserie serie = e.Serie;
        if (serie != null)
        {
            Z("RRULE:" + serie.Regel(e.Ganztaegig));
            // Days that have an override block are not also written as EXDATE; the comparison is
            // by date only.
            HashSet<DateTime> geaendert = ausnahmen.Select(a => (a.Original ?? a.Beginn).Date).ToHashSet();
            foreach (DateTime geloescht in serie.Geloescht.Where(t => !geaendert.Contains(t)))
            {
                // Each exclusion gets the series start's time of day, so it matches the start of
                // the excluded occurrence.
                Z("EXDATE" + Zeitwert(geloescht + e.Beginn.TimeOfDay));
            }
        }
        if (e.Erinnerung is { } vorlauf)
        {
            Z("BEGIN:VALARM");
            Z("ACTION:DISPLAY");
            Z("DESCRIPTION:" + Inhaltszeilen.Maskiere(e.Betreff));
            // The lead time is written as whole minutes before the start, with fractions
            // truncated; 90 minutes gives -PT90M.
            Z("TRIGGER:-PT" + ((long)vorlauf.TotalMinutes).ToString(CultureInfo.InvariantCulture) + "M");
            Z("END:VALARM");
        }
        Z("END:VEVENT");
        // Each changed occurrence becomes its own VEVENT with the master's UID. Its RECURRENCE-ID
        // is the original start, or its new start if no original is stored.
        foreach (Serienvorkommen vorkommen in ausnahmen)
        {
            Z("BEGIN:VEVENT");
            Z("UID:" + e.Uid);
            Z("DTSTAMP:" + jetztUtc.ToString("yyyyMMdd'T'HHmmss'Z'", CultureInfo.InvariantCulture));
            Z("RECURRENCE-ID" + Zeitwert(vorkommen.Original ?? vorkommen.Beginn));
            Z("SUMMARY:" + Inhaltszeilen.Maskiere(vorkommen.Betreff ?? e.Betreff));
            string ort = vorkommen.Ort ?? e.Ort;
            if (!string.IsNullOrEmpty(ort))
            {
                Z("LOCATION:" + Inhaltszeilen.Maskiere(ort));
            }
            Z("DTSTART" + Zeitwert(vorkommen.Beginn));
            Z("DTEND" + Zeitwert(vorkommen.Ende));
            Z("END:VEVENT");
        }
        Z("END:VCALENDAR");
        return sb.ToString();
    }

    /// <summary>
    /// Strips a mailto: prefix and returns null if no @ remains. The name comes from the CN
    /// parameter, or an empty string if there is none.
    /// </summary>
    internal static (string Name, string Mail)? Adresse(Inhaltszeile z)
    {
        string wert = z.Wert.Trim();
        string mail = wert.StartsWith("mailto:", StringComparison.OrdinalIgnoreCase) ? wert[7..] : wert;
        if (!mail.Contains('@', StringComparison.Ordinal))
        {
            return null;
        }
        return (z.Werte("CN").FirstOrDefault() ?? "", mail);
    }

    /// <summary>
    /// An empty name gives no CN parameter; double quotes in the name are replaced by apostrophes.
    /// </summary>
    internal static string CommonName(string n)
    {
        if (n.Length <= 0)
        {
            return "";
        }
        return ";CN=\"" + n.Replace("\"", "'", StringComparison.Ordinal) + "\"";
    }
}
