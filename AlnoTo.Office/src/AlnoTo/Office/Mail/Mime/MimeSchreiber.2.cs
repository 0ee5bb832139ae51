/*
 * Turns a MimeEntwurf into the bytes of a MIME message. Schreibe writes the top-level headers
 * through Zeile, then Rumpf builds a tree of Knoten, with Blatt as leaves and Mehrteilig as
 * containers, and writes it recursively into the same StringBuilder. The text and HTML parts go
 * into multipart/alternative, inline images wrap that in multipart/related, and the other
 * attachments wrap the result in multipart/mixed. Each layer is added only when it has something
 * to hold. Parameter encodes file names for the attachment headers.
 */
using System.Globalization;
using System.Text;

namespace AlnoTo.Office.Mail.Mime;

/// <summary>Schreibt eine ausgehende Nachricht als MIME-Bytes.</summary>
public static class MimeSchreiber
{
    /// <summary>Die Nachricht als ASCII-Bytes, mit Kopfzeilen, die nach 78 Zeichen an Leerzeichen
    /// umbrochen werden.</summary>
    public static byte[] Schreibe(MimeEntwurf mail)
    {
        ArgumentNullException.ThrowIfNull(mail);
        StringBuilder sb = new();
        Zeile(sb, "From", Kopfzeilen.Adresse(mail.Absender));
        if (mail.An.Count > 0) Zeile(sb, "To", string.Join(", ", mail.An.Select(Kopfzeilen.Adresse)));
        if (mail.Cc.Count > 0) Zeile(sb, "Cc", string.Join(", ", mail.Cc.Select(Kopfzeilen.Adresse)));
        Zeile(sb, "Subject", Kopfzeilen.Kodiere(mail.Betreff));
        Zeile(sb, "Date", Kopfzeilen.Datum(mail.Datum));
        Zeile(sb, "Message-ID", mail.MessageId);
        // The same reply identifier fills both In-Reply-To and References, and only when it is
        // non-empty.
        if (mail.InReplyTo is { Length: > 0 } ru) { Zeile(sb, "In-Reply-To", ru); Zeile(sb, "References", ru); }
        // Any value other than 1 picks a direction. For example, 3 gives "high" and "1 (Highest)",
        // while 0 gives "low" and "5 (Lowest)".
        if (mail.Wichtigkeit != 1)
        {
            Zeile(sb, "Importance", mail.Wichtigkeit > 1 ? "high" : "low");
            Zeile(sb, "X-Priority", mail.Wichtigkeit > 1 ? "1 (Highest)" : "5 (Lowest)");
        }
        // A read receipt is requested only when the sender has a non-empty address.
        if (mail.Lesebestaetigung && mail.Absender.Mail.Length > 0) Zeile(sb, "Disposition-Notification-To", Kopfzeilen.Adresse(mail.Absender));
        Zeile(sb, "MIME-Version", "1.0");
        // The root node's own Content-Type follows directly without a blank line, so it joins the
        // message header block.
        Rumpf(sb, mail);
        return Encoding.ASCII.GetBytes(sb.ToString());
    }

    /// <summary>Der Nachrichteninhalt: Text (und ggf. HTML) mit den in das HTML eingehängten Bildern und
    /// dann den sonstigen Anhängen — jede Verschachtelung nimmt ihren Teil in sich auf.</summary>
    private static void Rumpf(StringBuilder sb, MimeEntwurf mail)
    {
        Knoten stamm = mail.Html is null
            ? new Blatt("text/plain; charset=utf-8", null, null, "quoted-printable", Kodierung.QuotedPrintableSchreiben(mail.Text))
            : new Mehrteilig("alternative",
            [
                new Blatt("text/plain; charset=utf-8", null, null, "quoted-printable", Kodierung.QuotedPrintableSchreiben(mail.Text)),
                new Blatt("text/html; charset=utf-8", null, null, "quoted-printable", Kodierung.QuotedPrintableSchreiben(mail.Html)),
            ]);

        // Without HTML there is nothing to attach images to, so attachments with a Content-ID
        // count as ordinary ones.
        var eingehaengt = mail.Html is null ? new List<MimeAnhang>() : mail.Anhaenge.Where(a => a.ContentId is not null).ToList();
        // Except yields distinct elements, so equal attachments listed twice come out once.
        var normale = mail.Anhaenge.Except(eingehaengt).ToList();
        // For HTML, one image with a Content-ID and one PDF, the result is
        // mixed[related[alternative[plain, html], image], pdf].
        if (eingehaengt.Count > 0)
            stamm = new Mehrteilig("related", new List<Knoten> { stamm }.Concat(eingehaengt.Select(a => (Knoten)Anhang(a, "inline"))).ToList());
        if (normale.Count > 0)
            stamm = new Mehrteilig("mixed", new List<Knoten> { stamm }.Concat(normale.Select(a => (Knoten)Anhang(a, "attachment"))).ToList());

        stamm.Schreibe(sb);
    }

    private static Blatt Anhang(MimeAnhang a, string art)
        => new(a.Medientyp + Parameter("name", a.Dateiname), art + Parameter("filename", a.Dateiname), a.ContentId,
            "base64", Kodierung.Base64Schreiben(a.Daten));

    /// <summary>Ein Parameter des Kopfes: ein schlichter ASCII-Wert bis 60 Zeichen steht in
    /// Anführungszeichen; sonst kommt er nach RFC 2231 als UTF-8, prozentkodiert, in nummerierten
    /// Stücken, die nie mitten in einer Prozentgruppe enden.</summary>
    private static string Parameter(string name, string wert)
    {
        // Space, quote, backslash and semicolon all force the encoded form, so "a b.pdf" is
        // encoded. An empty name stays plain as "".
        bool schlicht = wert.All(c => c > ' ' && c <= '~' && c != '"' && c != '\\' && c != ';') && wert.Length <= 60;
        if (schlicht) return "; " + name + "=\"" + wert + "\"";
        StringBuilder kodiert = new();
        // Only digits, ASCII letters, '-', '.' and '_' stay literal. For example, "ü" becomes
        // "%C3%BC".
        foreach (byte b in Encoding.UTF8.GetBytes(wert))
            kodiert.Append(b is (>= 48 and <= 57) or (>= 65 and <= 90) or (>= 97 and <= 122) or (byte)'-' or (byte)'.' or (byte)'_'
                ? ((char)b).ToString() : "%" + b.ToString("X2", CultureInfo.InvariantCulture));
        string rest = "utf-8''" + kodiert;
        StringBuilder sb = new();
        for (int i = 0, nr = 0; i < rest.Length; nr++)
        {
            // Chunks hold at most 40 characters, and only the last one can be shorter.
            int länge = Math.Min(40, rest.Length - i);
            if (i + länge < rest.Length)
            {
                // This checks the last two characters of a full chunk for '%'. If one is found,
                // the chunk ends before it, so the chunk is never shorter than 38 and the loop
                // always advances.
                int br = rest.LastIndexOf('%', i + länge - 1, Math.Min(2, länge));
                if (br >= 0) länge = br - i;
            }
            // Every chunk carries the trailing '*' that marks its value as percent-encoded.
            sb.Append("; ").Append(name).Append('*').Append(nr).Append("*=").Append(rest, i, länge);
            i += länge;
        }
        return sb.ToString();
    }

    private static void Zeile(StringBuilder sb, string name, string wert)
    {
        // Breaks fall only on single spaces, so a word longer than 78 characters stays on one
        // line.
        string[] glieder = (name + ": " + wert).Split(' ');
        int länge = 0;
        for (int i = 0; i < glieder.Length; i++)
        {
            if (i > 0 && länge + 1 + glieder[i].Length > 78) { sb.Append("\r\n"); länge = 0; }
            // After a break the space starts the new line, which folds it as a continuation of the
            // header.
            if (i > 0) { sb.Append(' '); länge++; }
            sb.Append(glieder[i]);
            länge += glieder[i].Length;
        }
        sb.Append("\r\n");
    }

    /// <summary>Ein Stück der Nachricht — Blatt oder mehrteiliges Stück.</summary>
    private abstract class Knoten { public abstract void Schreibe(StringBuilder sb); }

    /// <summary>Ein einzelnes Stück: Kopf, Leerzeile, Stoff.</summary>
    private sealed class Blatt(string typ, string? disposition, string? contentId, string kodierung, string inhalt) : Knoten
    {
        public override void Schreibe(StringBuilder sb)
        {
            Zeile(sb, "Content-Type", typ);
            if (disposition is not null) Zeile(sb, "Content-Disposition", disposition);
            if (contentId is not null) Zeile(sb, "Content-ID", "<" + contentId + ">");
            Zeile(sb, "Content-Transfer-Encoding", kodierung);
            // The blank line ends the part headers, and the trailing CRLF comes before the next
            // boundary.
            sb.Append("\r\n").Append(inhalt).Append("\r\n");
        }
    }

    /// <summary>Ein mehrteiliges Stück: eigene Grenze, Stücke durch die Grenze getrennt, Schlussgrenze mit
    /// Doppelstrich am Ende.</summary>
    private sealed class Mehrteilig(string art, IReadOnlyList<Knoten> teile) : Knoten
    {
        /// <summary>
        /// Every instance gets its own Guid-based boundary, so nested multiparts never share a
        /// delimiter.
        /// </summary>
        private readonly string _grenze = "=_Wellavik_" + Guid.NewGuid().ToString("N");

        public override void Schreibe(StringBuilder sb)
        {
            Zeile(sb, "Content-Type", "multipart/" + art + "; boundary=\"" + _grenze + "\"");
            sb.Append("\r\n");
            foreach (var teil in teile) { sb.Append("--").Append(_grenze).Append("\r\n"); teil.Schreibe(sb); }
            // The closing delimiter carries the extra "--".
            sb.Append("--").Append(_grenze).Append("--\r\n");
        }
    }
}
