// Runs each job of AlnoTo.Office on the files named on the command line:
//   pst-write OUT.pst            a new PST with two folders, three messages and an attachment
//   pst-read IN.pst              folders, messages, properties and attachments
//   pst-edit IN.pst              add, move, delete, rename, mark read, then compact, in place
//   pst-archive IN.pst DIR DATE  moves mail older than DATE (yyyy-MM-dd) into archive PSTs in DIR
//   msg-write OUT.msg | msg-read IN.msg
//   mime-read IN.eml             the MIME tree, then the MAPI view (MIME→MAPI)
//   mime-write OUT.eml           writes a draft, reads it back, converts MIME→MAPI→MIME
//   ics-read IN.ics | ics-write OUT.ics | ics-tasks IN.ics | ics-invite IN.ics
//   rrule RULE START END         RRULE → recurrence blob → read back → occurrences
//   rtf-pack IN.rtf OUT.bin | rtf-unpack IN.bin
//   cfb-write OUT.cfb | cfb-read IN.cfb
//   opc IN.docx                  the relationships of the package and its main part
//   vcard IN.vcf
using System.Globalization;
using System.IO.Compression;
using System.Text;
using AlnoTo.Office;
using AlnoTo.Office.Mail;
using AlnoTo.Office.Mail.Mime;
using AlnoTo.Office.Mail.Pst;

// Every job reads at least args[1], so fewer than two arguments are rejected up front.
if (args.Length < 2)
{
    Console.Error.WriteLine("usage: JOB INPUT... (see Program.cs)");
    return 2;
}
// This makes the legacy code-page encodings, which .NET does not include by default, available to
// Encoding.GetEncoding for the readers below.
Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
// A fixed UTC instant, so written files and printed stamps do not depend on the clock.
var jetzt = new DateTime(2026, 12, 18, 12, 0, 0, DateTimeKind.Utc);

switch (args[0])
{
    case "pst-write":
    {
        // The store is created with display name "Beispiel". The folders and messages below are
        // added through the same writer.
        using var pst = PstSchreiber.Erzeuge(args[1], "Beispiel");
        var projekte = pst.Ordner(pst.Postfach, "Projekte");
        var alt = pst.Ordner(pst.Postfach, "Alt");
        // One message goes into the mailbox root, one into Projekte with a text attachment, and
        // one dated 2019 into Alt, which gives pst-archive something old to move.
        pst.Nachricht(pst.Postfach, Mail("Willkommen", "Hallo Welt", new DateTime(2026, 12, 1, 9, 0, 0, DateTimeKind.Utc)));
        pst.Nachricht(projekte, Mail("Plan", "Der Plan steht.", new DateTime(2026, 11, 2, 10, 0, 0, DateTimeKind.Utc),
            new MapiAttachment([P(0x3707, MapiTyp.Unicode, "plan.txt"), P(0x3705, MapiTyp.Long, 1),
                P(0x3701, MapiTyp.Binary, Encoding.UTF8.GetBytes("Schritt 1\nSchritt 2\n"))])));
        pst.Nachricht(alt, Mail("Uralt", "Von 2019", new DateTime(2019, 3, 4, 8, 0, 0, DateTimeKind.Utc)));
        // Abschliessen is called while the writer is still open and before the file size is read.
        pst.Abschliessen();
        Console.WriteLine($"{args[1]}: {new FileInfo(args[1]).Length} bytes");
        break;
    }
    case "pst-read":
    {
        using var pst = PstDatei.Oeffne(args[1]);
        // The OST marker is appended only when the opened file is an OST.
        Console.WriteLine($"{pst.Name} ({pst.Format}{(pst.IstOst ? ", OST" : "")})");
        Zeige(pst, pst.Wurzel, 0);
        break;
    }
    case "pst-edit":
    {
        // The inner using block disposes the editor before the same file is reopened for display
        // below.
        using (var b = PstBearbeiter.Oeffne(args[1]))
        {
            // Each change commits on its own; b.Datei is the current read view after it.
            var ordner = b.NeuerOrdner(b.Datei.Postfach.Nid, "Neu");
            var nid = b.Hinzufuegen(ordner, Mail("Nachgereicht", "Neu hinzugefügt", jetzt));
            b.SetzeGelesen(nid, true);
            // Postfach is read from the refreshed view after the add. The new message lies in the
            // new folder, so it is not the one picked here.
            var erste = b.Datei.Postfach.Inhalt.FirstOrDefault();
            if (erste is not null) b.Verschiebe(erste.Kennung, ordner);
            // Alt is matched by exact name, as pst-write creates it. If it is absent, both the
            // delete and the rename are skipped.
            var alt = b.Datei.Postfach.Unterordner.FirstOrDefault(o => o.Name == "Alt");
            if (alt?.Inhalt.FirstOrDefault() is { } weg) b.Loesche(weg.Kennung);
            if (alt is not null) b.Umbenenne(alt.Nid, "Archiv");
            // Komprimiere runs last, after all other changes, and returns the number of bytes
            // saved.
            Console.WriteLine($"compacted by {b.Komprimiere()} bytes");
        }
        using var pst = PstDatei.Oeffne(args[1]);
        Zeige(pst, pst.Wurzel, 0);
        break;
    }
    case "pst-archive":
    {
        // The date must be exactly yyyy-MM-dd and is parsed with the invariant culture, giving
        // midnight of that day.
        var stichtag = DateTime.ParseExact(args[3], "yyyy-MM-dd", CultureInfo.InvariantCulture);
        using var b = PstBearbeiter.Oeffne(args[1]);
        // Archive files are created in DIR under the base name "archiv".
        using var archiv = new PstArchivierer(args[2], "archiv");
        // The result reports how many items were archived, left behind or too big, and which file
        // received them.
        var e = archiv.Archiviere(b, stichtag);
        Console.WriteLine($"archived {e.Archiviert}, left {e.Uebrig}, too big {e.ZuGross}, into {e.Datei}");
        break;
    }
    case "msg-write":
    {
        var mail = Mail("Bericht", "Siehe Anhang.", jetzt,
            new MapiAttachment([P(0x3707, MapiTyp.Unicode, "daten.csv"), P(0x3705, MapiTyp.Long, 1),
                P(0x3701, MapiTyp.Binary, Encoding.UTF8.GetBytes("a;b\n1;2\n"))]));
        // MsgWriter.Write returns the whole file as bytes, and the size is read back from disk.
        File.WriteAllBytes(args[1], MsgWriter.Write(mail));
        Console.WriteLine($"{args[1]}: {new FileInfo(args[1]).Length} bytes");
        break;
    }
    case "msg-read":
        ZeigeNachricht(MsgReader.Read(File.ReadAllBytes(args[1])), "");
        break;
    case "mime-read":
    {
        // The MIME tree is printed first, then the same parsed tree converted to the MAPI view.
        var teil = MimeLeser.Lies(File.ReadAllBytes(args[1]));
        ZeigeTeil(teil, "");
        ZeigeNachricht(MimeMapi.AlsMapi(teil), "");
        break;
    }
    case "mime-write":
    {
        // The draft has a sender, one To recipient, an empty second recipient list, subject, plain
        // and HTML body, one attachment, date and message id.
        var entwurf = new MimeEntwurf(new MimeAdresse("Frieda Muster", "frieda@example.com"),
            [new MimeAdresse("Otto", "otto@example.com")], [], "Grüße aus Köln", "Hallo Otto,\nbis bald.", "<p>Hallo Otto,<br>bis bald.</p>",
            [new MimeAnhang("notiz.txt", "text/plain", Encoding.UTF8.GetBytes("Notiz"), null)],
            new DateTimeOffset(jetzt), "<1@example.com>");
        var bytes = MimeSchreiber.Schreibe(entwurf);
        File.WriteAllBytes(args[1], bytes);
        // The bytes just written are read back, converted MIME to MAPI to MIME, and subject,
        // sender and attachment count are compared by printing them.
        var zurueck = MimeMapi.AusMapi(MimeMapi.AlsMapi(MimeLeser.Lies(bytes)));
        Console.WriteLine($"{args[1]}: {bytes.Length} bytes; back: {zurueck.Betreff} / {zurueck.Absender.Mail} / {zurueck.Anhaenge.Count} attachment(s)");
        break;
    }
    case "ics-read":
        foreach (var e in ICalendar.Lies(File.ReadAllText(args[1])))
            Console.WriteLine($"{e.Uid}: {e.Betreff} {e.Beginn:u}–{e.Ende:u} {e.Ort} {e.Serie?.Regel(e.Ganztaegig)}");
        break;
    case "ics-write":
    {
        // 2027-01-04 is a Monday, so under this rule of weekly on Monday, count 5, the first
        // occurrence is the start itself and the last is 2027-02-01.
        var e = new KalenderEreignis
        {
            Uid = "termin-1@example.com", Betreff = "Teamrunde", Ort = "Raum 1",
            Beginn = new DateTime(2027, 1, 4, 9, 0, 0), Ende = new DateTime(2027, 1, 4, 10, 0, 0),
            Serie = Terminserie.AusRegel("FREQ=WEEKLY;INTERVAL=1;BYDAY=MO;COUNT=5", new DateTime(2027, 1, 4, 9, 0, 0), new DateTime(2027, 1, 4, 10, 0, 0)),
        };
        var a = new KalenderAufgabe { Uid = "aufgabe-1@example.com", Betreff = "Bericht schreiben", Faellig = new DateTime(2027, 1, 8) };
        // jetzt is passed as the writing instant, so the output is the same on every run.
        var text = ICalendar.SchreibeAlle([e], [a], jetzt);
        File.WriteAllText(args[1], text);
        Console.Write(text);
        break;
    }
    case "ics-tasks":
        foreach (var a in ICalendar.LiesAufgaben(File.ReadAllText(args[1])))
            Console.WriteLine($"{a.Uid}: {a.Betreff} due {a.Faellig:u} done={a.Erledigt} {a.Prozent}%");
        break;
    case "ics-invite":
    {
        var einladung = ICalendar.LiesEinladung(File.ReadAllText(args[1]));
        Console.WriteLine($"{einladung.Methode}: {einladung.Ereignis.Betreff} from {einladung.Organisator?.Adresse}, {einladung.Teilnehmer.Count} attendee(s)");
        // The reply is written as Otto accepting, stamped with jetzt.
        Console.Write(ICalendar.Antwort(einladung, "Otto", "otto@example.com", Teilnahme.Zugesagt, jetzt));
        break;
    }
    case "rrule":
    {
        // Start and end are parsed with the invariant culture, so the date format does not depend
        // on the machine's locale.
        var beginn = DateTime.Parse(args[2], CultureInfo.InvariantCulture);
        var ende = DateTime.Parse(args[3], CultureInfo.InvariantCulture);
        // A null from AusRegel becomes an exception, as does an unreadable blob below.
        var serie = Terminserie.AusRegel(args[1], beginn, ende) ?? throw new ArgumentException("rule not understood");
        var blob = serie.Schreibe();
        var zurueck = Terminserie.Lies(blob) ?? throw new InvalidDataException("blob not readable");
        // Only the first bytes are shown, at most 16. Math.Min keeps AsSpan within range for
        // shorter blobs.
        Console.WriteLine($"{blob.Length} bytes: {Convert.ToHexString(blob.AsSpan(0, Math.Min(16, blob.Length)))}…");
        Console.WriteLine(zurueck.Regel(false));
        // Occurrences are listed within one year of the start, and at most the first ten are
        // printed.
        foreach (var v in zurueck.Vorkommen(beginn, beginn.AddYears(1)).Take(10))
            Console.WriteLine($"  {v.Beginn:yyyy-MM-dd HH:mm}–{v.Ende:HH:mm}");
        break;
    }
    case "rtf-pack":
    {
        var gepackt = RtfMail.Verpacke(File.ReadAllBytes(args[1]));
        File.WriteAllBytes(args[2], gepackt);
        Console.WriteLine($"{args[2]}: {gepackt.Length} bytes");
        break;
    }
    case "rtf-unpack":
    {
        var rtf = RtfMail.Entpacke(File.ReadAllBytes(args[1]));
        // Latin1 maps each byte to exactly one character, so the unpacked RTF is printed byte for
        // byte.
        Console.WriteLine(Encoding.Latin1.GetString(rtf));
        Console.WriteLine("text: " + RtfMail.TextAus(rtf));
        break;
    }
    case "cfb-write":
    {
        // The root storage holds a short stream, a 5000-byte stream and a nested storage with one
        // stream. Each byte of "Lang" is its index cast to byte, which wraps, so index 300 holds
        // 44.
        var wurzel = VerbundKnoten.Speicher("Root Entry", [
            VerbundKnoten.Strom("Kurz", Encoding.UTF8.GetBytes("kleiner Strom")),
            VerbundKnoten.Strom("Lang", new byte[5000].Select((_, i) => (byte)i).ToArray()),
            VerbundKnoten.Speicher("Ordner", [VerbundKnoten.Strom("Innen", Encoding.UTF8.GetBytes("innen"))])]);
        File.WriteAllBytes(args[1], VerbundSchreiber.Bytes(wurzel));
        Console.WriteLine($"{args[1]}: {new FileInfo(args[1]).Length} bytes");
        break;
    }
    case "cfb-read":
    {
        var daten = File.ReadAllBytes(args[1]);
        // Input that is not a compound file exits with 1, unlike the usage errors, which exit with
        // 2.
        if (!VerbundDatei.IstVerbunddatei(daten)) { Console.Error.WriteLine("not a compound file"); return 1; }
        ZeigeKnoten(VerbundDatei.Oeffne(daten).Wurzel, "");
        break;
    }
    case "opc":
    {
        using var zip = ZipFile.OpenRead(args[1]);
        // Package-level relationships come from "_rels/.rels" and are resolved against the package
        // root "".
        foreach (var b in OpcPaket.LiesBeziehungen(zip, "_rels/.rels"))
        {
            Console.WriteLine($"{b.Id} {b.Typ} -> {b.AufgeloestIn("")}{(b.Extern ? " (external)" : "")}");
            // External targets and targets with no matching part in the archive are listed but not
            // followed.
            if (b.Extern || OpcPaket.FindeTeil(zip, b.AufgeloestIn("")) is null) continue;
            var teil = b.AufgeloestIn("");
            // A part's own relationships are read from its relationship path and resolved against
            // the part's directory, not the root.
            foreach (var t in OpcPaket.LiesBeziehungen(zip, OpcPaket.BeziehungsPfad(teil)))
                Console.WriteLine($"  {t.Id} {t.Typ} -> {t.AufgeloestIn(OpcPaket.Verzeichnis(teil))}{(t.Extern ? " (external)" : "")}");
        }
        break;
    }
    case "vcard":
        foreach (var k in VCard.Lies(File.ReadAllText(args[1])))
            Console.WriteLine($"{k.Name} {string.Join(", ", k.Mails)}");
        break;
    default:
        Console.Error.WriteLine($"unknown job {args[0]}");
        return 2;
}
return 0;

// A shorthand for building one property from id, type and value.
static MapiProperty P(ushort id, ushort typ, object wert) => new(id, typ, wert);

// Every message built here has the same message class, sender and single recipient. Both time
// properties are set to zeit, and the last top-level property is 0. Attachments are optional
// through params.
static MapiMessage Mail(string betreff, string text, DateTime zeit, params MapiAttachment[] anhaenge) => new(
    [P(0x001A, MapiTyp.Unicode, "IPM.Note"), P(0x0037, MapiTyp.Unicode, betreff), P(0x1000, MapiTyp.Unicode, text),
     P(0x0C1A, MapiTyp.Unicode, "Frieda Muster"), P(0x0C1F, MapiTyp.Unicode, "frieda@example.com"),
     P(0x0E06, MapiTyp.SysTime, zeit), P(0x0039, MapiTyp.SysTime, zeit), P(0x0E07, MapiTyp.Long, 0)],
    [[P(0x3001, MapiTyp.Unicode, "Otto"), P(0x3003, MapiTyp.Unicode, "otto@example.com"), P(0x0C15, MapiTyp.Long, 1)]],
    anhaenge);

// Each depth level indents by two spaces. A folder's messages, loaded one at a time by Kennung,
// are printed before its subfolders are walked.
static void Zeige(PstDatei pst, PstOrdner ordner, int tiefe)
{
    var rand = new string(' ', 2 * tiefe);
    Console.WriteLine($"{rand}[{ordner.Name}] {ordner.Anzahl} item(s), {ordner.Ungelesen} unread");
    foreach (var zeile in ordner.Inhalt)
        ZeigeNachricht(pst.Nachricht(zeile.Kennung), rand + "  ");
    foreach (var unter in ordner.Unterordner)
        Zeige(pst, unter, tiefe + 1);
}

static void ZeigeNachricht(IMapiMessage m, string rand)
{
    // This reads back the property ids that Mail writes. Line breaks in the body are replaced by
    // spaces so each message stays on one line.
    Console.WriteLine($"{rand}- {PstWert.Text(m.Properties, 0x0037)} ({m.Properties.Count} properties, {PstWert.Zeit(m.Properties, 0x0E06):u}): {PstWert.Text(m.Properties, 0x1000)?.ReplaceLineEndings(" ")}");
    foreach (var r in m.Recipients)
        Console.WriteLine($"{rand}    to {PstWert.Text(r, 0x3001)} <{PstWert.Text(r, 0x3003)}>");
    // The attachment name falls back from 0x3707 to 0x3704. The byte count is left blank when
    // 0x3701 is missing or is not a byte array.
    foreach (var a in m.Attachments)
        Console.WriteLine($"{rand}    attachment {PstWert.Text(a.Properties, 0x3707) ?? PstWert.Text(a.Properties, 0x3704)}: {(a.Properties.FirstOrDefault(p => p.PropertyId == 0x3701)?.Value as byte[])?.Length} bytes");
}

static void ZeigeTeil(MimeTeil t, string rand)
{
    // The file name is shown only when the part has one, and children are indented two spaces
    // deeper.
    Console.WriteLine($"{rand}{t.Medientyp}{(t.Dateiname is null ? "" : " " + t.Dateiname)} {t.Inhalt.Length} bytes");
    foreach (var u in t.Teile) ZeigeTeil(u, rand + "  ");
}

static void ZeigeKnoten(VerbundKnoten k, string rand)
{
    // Storages end in "/", while streams show their data length.
    Console.WriteLine($"{rand}{k.Name}{(k.IstSpeicher ? "/" : $" {k.Daten.Length} bytes")}");
    foreach (var u in k.Kinder) ZeigeKnoten(u, rand + "  ");
}
