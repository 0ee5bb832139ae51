/*
 * Parses raw message bytes into a tree of MimeTeil nodes, and converts between such trees and MAPI
 * property messages in both directions. MimeLeser.Lies copies the input and hands it to the
 * recursive Baue. Baue separates header from body with SucheRumpf and unfolds header lines with
 * SplitteKopf. Depending on the media type, it splits the body at delimiter lines with Teile and
 * recurses into each piece, re-parses the decoded body as one nested message, or stores the
 * decoded body as leaf content. A part counter shared by reference and a depth argument bound the
 * work. MimeMapi.AlsMapi flattens a tree with Sammle, picks body parts and turns the rest into
 * attachments, while AusMapi rebuilds a MimeEntwurf from properties.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.Unicode;

using AlnoTo.Office.Mail.Pst;

using Localization;

namespace AlnoTo.Office.Mail.Mime
{
    /// <summary>
    /// Auswertung einer rohen MIME-Nachricht in einen Baum von <see cref="MimeTeil"/>-Objekten.
    /// </summary>
    public static class MimeLeser
    {
        /// <summary>Maximale Schachtelungstiefe, die der Parser verarbeitet.</summary>
        public const int MaxTiefe = 32;

        /// <summary>Maximale Anzahl der Teile einer <see cref="MimeLeser.Lies">Auswertung</see>; darüber hinaus werden keine weiteren
        /// Teile zerlegt.</summary>
        public const int MaxTeile = 1000;

        /// <summary>Wertet eine rohe MIME-Nachricht (Kopfzeilen + Rumpf, LF oder CRLF) aus.</summary>
        public static MimeTeil Lies(ReadOnlySpan<byte> nachricht)
        {
            // The counter starts at zero and is threaded by reference through every recursive Baue
            // call, so MaxTeile limits the whole tree, not one level.
            Int32 teilzahl = 0;
            // The span is copied because Baue and Teile keep the parts as byte arrays.
            return Baue(nachricht.ToArray(), 0, ref teilzahl);
        }

        /// <summary>Baut einen Teilbaum aus den zu Beginn des Puffers laufenden Kopfzeilen und dem folgenden Rumpf auf.
        /// <paramref name="teilzahl"/> zählt die vergebenen Teile mit (gegen <see cref="MaxTeile"/>).</summary>
        private static MimeTeil Baue(Byte[] daten, Int32 tiefe, ref Int32 teilzahl)
        {
            // The current part counts itself before any limit check, so the root alone already
            // uses one of the MaxTeile slots.
            teilzahl++;
            // kopfEnde stops before the blank separator line, whereas the returned body start lies
            // after it; both equal the length when no blank line exists.
            var rumpfAnfang = SucheRumpf(daten, out var kopfEnde);
            var kopfBytes = daten.AsSpan(0, kopfEnde);
            // Valid UTF-8 is decoded as such; otherwise Latin1 maps each byte to one character, so
            // header decoding cannot fail.
            var kopfText = Utf8.IsValid(kopfBytes) ? Encoding.UTF8.GetString(kopfBytes) : Encoding.Latin1.GetString(kopfBytes);
            var kopfzeilen = SplitteKopf(kopfText);
            var rumpf = daten.AsSpan(rumpfAnfang);
            // This provisional part has no content or children and only serves to read the media
            // type and parameters from the headers.
            var teil = new MimeTeil(kopfzeilen, kopfText, [], []);
            var medientyp = teil.Medientyp;
            // Once the depth or the part limit is reached, no further structure is unpacked and
            // the body is decoded and stored as leaf content.
            if(tiefe < MaxTiefe && teilzahl < MaxTeile)
            {
                if(medientyp.StartsWith(StringTable.GetString637(), StringComparison.Ordinal))
                {
                    var grenze = teil.Parameter(StringTable.GetString638());
                    // A missing or empty boundary parameter skips splitting, so the part falls
                    // through to the checks below and usually ends as a leaf.
                    if(grenze is { Length: > 0 })
                    {
                        var teile = new List<MimeTeil>();
                        // The delimiter is the fixed prefix plus the boundary value, encoded with
                        // Latin1 so that each character becomes exactly one byte.
                        foreach(var t in Teile(rumpf, Encoding.Latin1.GetBytes(StringTable.GetString329() + grenze)))
                        {
                            // Recursive calls raise teilzahl, so the limit is checked again before
                            // each child; remaining pieces are dropped once it is reached.
                            if(teilzahl >= MaxTeile)
                            {
                                break;
                            }

                            teile.Add(Baue(t, tiefe + 1, ref teilzahl));
                        }

                        // The container keeps no content of its own; text before the first and
                        // after the closing delimiter is discarded by Teile.
                        return new MimeTeil(kopfzeilen, kopfText, [], teile);
                    }
                }

                // For this media type, the body is first transfer-decoded and then parsed as a
                // complete message, giving exactly one child.
                if(medientyp == StringTable.GetString639())
                {
                    return new MimeTeil(kopfzeilen, kopfText, [], [Baue(Dekodiere(rumpf, teil), tiefe + 1, ref teilzahl)]);
                }
            }

            // Leaf case, also reached when the limits stop further splitting: the body is
            // transfer-decoded into the part's content.
            return new MimeTeil(kopfzeilen, kopfText, Dekodiere(rumpf, teil), []);
        }

        /// <summary>Liefert den Anfang des Rumpfs; <paramref name="kopfEnde"/> erhält das Ende der Kopfzeilen.</summary>
        private static Int32 SucheRumpf(Byte[] daten, out Int32 kopfEnde)
        {
            kopfEnde = 0;
            // A leading blank line means there are no headers: kopfEnde stays 0 and the body
            // starts after that line ending.
            if(daten.Length >0 && daten[0] == 10)
            {
                return 1;
            }

            if(daten.Length > 1 && daten[0] == 13 && daten[1] == 10)
            {
                return 2;
            }

            // Searches for an LF followed by an optional CR and another LF, which matches both LF
            // LF and CR LF CR LF. For "A: b\r\n\r\nX" the LF at index 5 is followed by CR at 6 and
            // LF at 7, so kopfEnde becomes 6 and the body starts at 8.
            for(var i = 0; i < daten.Length; i++)
            {
                if(daten[i] != 10)
                {
                    continue;
                }

                var j = i + 1;
                if(j < daten.Length && daten[j] == 13)
                {
                    j++;
                }

                if(j < daten.Length && daten[j] == 10)
                {
                    // kopfEnde includes the first LF, so the last header line keeps its own
                    // terminator and only the blank line is excluded.
                    kopfEnde = i + 1;
                    return j + 1;
                }
            }

            // Ohne Leerzeile gilt die ganze Nachricht als Kopf
            kopfEnde = daten.Length;
            return daten.Length;
        }

        /// <summary>
        /// Turns header text into name/value pairs in original order, keeping duplicate names and
        /// the original name spelling.
        /// </summary>
        private static List<(String, String)> SplitteKopf(String text)
        {
            var ergebnis = new List<(String, String)>();

            // After the ordinal replacement, the text is split at every LF character.
            var v = text.Replace(StringTable.GetString117(), StringTable.GetString118(), StringComparison.Ordinal).Split('\n');
            foreach(var zeile in v)
            {
                if(zeile.Length == 0)
                {
                    continue;
                }

                // A folded line is appended to the previous value with its leading whitespace
                // intact; a folded line before any header is dropped.
                if(zeile[0] == '\t' || zeile[0] == ' ')
                {
                    // Folgezeile an die vorige Kopfzeile anhängen
                    if(ergebnis.Count > 0)
                    {
                        var (n, w) = ergebnis[^1];
                        ergebnis[^1] = (n, w + zeile);
                    }

                    continue;
                }

                var doppelpunkt = zeile.IndexOf(':', StringComparison.Ordinal);
                // Lines without a colon, with a colon in the first position, or with a space or
                // tab in the name are ignored. Only leading whitespace of the value is trimmed.
                if(doppelpunkt > 0 && !zeile.AsSpan(0, doppelpunkt).ContainsAny(' ', '\t'))
                {
                    ergebnis.Add((zeile[..doppelpunkt], zeile[(doppelpunkt + 1) ..].TrimStart()));
                }
            }

            return ergebnis;
        }

        /// <summary>
        /// Splits a body at lines that start with the delimiter and returns a copy of each part's
        /// bytes.
        /// </summary>
        private static List<Byte[]> Teile(ReadOnlySpan<Byte> rumpf, Byte[] grenze)
        {
            var ergebnis = new List<Byte[]>();
            // -1 marks that no delimiter has been seen yet, so any preamble before the first
            // delimiter is never added as a part.
            var anfang = -1;
            // The loop runs up to and including rumpf.Length so a final line without LF is still
            // examined; weiter is then Length + 1, which ends the loop.
            for(var pos = 0; pos <= rumpf.Length;)
            {
                var ende = rumpf[pos ..].IndexOf((Byte)10);
                var weiter = ende < 0 ? rumpf.Length + 1 : pos + ende + 1;
                var zeile = rumpf[pos .. (ende < 0 ? rumpf.Length : pos + ende)];
                // A delimiter only counts at the start of a line.
                if(zeile.StartsWith(grenze))
                {
                    var hinter = zeile[grenze.Length ..];
                    // Two dashes directly after the delimiter mark the closing delimiter.
                    var letzte = hinter.StartsWith("--"u8);
                    if(letzte)
                    {
                        hinter = hinter[2 ..];
                    }

                    // Only spaces, tabs and CR may follow the delimiter; a line like the delimiter
                    // followed by "x" is treated as ordinary content.
                    if(hinter.Trim(" \t\r"u8).IsEmpty)
                    {
                        if(anfang >= 0)
                        {
                            // The finished part runs from the line after the previous delimiter to
                            // the start of this line, minus the one line ending that belongs to
                            // the delimiter.
                            ergebnis.Add(TrimLineEnding(rumpf[anfang .. pos]).ToArray());
                        }

                        if(letzte)
                        {
                            // Everything after the closing delimiter is ignored as epilogue.
                            return ergebnis;
                        }

                        // When the delimiter is the last line without LF, weiter is Length + 1, so
                        // Min clamps the start to a valid slice index.
                        anfang = Math.Min(weiter, rumpf.Length);
                    }
                }

                pos = weiter;
            }

            // If the closing delimiter is missing, the remaining bytes after the last delimiter
            // still form a final part, unless nothing is left.
            if(anfang >= 0 && anfang < rumpf.Length)
            {
                // Letzter Teil ohne abschließende Grenze
                ergebnis.Add(TrimLineEnding(rumpf[anfang ..]).ToArray());
            }

            return ergebnis;
        }

        /// <summary>Dekodiert die Transport-Kodierung des Teils.</summary>
        private static Byte[] Dekodiere(ReadOnlySpan<Byte> rumpf, MimeTeil teil)
        {
            // A missing header falls back to the default string; the value is trimmed and
            // lower-cased, so comparison is case-insensitive. One value selects Base64, another
            // quoted-printable, and any other value returns an unchanged copy.
            var kodierung = (teil.Kopfwert(StringTable.GetString640()) ?? StringTable.GetString59()).Trim().ToLowerInvariant();
            return kodierung == StringTable.GetString641()
                ? PstStorage.Codec.DecodeBase64(rumpf)
                : kodierung == StringTable.GetString642()
                        ? PstStorage.Codec.DecodeQuotedPrintable(rumpf, false)
                        : rumpf.ToArray();
        }

        /// <summary>Entfernt die zum Rumpf gehörenden Trennzeichen (CRLF/LF vor der Grenze) am Rumpfende.</summary>
        internal static ReadOnlySpan<Byte> TrimLineEnding(ReadOnlySpan<Byte> c)
        {
            // At most one LF and then at most one CR are removed: "x\r\n" and "x\n" both become
            // "x", while "x\n\n" becomes "x\n".
            if(c.EndsWith("\n"u8))
            {
                c = c[..^1];
            }

            return c.EndsWith("\r"u8)
                ? c[..^1]
                : c;
        }
    }

    /// <summary>
    /// Konvertierung zwischen der MIME-Darstellung und MAPI (nach MS-OXOMSG).
    /// </summary>
    /// <remarks>Liefert <see cref="MimeMapi.AlsMapi">Mapi aus MIME</see> und <see cref="MimeMapi.AusMapi">MIME aus Mapi</see>. Übertragen
    /// werden Betreff, Text- und HTML-Inhalt, Absender und Empfänger, Datum, Message-ID, In-Reply-To, Wichtigkeit, Lesebestätigung und
    /// Anhänge.</remarks>
    public static class MimeMapi
    {
        /// <summary>
        /// Konvertiert eine MIME-Nachricht in eine MAPI-Nachricht.
        /// </summary>
        public static IMapiMessage AlsMapi(MimeTeil mail)
        {
            ArgumentNullException.ThrowIfNull(mail);
            // The property list always begins with this fixed entry.
            var eigenschaften = new List<MapiProperty>
            {
                new(0x1A, 0x1F, StringTable.GetString563())
            };
            var betreff = Kopfzeilen.Dekodiere(mail.Kopfwert(StringTable.GetString643()) ?? StringTable.GetString59());
            // The same subject value is stored under two property ids.
            eigenschaften.Add(new MapiProperty(0x37, 0x1F, betreff));
            eigenschaften.Add(new MapiProperty(0x70, 0x1F, betreff));

            // Only the first address of the header is used; its name falls back to the address
            // when empty.
            var absender = Kopfzeilen.Adressen(mail.Kopfwert(StringTable.GetString644()) ?? StringTable.GetString59()).FirstOrDefault();
            if(absender != null)
            {
                var name = absender.Name.Length > 0 ? absender.Name : absender.Mail;
                eigenschaften.Add(new MapiProperty(0xC1A, 0x1F, name));
                eigenschaften.Add(new MapiProperty(0xC1F, 0x1F, absender.Mail));
                eigenschaften.Add(new MapiProperty(0xC1E, 0x1F, StringTable.GetString645()));
                // The three sender values are written a second time under a second set of ids;
                // AusMapi reads either set.
                eigenschaften.Add(new MapiProperty(0x42, 0x1F, name));
                eigenschaften.Add(new MapiProperty(0x65, 0x1F, absender.Mail));
                eigenschaften.Add(new MapiProperty(0x64, 0x1F, StringTable.GetString645()));
            }

            var empfänger = new List<IReadOnlyList<MapiProperty>>();
            // Each triple names a header, the recipient type written to 0xC15, and the id of the
            // joined display list. AusMapi maps type 2 to Cc, type 3 to Bcc and anything else to
            // To.
            foreach(var (kopfzeile, art, adress) in new (String, Int32, UInt16)[]
                            {
                                (StringTable.GetString646(), 1, 0xE04),
                                (StringTable.GetString647(), 2, 0xE03),
                                (StringTable.GetString648(), 3, 0xE02)
                            })
            {
                var adressen = Kopfzeilen.Adressen(mail.Kopfwert(kopfzeile) ?? StringTable.GetString59());
                // For the first two headers the display property is written even when empty; the
                // third is only written when it has addresses.
                if(art < 3 || adressen.Count > 0) // An und Cc stets, Bcc nur wenn vorhanden
                {
                    eigenschaften.Add(new MapiProperty(adress, 0x1F, String.Join(StringTable.GetString649(), adressen.Select(a => a.Name.Length > 0 ? a.Name : a.Mail))));
                }

                // Each address becomes a recipient with five properties, including both
                // name-or-address and the plain address.
                empfänger.AddRange(adressen.Select<MimeAdresse, IReadOnlyList<MapiProperty>>(eintrag => [
                                                                                  new MapiProperty(0x3001, 0x1F, eintrag.Name.Length > 0 ? eintrag.Name : eintrag.Mail),
                                                                                  new MapiProperty(0x3003, 0x1F, eintrag.Mail),
                                                                                  new MapiProperty(0x39FE, 0x1F, eintrag.Mail),
                                                                                  new MapiProperty(0x3002, 0x1F, StringTable.GetString645()),
                                                                                  new MapiProperty(0xC15, 0x03, art)
                                                                              ]));
            }

            var datum = Kopfzeilen.Datum(mail.Kopfwert(StringTable.GetString650()) ?? StringTable.GetString59());
            // When Kopfzeilen.Datum yields no value, no date properties are written; otherwise the
            // UTC time goes under two ids, which AusMapi reads in the order 0x39, 0xE06.
            if(datum != null)
            {
                eigenschaften.Add(new MapiProperty(0x0E06, 0x0040, datum.Value.UtcDateTime));
                eigenschaften.Add(new MapiProperty(0x39, 0x0040, datum.Value.UtcDateTime));
            }

            var medientyp = (mail.Kopfwert(StringTable.GetString651()) ?? StringTable.GetString59()).Trim().ToLowerInvariant();
            var status = (mail.Kopfwert(StringTable.GetString652()) ?? StringTable.GetString59()).Trim();
            // The first matching condition wins. A status "1..." or "2..." gives 2, "4..." or
            // "5..." gives 0, and neither gives 1. AusMapi reads property 0x17 back as
            // Wichtigkeit, clamped to 0..2.
            var zustellung = medientyp == StringTable.GetString653() || status.StartsWith('1') || status.StartsWith('2')
                    ? 2
                    : medientyp == StringTable.GetString654() || status.StartsWith('4') || status.StartsWith('5')
                            ? 0
                            : 1;
            eigenschaften.Add(new MapiProperty(0x17, 0x03, zustellung));

            var rueckweg = mail.Kopfwert(StringTable.GetString655());
            if(rueckweg is { Length: > 0 })
            {
                var rcpt = Kopfzeilen.Adressen(rueckweg);
                // Only the first parsed address is used; the boolean under 0x29 is what AusMapi
                // later reads as Lesebestaetigung.
                if(rcpt is { Count: >= 1 } && rcpt[0] != null)
                {
                    eigenschaften.Add(new MapiProperty(0x29, 0x0B, true));
                    eigenschaften.Add(new MapiProperty(0x5D05, 0x1F, rcpt[0].Mail));
                }
            }

            // Both headers are copied verbatim when non-empty; AusMapi reuses 0x1035 as the
            // message id and passes 0x1042 to the draft.
            foreach(var (kopfzeile, uri) in new (String, UInt16)[] {
                                                       (StringTable.GetString656(), 0x1035),
                                                       (StringTable.GetString657(), 0x1042)
                                                   })
            {
                var wert = mail.Kopfwert(kopfzeile);
                if(wert is { Length: > 0 })
                {
                    eigenschaften.Add(new MapiProperty(uri, 0x1F, wert));
                }
            }

            // The complete raw header text is kept as one property.
            eigenschaften.Add(new MapiProperty(0x7D, 0x1F, mail.KopfText));

            var teile = new List<MimeTeil>();
            // Sammle yields the leaves and embedded messages in document order, so "first" below
            // means first in the message.
            Sammle(mail, teile);
            // Only the first non-attachment part of each type becomes a body; later ones become
            // attachments only if flagged or carrying a Content-ID.
            var text = teile.FirstOrDefault(t => t.Medientyp == StringTable.GetString666() && !t.IstAnhang);
            var html = teile.FirstOrDefault(t => t.Medientyp == StringTable.GetString664() && !t.IstAnhang);
            if(text != null)
            {
                eigenschaften.Add(new MapiProperty(0x1000, 0x1F, text.Text()));
            }

            if(html != null)
            {
                eigenschaften.Add(new MapiProperty(0x1013, 0x1F, html.Text()));
            }

            // hatAnhang is true when any named part has one of two media types or a filename with
            // the given suffix; unnamed parts of the special type are then left out of the
            // attachments.
            var hatAnhang = teile.Any(t => !IsUnnamedPart(t) &&
                                           (t.Medientyp == StringTable.GetString659() || t.Medientyp == StringTable.GetString809() ||
                                            (t.Dateiname ?? StringTable.GetString59()).EndsWith(StringTable.GetString674(), StringComparison.OrdinalIgnoreCase)));
            var anhänge = teile
                    .Where(t => t != text && t != html && (t.IstAnhang || t.ContentId != null) && !(hatAnhang && IsUnnamedPart(t)))
                    .OrderBy(t => t.IstAnhang
                            ? 0
                            : 1).Select(Anhang).ToList();
            // Flag value 0x10 is set when at least one attachment exists, otherwise 0.
            eigenschaften.Add(new MapiProperty(0xE07, 0x03, anhänge.Count > 0 ? 0x10 : 0));
            return new MapiMessage(eigenschaften, empfänger, anhänge);
        }

        private static void Sammle(MimeTeil teil, List<MimeTeil> liste)
        {
            // Parts of the embedded-message type are kept whole instead of descended into. A
            // container that ended up with no children, for example because of the part limit, is
            // collected like a leaf with empty content.
            if(teil.Medientyp == StringTable.GetString639() || teil.Teile.Count == 0)
            {
                liste.Add(teil);
                return;
            }

            foreach(var t in teil.Teile)
            {
                Sammle(t, liste);
            }
        }

        private static IMapiAttachment Anhang(MimeTeil teil)
        {
            // An embedded message with exactly one child is converted recursively with AlsMapi;
            // its subject becomes the attachment title, or a default when empty.
            if(teil.Medientyp == StringTable.GetString639() && teil.Teile.Count == 1)
            {
                IMapiMessage mapi = AlsMapi(teil.Teile[0]);
                var betreff = PstWert.Text(mapi.Properties, 0x37);
                var titel = betreff != null && betreff.Length > 0 ? betreff : StringTable.GetString658();
                return new MapiAttachment([
                                                  new MapiProperty(0x3705, 0x03, 5),
                                                  new MapiProperty(0x3001, 0x1F, titel),
                                                  new MapiProperty(0x370E, 0x1F, StringTable.GetString639()),
                                                  new MapiProperty(0x370B, 0x03, -1)
                                          ], mapi);
            }

            // Without a filename, the special media type gets a fixed name; any other type gets a
            // prefix plus the suffix chosen by Mime.
            var name = teil.Dateiname ?? (teil.Medientyp == StringTable.GetString659()
                    ? StringTable.GetString661()
                    : StringTable.GetString660() + Mime(teil.Medientyp));
            // The same name is stored under three ids; the byte content and its length are stored
            // alongside.
            var eigenschaften = new List<MapiProperty>
                                        {
                                            new(0x3705, 0x03, 1), new(0x3701, 0x102, teil.Inhalt),
                                            new(0x3707, 0x1F, name), new(0x3704, 0x1F, name), new(0x3001, 0x1F, name), new(0x370E, 0x1F, teil.Medientyp),
                                            new(0xE20, 0x03, teil.Inhalt.Length), new(0x370B, 0x03, -1)
                                        };
            var cid = teil.ContentId;
            if(cid != null)
            {
                eigenschaften.Add(new MapiProperty(0x3712, 0x1F, cid));
            }

            return new MapiAttachment(eigenschaften, null);
        }

        /// <summary>
        /// Maps seven exact media-type strings to suffixes; any other value, including one with
        /// different case, gets the default.
        /// </summary>
        private static String Mime(String typ) => typ switch
                                                          {
                                                                  _ when typ == StringTable.GetString663() => StringTable.GetString670(),
                                                                  _ when typ == StringTable.GetString662() => StringTable.GetString668(),
                                                                  _ when typ == StringTable.GetString664() => StringTable.GetString673(),
                                                                  _ when typ == StringTable.GetString665() => StringTable.GetString669(),
                                                                  _ when typ == StringTable.GetString666() => StringTable.GetString672(),
                                                                  _ when typ == StringTable.GetString667() => StringTable.GetString671(),
                                                                  _ when typ == StringTable.GetString659() => StringTable.GetString674(),
                                                                  _ => StringTable.GetString675()
                                                          };

        /// <summary>Erzeugt aus einer MAPI-Nachricht einen <see cref="MimeEntwurf"/> (RFC 5322).</summary>
        public static MimeEntwurf AusMapi(IMapiMessage mail)
        {
            ArgumentNullException.ThrowIfNull(mail);
            var eigenschaften = mail.Properties;
            // Name and address each prefer the first id set written by AlsMapi and fall back to
            // the second.
            var von = new MimeAdresse(
                    PstWert.Text(eigenschaften, 0xC1A) ?? PstWert.Text(eigenschaften, 0x42) ?? StringTable.GetString59(),
                    PstWert.Text(eigenschaften, 0xC1F) ?? PstWert.Text(eigenschaften, 0x65) ?? StringTable.GetString59());
            // AlsMapi stores the address as the name when no display name exists, so an equal name
            // is dropped here. For example, "a@b" with no name does not become "a@b <a@b>".
            if(von.Name == von.Mail)
            {
                von = von with { Name = StringTable.GetString59() }; // Name gleich Adresse: kein eigener Anzeigename
            }

            var an = new List<MimeAdresse>();
            var kopie = new List<MimeAdresse>();
            var verdeckt = new List<MimeAdresse>();
            foreach(var eintrag in mail.Recipients)
            {
                // The 0x39FE address takes precedence over 0x3003, and a name equal to the address
                // is again dropped.
                var adr = PstWert.Text(eintrag, 0x39FE) ?? PstWert.Text(eintrag, 0x3003) ?? StringTable.GetString59();
                var name = PstWert.Text(eintrag, 0x3001) ?? StringTable.GetString59();
                MimeAdresse adresse = new((name == adr
                            ? StringTable.GetString59()
                            : name), adr);
                // Recipient type 2 goes to Cc, 3 goes to Bcc, and every other value goes to To.
                var liste = PstWert.Zahl(eintrag, 0xC15) switch
                                    {
                                            2 => kopie,
                                            3 => verdeckt,
                                            _ => an
                                    };
                liste.Add(adresse);
            }

            var anhänge = new List<MimeAnhang>();
            foreach(var a in mail.Attachments)
            {
                var mapi = a.EmbeddedMessage;
                // Embedded messages are converted recursively and serialized with MimeSchreiber;
                // the result is attached under the title plus a fixed suffix.
                if(mapi != null)
                {
                    var betreff = PstWert.Text(mapi.Properties, 0x37);
                    var titel = betreff != null && betreff.Length > 0 ? betreff : StringTable.GetString658();

                    anhänge.Add(new MimeAnhang(titel + StringTable.GetString676(), StringTable.GetString639(), MimeSchreiber.Schreibe(AusMapi(mapi)), null));
                    continue;
                }

                // Attachments without a byte array under 0x3701 are skipped entirely.
                if(a.Properties.FirstOrDefault(e => e.PropertyId == 0x3701)?.Value is not Byte[] inhalt)
                {
                    continue;
                }

                var name = PstWert.Text(a.Properties, 0x3707) ?? PstWert.Text(a.Properties, 0x3704) ?? StringTable.GetString660();
                var typ = PstWert.Text(a.Properties, 0x370E);
                String medientyp = typ != null && typ.Length > 0
                        ? typ
                        : StringTable.GetString677();
                var cidWert = PstWert.Text(a.Properties, 0x3712);
                // Angle brackets around the Content-ID are stripped; an empty value counts as
                // none.
                var cid = cidWert is { Length: > 0 }
                        ? cidWert.Trim('<', '>')
                        : null;
                anhänge.Add(new(name, medientyp, inhalt, cid));
            }

            // 0x39 is preferred over 0xE06. The stored time is taken as UTC and converted to local
            // time; without either value the current time is used.
            var datum = PstWert.Zeit(eigenschaften, 0x39);
            datum ??= PstWert.Zeit(eigenschaften, 0xE06);
            DateTimeOffset date = datum != null
                    ? new DateTimeOffset(DateTime.SpecifyKind(datum.Value, DateTimeKind.Utc)).ToLocalTime()
                    : DateTimeOffset.Now;
            var domäne = von.Mail.Contains('@', StringComparison.Ordinal)
                    ? von.Mail[(von.Mail.LastIndexOf('@') + 1) ..]
                    : StringTable.GetString678();
            var messageId = PstWert.Text(eigenschaften, 0x1035);
            // An existing message id is reused; otherwise a new one is built from a fresh Guid and
            // the sender domain.
            var kennung = messageId is { Length: > 0 }
                    ? messageId
                    : StringTable.GetString679() + Guid.NewGuid().ToString(StringTable.GetString680()) + StringTable.GetString681() + domäne + StringTable.GetString605();

            // Wichtigkeit is the 0x17 value clamped to 0..2, or 1 when absent. Lesebestaetigung is
            // only set when 0x29 holds the boxed value true.
            return
                    new MimeEntwurf(von, an, kopie, PstWert.Text(eigenschaften, 0x37) ?? StringTable.GetString59(), PstWert.Text(eigenschaften, 0x1000) ?? StringTable.GetString59(),
                                    PstWert.Text(eigenschaften, 0x1013), anhänge, date, kennung, PstWert.Text(eigenschaften, 0x1042)) { Bcc = verdeckt, Wichtigkeit =
                            eigenschaften.Any(e => e.PropertyId == 0x17)
                                    ? Math.Clamp(PstWert.Zahl(eigenschaften, 0x17), 0, 2)
                                    : 1, Lesebestaetigung = eigenschaften.FirstOrDefault(e => e.PropertyId == 0x0029)?.Value is true and true };
        }

        /// <summary>Prüft, ob der Teil den besonderen Medientyp hat, keinen Dateinamen trägt und nicht als Anhang gekennzeichnet ist.</summary>
        internal static Boolean IsUnnamedPart(MimeTeil teil) =>
                teil.Medientyp == StringTable.GetString659() && teil.Disposition != StringTable.GetString682() &&
                teil.Dateiname == null;
    }
}
