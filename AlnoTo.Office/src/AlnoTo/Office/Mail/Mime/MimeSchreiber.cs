/*
 * Turns a MimeEntwurf into ASCII bytes. Schreibe writes the top-level headers through Kopfzeile,
 * then Koerper builds a tree of Teil nodes, and the root appends itself to the same StringBuilder.
 * EinzelTeil carries one encoded body with its headers, while MehrTeil writes its children between
 * boundary lines. Every header, including part headers, passes through Kopfzeile's folding at 78
 * characters.
 */
using System.Globalization;
using System.Text;
using Localization;
using PstStorage;

namespace AlnoTo.Office.Mail.Mime;

/// <summary>
/// Serialisiert Mail-Entwürfe als RFC-2045-Mehrteil.
/// </summary>
public static class MimeSchreiber
{
    /// <summary>
    /// Schreibt Kopf und Körper der MIME-Nachricht.
    /// </summary>
    public static byte[] Schreibe(MimeEntwurf mail)
    {
        ArgumentNullException.ThrowIfNull(mail);
        var nachricht = new StringBuilder();
        Kopfzeile(nachricht, StringTable.GetString644(), Kopfzeilen.Adresse(mail.Absender));

        if (mail.An.Count > 0)
            Kopfzeile(nachricht, StringTable.GetString646(), string.Join(StringTable.GetString584(), mail.An.Select(Kopfzeilen.Adresse)));
        if (mail.Cc.Count > 0)
            Kopfzeile(nachricht, StringTable.GetString647(), string.Join(StringTable.GetString584(), mail.Cc.Select(Kopfzeilen.Adresse)));

        Kopfzeile(nachricht, StringTable.GetString643(), Kopfzeilen.Kodiere(mail.Betreff));
        Kopfzeile(nachricht, StringTable.GetString650(), Kopfzeilen.Datum(mail.Datum));
        Kopfzeile(nachricht, StringTable.GetString656(), mail.MessageId);
        // The reply reference goes into two headers with the same value, and only when it is
        // non-null and non-empty.
        var antwortAuf = mail.InReplyTo;
        if (antwortAuf is not null && antwortAuf.Length > 0)
        {
            Kopfzeile(nachricht, StringTable.GetString657(), antwortAuf);
            Kopfzeile(nachricht, StringTable.GetString701(), antwortAuf);
        }

        // A value of 1 writes nothing; any value above 1 picks one pair of header values, and any
        // value below 1, including 0 or negatives, picks the other.
        if (mail.Wichtigkeit != 1)
        {
            Kopfzeile(nachricht, StringTable.GetString651(), mail.Wichtigkeit > 1 ? StringTable.GetString653() : StringTable.GetString654());
            Kopfzeile(nachricht, StringTable.GetString652(), mail.Wichtigkeit > 1 ? StringTable.GetString703() : StringTable.GetString702());
        }
        // Skipped when the sender mail is empty, even if a receipt was requested; the header
        // repeats the sender address.
        if (mail.Lesebestaetigung && mail.Absender.Mail.Length > 0)
        {
            var quittung = StringTable.GetString655();
            Kopfzeile(nachricht, quittung, Kopfzeilen.Adresse(mail.Absender));
        }

        var mimeVersion = StringTable.GetString704();
        var eins = StringTable.GetString705();
        Kopfzeile(nachricht, mimeVersion, eins);
        Koerper(nachricht, mail);
        // Encoding.ASCII turns every non-ASCII character into '?', so all text must already be
        // ASCII-encoded by the helpers.
        return Encoding.ASCII.GetBytes(nachricht.ToString());
    }

    private static void Koerper(StringBuilder s, MimeEntwurf mail)
    {
        var text = Codec.EncodeHeaderText(mail.Text);
        Teil teil = new EinzelTeil(StringTable.GetString706(), null, null, StringTable.GetString642(), text);
        if (mail.Html is not null)
            teil = new MehrTeil(StringTable.GetString707(), [teil, new EinzelTeil(StringTable.GetString708(), null, null, StringTable.GetString642(), Codec.EncodeHeaderText(mail.Html))]);

        // An attachment counts as embedded only when Html exists and it has a ContentId; without
        // Html it goes to the normal list.
        var eingebettet = mail.Html is null
            ? new List<MimeAnhang>()
            : mail.Anhaenge.Where(c => c.ContentId is not null).ToList();
        // Except compares records by value, which compares the byte array by reference, and yields
        // distinct elements, so two equal attachment records are written once.
        var normale = mail.Anhaenge.Except(eingebettet).ToList();
        // Each layer wraps the previous tree as its first child: the text or HTML core sits inside
        // the embedded layer, and that sits inside the normal-attachment layer, which becomes the
        // root.
        if (eingebettet.Count > 0)
            teil = new MehrTeil(StringTable.GetString709(), new List<Teil> { teil }
                .Concat(eingebettet.Select(c => AnhangTeil(c, StringTable.GetString810()))).ToList());
        if (normale.Count > 0)
            teil = new MehrTeil(StringTable.GetString710(), new List<Teil> { teil }
                .Concat(normale.Select(c => AnhangTeil(c, StringTable.GetString682()))).ToList());
        teil.AppendTo(s);
    }

    private static EinzelTeil AnhangTeil(MimeAnhang anhang, string disposition)
        => new(
            anhang.Medientyp + DateinamenParameter(StringTable.GetString711(), anhang.Dateiname),
            disposition + DateinamenParameter(StringTable.GetString712(), anhang.Dateiname),
            anhang.ContentId,
            StringTable.GetString641(),
            Codec.EncodeBase64Lines(anhang.Daten));

    private static string DateinamenParameter(string parameter, string namensWert)
    {
        // The short form needs every character to be printable ASCII above space other than quote,
        // backslash and semicolon, and at most 60 characters. "bericht.pdf" passes, while
        // "Übersicht.pdf" or a name with a space is encoded.
        if (namensWert.All(c => c is > ' ' and <= '~' && c != '"' && c != '\\' && c != ';') && namensWert.Length <= 60)
            return StringTable.GetString649() + parameter + StringTable.GetString713() + namensWert + StringTable.GetString174();

        var codierung = new StringBuilder();
        // Only ASCII letters, digits, '-', '.' and '_' stay literal; every other UTF-8 byte
        // becomes a prefix plus its formatted value, so a two-byte character yields two escapes.
        foreach (var b in Encoding.UTF8.GetBytes(namensWert))
            codierung.Append(b is (>= 65 and <= 90) or (>= 97 and <= 122) or (>= 48 and <= 57) or 45 or 46 or 95 ? ((char)b).ToString() : StringTable.GetString714() + b.ToString(StringTable.GetString551(), CultureInfo.InvariantCulture));
        var kodiert = StringTable.GetString715() + codierung.ToString();
        var parameterFortsetzung = new StringBuilder();
        for (int start = 0, index = 0; start < kodiert.Length; index++)
        {
            int len = Math.Min(40, kodiert.Length - start);
            if (start + len < kodiert.Length)
            {
                // Only the last two characters of a non-final 40-character chunk are searched; a
                // '%' there would split an escape, so the chunk ends before it. With start 0 and
                // '%' at index 39, len becomes 39 and the next chunk starts at the '%'.
                var prozent = kodiert.LastIndexOf('%', start + len - 1, Math.Min(2, len));
                if (prozent >= 0) len = prozent - start;
            }
            parameterFortsetzung
                .Append(StringTable.GetString649()).Append(parameter).Append('*').Append(index).Append(StringTable.GetString716())
                .Append(kodiert, start, len);
            start += len;
        }
        return parameterFortsetzung.ToString();
    }

    /// <summary>
    /// Splits the whole line at single spaces and re-joins the words, breaking before a word when
    /// the count plus 1 plus its length exceeds 78. At 70 characters, a 10-character word gives 81,
    /// so the terminator is written and the space starts the next line with count 1. A word over 78
    /// characters is never split.
    /// </summary>
    private static void Kopfzeile(StringBuilder s, string name, string wert)
    {
        var wörter = (name + StringTable.GetString717() + wert).Split(' ');
        var zeile = 0;

        for (int idx = 0; idx < wörter.Length; idx++)
        {
            var wort = wörter[idx];
            if (idx > 0)
            {
                if (zeile + 1 + wort.Length > 78)
                {
                    s.Append(StringTable.GetString117());
                    zeile = 0;
                }
                s.Append(' ');
                zeile++;
            }
            s.Append(wort);
            zeile += wort.Length;
        }
        s.Append(StringTable.GetString117());
    }
    private abstract class Teil { public abstract void AppendTo(StringBuilder s); }

    private sealed class EinzelTeil(
        string contentType, string? disposition, string? contentId,
        string contentTransferEncoding, string body) : Teil
    {
        public override void AppendTo(StringBuilder s)
        {
            MimeSchreiber.Kopfzeile(s, StringTable.GetString718(), contentType);
            if (disposition is not null)
                MimeSchreiber.Kopfzeile(s, StringTable.GetString719(), disposition);
            if (contentId is not null)
                MimeSchreiber.Kopfzeile(s, StringTable.GetString720(), StringTable.GetString679() + contentId + StringTable.GetString605());
            MimeSchreiber.Kopfzeile(s, StringTable.GetString640(), contentTransferEncoding);
            s.Append(StringTable.GetString117()).Append(body).Append(StringTable.GetString117());
        }
    }

    private sealed class MehrTeil(string typ, IReadOnlyList<Teil> teile) : Teil
    {
        /// <summary>
        /// A fresh Guid-based boundary per instance keeps nested layers from sharing a boundary.
        /// </summary>
        private readonly string trennzeichen =
            StringTable.GetString813() + Guid.NewGuid().ToString(StringTable.GetString680());

        public override void AppendTo(StringBuilder s)
        {
            MimeSchreiber.Kopfzeile(s, StringTable.GetString718(),
                StringTable.GetString637() + typ + StringTable.GetString814() + trennzeichen + StringTable.GetString174());
            s.Append(StringTable.GetString117());
            foreach (var teil in teile)
            {
                // Each child follows its own boundary line; a nested MehrTeil writes its header
                // and boundaries inside this one.
                s.Append(StringTable.GetString329()).Append(trennzeichen).Append(StringTable.GetString117());
                teil.AppendTo(s);
            }
            // The closing boundary ends with a different table string than the per-child lines.
            s.Append(StringTable.GetString329()).Append(trennzeichen).Append(StringTable.GetString815());
        }
    }
}
