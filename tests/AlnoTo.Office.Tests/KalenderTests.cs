/*
 * Tests iCalendar writing and reading of events and tasks, line folding and unfolding, invitations
 * and their replies, and the binary recurrence blob of Terminserie. Jetzt is a fixed UTC timestamp
 * passed wherever a writer needs the current time, so no test depends on the clock. Recurrence
 * tests go rule to Terminserie, to blob and back, then compare the rule text, the computed
 * occurrences and the exceptions.
 */
using AlnoTo.Office.Mail;

namespace AlnoTo.Office.Tests;

public class KalenderTests
{
    private static readonly DateTime Jetzt = new(2026, 12, 18, 12, 0, 0, DateTimeKind.Utc);

    [Fact]
    public void EventsAndTasksWriteAndReadBack()
    {
        var beginn = new DateTime(2027, 1, 4, 9, 0, 0);
        // The subject holds ';' and ',', which iCalendar TEXT escapes with a backslash; the series
        // repeats weekly on Mondays five times.
        var e = new KalenderEreignis
        {
            Uid = "termin-1@example.com", Betreff = "Teamrunde; Raum, 1", Ort = "Raum 1", Beginn = beginn, Ende = beginn.AddHours(1),
            Serie = Terminserie.AusRegel("FREQ=WEEKLY;BYDAY=MO;COUNT=5", beginn, beginn.AddHours(1)),
        };
        var a = new KalenderAufgabe { Uid = "aufgabe-1@example.com", Betreff = "Bericht", Faellig = new DateTime(2027, 1, 8), Erledigt = true, Prozent = 100 };
        // Events and tasks go into one calendar text; Lies returns only the events and
        // LiesAufgaben only the tasks from that same text.
        var text = ICalendar.SchreibeAlle([e], [a], Jetzt);
        Assert.Contains("SUMMARY:Teamrunde\\; Raum\\, 1", text);
        var termin = ICalendar.Lies(text).Single();
        Assert.Equal("Teamrunde; Raum, 1", termin.Betreff);
        Assert.Equal(beginn, termin.Beginn);
        // The rule is written back in a normalised form: INTERVAL=1 and WKST=MO are added and the
        // parts come in a fixed order.
        Assert.Equal("FREQ=WEEKLY;INTERVAL=1;BYDAY=MO;WKST=MO;COUNT=5", termin.Serie!.Regel(false));
        var aufgabe = ICalendar.LiesAufgaben(text).Single();
        Assert.Equal("Bericht", aufgabe.Betreff);
        Assert.Equal(new DateTime(2027, 1, 8), aufgabe.Faellig);
        Assert.True(aufgabe.Erledigt);
    }

    [Fact]
    public void FoldedLinesAreUnfoldedAndLongLinesFolded()
    {
        // The second SUMMARY line starts with two spaces; unfolding removes CRLF plus one space,
        // leaving one space between the words.
        var ics = "BEGIN:VCALENDAR\r\nBEGIN:VEVENT\r\nUID:x\r\nDTSTART:20270110T090000Z\r\nDTEND:20270110T100000Z\r\nSUMMARY:Sehr langer\r\n  Betreff\r\nEND:VEVENT\r\nEND:VCALENDAR\r\n";
        Assert.Equal("Sehr langer Betreff", ICalendar.Lies(ics).Single().Betreff);
        // 100 'ä' are 200 UTF-8 bytes, well over one line, so folding is forced.
        var lang = new KalenderEreignis { Uid = "y", Betreff = new string('ä', 100), Beginn = new DateTime(2027, 1, 1), Ende = new DateTime(2027, 1, 1, 1, 0, 0) };
        var text = ICalendar.Schreibe(lang, Jetzt);
        // Each physical line may hold at most 75 octets, counted in UTF-8 bytes, not characters.
        Assert.All(text.Split("\r\n"), z => Assert.True(System.Text.Encoding.UTF8.GetByteCount(z) <= 75));
        // Reading back the same subject shows that folding kept the two-byte characters whole.
        Assert.Equal(lang.Betreff, ICalendar.Lies(text).Single().Betreff);
    }

    [Fact]
    public void InvitationIsReadAndAnswered()
    {
        // A request with one organizer, one attendee and sequence 1.
        var ics = "BEGIN:VCALENDAR\r\nVERSION:2.0\r\nMETHOD:REQUEST\r\nBEGIN:VEVENT\r\nUID:abc@example.com\r\nDTSTAMP:20261218T100000Z\r\nDTSTART:20270110T090000Z\r\nDTEND:20270110T100000Z\r\nSUMMARY:Planung\r\nORGANIZER;CN=Frieda:mailto:frieda@example.com\r\nATTENDEE;CN=Otto;PARTSTAT=NEEDS-ACTION:mailto:otto@example.com\r\nSEQUENCE:1\r\nEND:VEVENT\r\nEND:VCALENDAR\r\n";
        var einladung = ICalendar.LiesEinladung(ics);
        Assert.Equal("REQUEST", einladung.Methode);
        Assert.Equal("frieda@example.com", einladung.Organisator?.Adresse);
        Assert.Equal(1, einladung.Sequenz);
        Assert.Equal("otto@example.com", einladung.Teilnehmer.Single().Adresse);
        // Declining maps to PARTSTAT=DECLINED in a REPLY.
        var antwort = ICalendar.Antwort(einladung, "Otto", "otto@example.com", Teilnahme.Abgesagt, Jetzt);
        Assert.Contains("METHOD:REPLY", antwort);
        Assert.Contains("PARTSTAT=DECLINED", antwort);
        // Without a METHOD line the text is no invitation and LiesEinladung gives null.
        Assert.Null(ICalendar.LiesEinladung(ics.Replace("METHOD:REQUEST\r\n", "")));
    }

    [Fact]
    public void InvitationReminderRecipientIsNoAttendee()
    {
        // The ATTENDEE inside VALARM is the reminder's mail recipient and must not count as a
        // meeting attendee.
        var ics = "BEGIN:VCALENDAR\r\nMETHOD:REQUEST\r\nBEGIN:VEVENT\r\nUID:abc@example.com\r\nDTSTART:20270110T090000Z\r\nDTEND:20270110T100000Z\r\nSUMMARY:Planung\r\nATTENDEE;CN=Otto;PARTSTAT=NEEDS-ACTION:mailto:otto@example.com\r\nBEGIN:VALARM\r\nACTION:EMAIL\r\nTRIGGER:-PT15M\r\nSUMMARY:Erinnerung\r\nDESCRIPTION:Gleich\r\nATTENDEE:mailto:frieda@example.com\r\nEND:VALARM\r\nEND:VEVENT\r\nEND:VCALENDAR\r\n";
        Assert.Equal("otto@example.com", ICalendar.LiesEinladung(ics).Teilnehmer.Single().Adresse);
    }

    [Fact]
    public void RecurrenceRuleToBlobAndBackKeepsRuleOccurrencesAndExceptions()
    {
        var beginn = new DateTime(2027, 1, 29, 14, 0, 0);
        // Last weekday of the month, four times; the exception moves the second occurrence to an
        // earlier day and time, and Ohne drops the third. MitAusnahme takes original date, new
        // begin, new end, subject and place.
        var serie = Terminserie.AusRegel("FREQ=MONTHLY;BYDAY=MO,TU,WE,TH,FR;BYSETPOS=-1;COUNT=4", beginn, beginn.AddHours(1))!
            .MitAusnahme(new DateTime(2027, 2, 26), new DateTime(2027, 2, 25, 15, 0, 0), new DateTime(2027, 2, 25, 16, 0, 0), "Verlegt", null)
            .Ohne(new DateTime(2027, 3, 31));
        var zurueck = Terminserie.Lies(serie.Schreibe())!;
        Assert.Equal("FREQ=MONTHLY;INTERVAL=1;BYDAY=MO,TU,WE,TH,FR;BYSETPOS=-1;COUNT=4", zurueck.Regel(false));
        // Four occurrences minus the deleted one leave three begins: the first, the moved one at
        // its new time, and the fourth.
        Assert.Equal(
            [new DateTime(2027, 1, 29, 14, 0, 0), new DateTime(2027, 2, 25, 15, 0, 0), new DateTime(2027, 4, 30, 14, 0, 0)],
            zurueck.Vorkommen(beginn, beginn.AddYears(1)).Select(v => v.Beginn));
        var ausnahme = zurueck.Ausnahmen.Single();
        Assert.Equal("Verlegt", ausnahme.Betreff);
        Assert.Null(ausnahme.Ort);
        // The date-only original from MitAusnahme comes back with the series' start time added.
        Assert.Equal(new DateTime(2027, 2, 26, 14, 0, 0), ausnahme.Original);
        // Geloescht lists the moved occurrence's original date as well as the deleted one.
        Assert.Equal([new DateTime(2027, 2, 26), new DateTime(2027, 3, 31)], zurueck.Geloescht);
        // Writing the read series gives the same bytes again.
        Assert.Equal(serie.Schreibe(), zurueck.Schreibe());
    }

    [Fact]
    public void AnUnreadableRecurrenceBlobGivesNull()
    {
        var blob = Terminserie.AusRegel("FREQ=DAILY;COUNT=3", new DateTime(2027, 1, 1, 9, 0, 0), new DateTime(2027, 1, 1, 10, 0, 0))!.Schreibe();
        Assert.NotNull(Terminserie.Lies(blob));
        // A blob cut to 30 bytes gives null instead of an exception.
        Assert.Null(Terminserie.Lies(blob[..30]));
        var fremd = blob.ToArray();
        // A changed first byte must also make Lies give null.
        fremd[0] = 0x99;
        Assert.Null(Terminserie.Lies(fremd));
    }

    /// <summary>
    /// Hourly frequency, an unknown weekday code, and COUNT together with UNTIL are each refused:
    /// AusRegel gives null.
    /// </summary>
    [Theory]
    [InlineData("FREQ=HOURLY")]
    [InlineData("FREQ=WEEKLY;BYDAY=XX")]
    [InlineData("FREQ=DAILY;COUNT=2;UNTIL=20270101")]
    public void RulesOutsideTheBinaryModelAreRefused(string regel)
    {
        Assert.Null(Terminserie.AusRegel(regel, new DateTime(2027, 1, 1, 9, 0, 0), new DateTime(2027, 1, 1, 10, 0, 0)));
    }
}
