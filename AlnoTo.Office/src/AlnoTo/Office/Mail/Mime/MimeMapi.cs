/*
 * Converts a parsed MIME mail into a list of MAPI properties with recipient rows and attachments,
 * and converts a MAPI message back into a MIME draft. AlsMapi reads headers through Kopfzeilen and
 * flattens the MIME tree into leaves with Sammle. It then picks the body parts and turns the
 * remaining attachment or Content-ID leaves into attachments through Anhang. Embedded rfc822 parts
 * recurse into AlsMapi. AusMapi recurses the same way and serializes each embedded message with
 * MimeSchreiber. In the reverse direction, lookups go through PstWert and fall back between the
 * paired IDs that the forward direction writes.
 */
using AlnoTo.Office.Mail.Pst;

namespace AlnoTo.Office.Mail.Mime;

// Briefumschlag wieder auf und zu, zwischen MIME und MAPI.
public static class MimeMapi
{
    // Auf
    public static IMapiMessage AlsMapi(MimeTeil mail)
    {
        ArgumentNullException.ThrowIfNull(mail);
        // The list starts with the fixed message class string, and every later property is
        // appended after it.
        var mapi = new List<MapiProperty> { new(0x001A, 0x001F, "IPM.Note") };
        var betreff = Kopfzeilen.Dekodiere(mail.Kopfwert("Subject") ?? "");
        mapi.Add(new(0x0037, 0x001F, betreff));
        // The decoded subject is stored under two property IDs, but AusMapi and Anhang read it
        // back from 0x0037 only.
        mapi.Add(new(0x0070, 0x001F, betreff));
        var absender = Kopfzeilen.Adressen(mail.Kopfwert("From") ?? "").FirstOrDefault();
        if (absender is not null)
        {
            var name = absender.Name.Length > 0 ? absender.Name : absender.Mail;
            mapi.Add(new(0x0C1A, 0x001F, name));
            mapi.Add(new(0x0C1F, 0x001F, absender.Mail));
            mapi.Add(new(0x0C1E, 0x001F, "SMTP"));
            mapi.Add(new(0x0042, 0x001F, name));
            mapi.Add(new(0x0065, 0x001F, absender.Mail));
            mapi.Add(new(0x0064, 0x001F, "SMTP"));
        }
        var empfaenger = new List<IReadOnlyList<MapiProperty>>();
        // Each header maps to a recipient kind (1 To, 2 Cc, 3 Bcc) and to the property ID that
        // holds its joined display list.
        var arten = new (string Kopf, int Art, ushort Schluessel)[] { ("To", 1, 0x0E04), ("Cc", 2, 0x0E03), ("Bcc", 3, 0x0E02) };
        foreach (var (kopf, art, schluessel) in arten)
        {
            var adressen = Kopfzeilen.Adressen(mail.Kopfwert(kopf) ?? "");
            // The To and Cc display lists are written even when empty, but the Bcc list only when
            // at least one Bcc address exists.
            if (art < 3 || adressen.Count > 0)
                mapi.Add(new(schluessel, 0x001F, string.Join("; ", adressen.Select(a => a.Name.Length > 0 ? a.Name : a.Mail))));
            // Every address becomes its own recipient row of five properties. The row carries the
            // kind number that AusMapi later uses to sort it into to, cc or bcc.
            empfaenger.AddRange(adressen.Select(a => (IReadOnlyList<MapiProperty>)new[]
            {
                new MapiProperty(0x3001, 0x001F, a.Name.Length > 0 ? a.Name : a.Mail),
                new MapiProperty(0x3003, 0x001F, a.Mail),
                new MapiProperty(0x39FE, 0x001F, a.Mail),
                new MapiProperty(0x3002, 0x001F, "SMTP"),
                new MapiProperty(0x0C15, 0x0003, art),
            }));
        }
        // Only a parseable Date header adds the two times, both stored as UTC. Without one,
        // AusMapi falls back to the current time.
        if (Kopfzeilen.Datum(mail.Kopfwert("Date") ?? "") is { } datum)
        {
            mapi.Add(new(0x0E06, 0x0040, datum.UtcDateTime));
            mapi.Add(new(0x0039, 0x0040, datum.UtcDateTime));
        }
        var wichtig = (mail.Kopfwert("Importance") ?? "").Trim().ToLowerInvariant();
        var prio = (mail.Kopfwert("X-Priority") ?? "").Trim();
        // The high test runs first: "high" or an X-Priority starting with 1 or 2 gives 2, "low" or
        // 4 or 5 gives 0, and anything else gives 1. So Importance "low" with X-Priority "1" still
        // yields 2.
        var prioritaet = wichtig == "high" || prio.StartsWith('1') || prio.StartsWith('2') ? 2
            : wichtig == "low" || prio.StartsWith('4') || prio.StartsWith('5') ? 0 : 1;
        mapi.Add(new(0x0017, 0x0003, prioritaet));
        var lesebest = mail.Kopfwert("Disposition-Notification-To");
        // The read receipt flag is set only if the header parses to at least one address, and the
        // first address is kept as the receipt target.
        if (lesebest?.Length > 0 && Kopfzeilen.Adressen(lesebest) is { Count: >= 1 } quittung && quittung[0] is { } quittungAdresse)
        {
            mapi.Add(new(0x0029, 0x000B, true));
            mapi.Add(new(0x5D05, 0x001F, quittungAdresse.Mail));
        }
        foreach (var (kopf, schluessel) in new (string, ushort)[] { ("Message-ID", 0x1035), ("In-Reply-To", 0x1042) })
        {
            var wert = mail.Kopfwert(kopf);
            if (wert?.Length > 0)
                mapi.Add(new(schluessel, 0x001F, wert));
        }
        mapi.Add(new(0x007D, 0x001F, mail.KopfText));

        var blaetter = new List<MimeTeil>();
        Sammle(mail, blaetter);
        // Only the first plain and the first HTML leaf not marked as attachment become bodies.
        // Further such leaves are dropped below unless they carry a Content-ID.
        var text = blaetter.FirstOrDefault(t => t.Medientyp == "text/plain" && !t.IstAnhang);
        var html = blaetter.FirstOrDefault(t => t.Medientyp == "text/html" && !t.IstAnhang);
        if (text is not null)
            mapi.Add(new(0x1000, 0x001F, text.Text()));
        if (html is not null)
            mapi.Add(new(0x1013, 0x001F, html.Text()));
        // When a calendar exists as a real attachment or .ics file, inline calendar parts are
        // excluded below, so only the attached form is kept.
        var kalenderAngehaengt = blaetter.Any(t => !IstInlineKalender(t) &&
            (t.Medientyp is "text/calendar" or "application/ics" || (t.Dateiname ?? "").EndsWith(".ics", StringComparison.OrdinalIgnoreCase)));
        // Leaves marked as attachments sort before inline Content-ID leaves, and because OrderBy
        // is stable the MIME order holds within each group.
        var anhaenge = blaetter.Where(t => t != text && t != html && (t.IstAnhang || t.ContentId is not null)
            && !(kalenderAngehaengt && IstInlineKalender(t))).OrderBy(t => t.IstAnhang ? 0 : 1).Select(Anhang).ToList();
        // The flag is 0x10 when any attachment remains, otherwise 0.
        mapi.Add(new(0x0E07, 0x0003, anhaenge.Count > 0 ? 0x10 : 0));

        return new MapiMessage(mapi, empfaenger, anhaenge);
    }

    /// <summary>
    /// Walks the tree depth-first. A part without children, or any message/rfc822 part, counts as a
    /// leaf, so the content of an rfc822 part stays a single attachment.
    /// </summary>
    private static void Sammle(MimeTeil teil, List<MimeTeil> blaetter)
    {
        if (teil.Medientyp == "message/rfc822" || teil.Teile.Count == 0) { blaetter.Add(teil); return; }
        foreach (var t in teil.Teile) Sammle(t, blaetter);
    }

    private static IMapiAttachment Anhang(MimeTeil t)
    {
        // An rfc822 part with exactly one child becomes an embedded message built by recursing
        // into AlsMapi. Any other rfc822 shape falls through to a plain byte attachment.
        if (t.Medientyp == "message/rfc822" && t.Teile.Count == 1)
        {
            var beilage = AlsMapi(t.Teile[0]);
            // The title is the inner subject, or "Mail" when that is missing or empty.
            var titel = PstWert.Text(beilage.Properties, 0x0037) is { Length: > 0 } b ? b : "Mail";
            return new MapiAttachment(new[] { new MapiProperty(0x3705, 0x0003, 5), new MapiProperty(0x3001, 0x001F, titel),
                new MapiProperty(0x370E, 0x001F, "message/rfc822"), new MapiProperty(0x370B, 0x0003, -1) }, beilage);
        }
        // Without a filename, a calendar part is named "Einladung.ics" and any other part "Anhang"
        // plus an extension from Endung, so image/png gives "Anhang.png".
        var dateiname = t.Dateiname ?? (t.Medientyp == "text/calendar" ? "Einladung.ics" : "Anhang" + Endung(t.Medientyp));
        var mapi = new List<MapiProperty> { new(0x3705, 0x0003, 1), new(0x3701, 0x0102, t.Inhalt),
            new(0x3707, 0x001F, dateiname), new(0x3704, 0x001F, dateiname),
            new(0x3001, 0x001F, dateiname), new(0x370E, 0x001F, t.Medientyp),
            new(0x0E20, 0x0003, t.Inhalt.Length), new(0x370B, 0x0003, -1) };
        var cid = t.ContentId;
        // The Content-ID is copied as stored; AusMapi strips angle brackets when reading it back.
        if (cid is not null) mapi.Add(new(0x3712, 0x001F, cid));
        return new MapiAttachment(mapi);
    }

    /// <summary>
    /// Media types not listed fall back to ".bin".
    /// </summary>
    private static string Endung(string medientyp) => medientyp switch
    {
        "image/png" => ".png", "image/jpeg" => ".jpg", "image/gif" => ".gif", "application/pdf" => ".pdf",
        "text/plain" => ".txt", "text/html" => ".html", "text/calendar" => ".ics", _ => ".bin"
    };

    // Zu, aus einer MAPI-Nachricht
    public static MimeEntwurf AusMapi(IMapiMessage mail)
    {
        ArgumentNullException.ThrowIfNull(mail);
        var feld = mail.Properties;
        // Each field falls back from the first ID to its twin written by AlsMapi, then to an empty
        // string.
        var absender = new MimeAdresse(PstWert.Text(feld, 0x0C1A) ?? PstWert.Text(feld, 0x0042) ?? "", PstWert.Text(feld, 0x0C1F) ?? PstWert.Text(feld, 0x0065) ?? "");
        if (absender.Name == absender.Mail)
            absender = absender with { Name = "" };
        var an = new List<MimeAdresse>();
        var cc = new List<MimeAdresse>();
        var bcc = new List<MimeAdresse>();
        foreach (var empfaenger in mail.Recipients)
        {
            // The address comes from 0x39FE first, then 0x3003, and a name equal to the address is
            // dropped.
            var adresse = PstWert.Text(empfaenger, 0x39FE) ?? PstWert.Text(empfaenger, 0x3003) ?? "";
            var name = PstWert.Text(empfaenger, 0x3001) ?? "";
            var a = new MimeAdresse(name == adresse ? "" : name, adresse);
            (PstWert.Zahl(empfaenger, 0x0C15) switch { 2 => cc, 3 => bcc, _ => an }).Add(a);
        }
        var anhaenge = new List<MimeAnhang>();
        foreach (var anhang in mail.Attachments)
        {
            // Embedded messages are converted back recursively and attached as a .eml named after
            // their subject.
            if (anhang.EmbeddedMessage is { } beilage)
            {
                var name = PstWert.Text(beilage.Properties, 0x0037) is { Length: > 0 } b ? b : "Mail";
                anhaenge.Add(new MimeAnhang(name + ".eml", "message/rfc822", MimeSchreiber.Schreibe(AusMapi(beilage))));
            }
            else if (anhang.Properties.FirstOrDefault(e => e.PropertyId == 0x3701) is { Value: byte[] daten })
            {
                // Reached only when the data property holds a byte array, so attachments with
                // neither data nor an embedded message are skipped.
                var name = PstWert.Text(anhang.Properties, 0x3707) ?? PstWert.Text(anhang.Properties, 0x3704) ?? "Anhang";
                var medientyp = PstWert.Text(anhang.Properties, 0x370E);
                var cid = PstWert.Text(anhang.Properties, 0x3712);
                // A missing or empty media type becomes application/octet-stream, and an empty
                // Content-ID becomes null.
                anhaenge.Add(new MimeAnhang(name, medientyp is { Length: > 0 } ? medientyp : "application/octet-stream", daten, cid is { Length: > 0 } ? cid.Trim('<', '>') : null));
            }
        }
        var zeit = PstWert.Zeit(feld, 0x0039) ?? PstWert.Zeit(feld, 0x0E06);
        // The stored time is treated as UTC and shifted to local time, so 12:00 UTC becomes 14:00
        // in a UTC+2 zone.
        var zeitpunkt = zeit is { } z ? new DateTimeOffset(DateTime.SpecifyKind(z, DateTimeKind.Utc)).ToLocalTime() : DateTimeOffset.Now;
        // The domain is the text after the last @ of the sender address, otherwise a fixed
        // fallback domain.
        var domain = absender.Mail.Contains('@', StringComparison.Ordinal) ? absender.Mail[(absender.Mail.LastIndexOf('@') + 1)..] : "wellavik.mail";
        // A stored Message-ID is reused; otherwise a new one is built from a GUID without hyphens
        // and that domain.
        var messageId = PstWert.Text(feld, 0x1035) is { Length: > 0 } m ? m : $"<{Guid.NewGuid():N}@{domain}>";
        var entwurf = new MimeEntwurf(absender, an, cc, PstWert.Text(feld, 0x0037) ?? "", PstWert.Text(feld, 0x1000) ?? "", PstWert.Text(feld, 0x1013),
            anhaenge, zeitpunkt, messageId, PstWert.Text(feld, 0x1042)) { Bcc = bcc };
        // Priority defaults to 1 when the property is absent and is clamped to 0..2 when it is
        // present.
        entwurf = entwurf with { Wichtigkeit = feld.Any(e => e.PropertyId == 0x0017) ? Math.Clamp(PstWert.Zahl(feld, 0x0017), 0, 2) : 1 };
        // The read receipt is requested only if the property holds the boolean true.
        entwurf = entwurf with { Lesebestaetigung = feld.FirstOrDefault(e => e.PropertyId == 0x0029) is { Value: true } };
        return entwurf;
    }

    // Kalenderteil ohne Anhangskennzeichnung und ohne Dateinamen
    internal static bool IstInlineKalender(MimeTeil t)
        => t.Medientyp == "text/calendar" && t.Disposition != "attachment" && t.Dateiname is null;
}
