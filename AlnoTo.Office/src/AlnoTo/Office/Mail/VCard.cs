/*
 * Converts between vCard-style text and Visitenkarte objects in both directions. Lies gets content
 * lines from ContentLineCodec.Lies, groups each run between a start line and an end line, and
 * hands each group to ErzeugeKarte, which picks names, organisation, phones, addresses, mails,
 * photo and birthday from it. Schreibe goes the other way: it emits fixed header lines, then one
 * line per non-empty property, and passes every line through ContentLineCodec.Schreibe. Field
 * values are masked with ContentLineCodec.Maskiere on the way out and unpacked with
 * ContentLineCodec.Text or Felder on the way in. Nothing is kept between calls.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Localization;
using AlnoTo.Office.Mail.Pst;

namespace AlnoTo.Office.Mail;

public static partial class VCard
{
    /// <summary>
    /// Returns one card per complete start/end pair, in input order; an empty or card-free text
    /// gives an empty list, and a null text throws.
    /// </summary>
    public static IReadOnlyList<Visitenkarte> Lies(string text)
    {
        ArgumentNullException.ThrowIfNull(text, StringTable.GetString72());
        var result = new List<Visitenkarte>();
        List<ContentLine>? current = null;
        foreach (var line in ContentLineCodec.Lies(text))
        {
            // A start line is recognised by its name and by its trimmed value, with the value
            // compared case-insensitively.
            if (line.Name() == StringTable.GetString73() && line.Wert().Trim().Equals(StringTable.GetString313(), StringComparison.OrdinalIgnoreCase))
            {
                // A second start before an end replaces the open list, so the lines gathered for
                // the unfinished card are dropped.
                current = new List<ContentLine>();
            }
            else if (line.Name() == StringTable.GetString75() && current is not null)
            {
                // An end line only counts while a card is open; a stray end line is ignored.
                result.Add(ErzeugeKarte(current));
                current = null;
            }
            else
            {
                // Lines outside any card are skipped because current is null there.
                current?.Add(line);
            }
        }

        // A card still open when the input ends has no end line and is not added.
        return result;
    }

    /// <summary>
    /// Single-valued properties come from the first line with the matching name, and later
    /// duplicates are ignored; repeated properties (phones, addresses, mails) are read from every
    /// matching line.
    /// </summary>
    private static Visitenkarte ErzeugeKarte(List<ContentLine> zeilen)
    {
        ContentLine? first(string name) => zeilen.FirstOrDefault(z => z.Name() == name);
        var n = first(StringTable.GetString680());
        var namenTeile = n is not null ? ContentLineCodec.Felder(n.Wert()) : new List<string>();
        var o = first(StringTable.GetString771());
        var orgName = o is not null ? ContentLineCodec.Felder(o.Wert()) : new List<string>();
        // The structured name is read by position: field 0 is taken as the family name and field 1
        // as the given name, and a missing field becomes the empty table string.
        var nachname = namenTeile.ElementAtOrDefault(0)?.Trim() ?? StringTable.GetString59();
        var vorname = namenTeile.ElementAtOrDefault(1)?.Trim() ?? StringTable.GetString59();
        var fn = Lese(StringTable.GetString314());
        // With no display-name line, the given name and family name are joined by a separator and
        // trimmed, so a card with only a family name does not keep a leading separator.
        var anzeigeName = fn.Length > 0 ? fn : (vorname + StringTable.GetString315() + nachname).Trim();

        var telefone = new List<(string Bezeichnung, string Nummer)>();
        foreach (var z in zeilen.Where(z => z.Name() == StringTable.GetString772()))
        {
            var nummer = ContentLineCodec.Text(z.Wert()).Trim();
            // If the number starts with the prefix (compared case-insensitively), its first four
            // characters are cut off.
            if (nummer.StartsWith(StringTable.GetString316(), StringComparison.OrdinalIgnoreCase))
            {
                nummer = nummer[4..];
            }
            // Numbers that are empty after trimming and prefix removal are left out.
            if (nummer.Length == 0) continue;
            // The label comes from the first type parameter value that matches, tested in a fixed
            // order, so a line carrying several types gets the label of the earliest test; lines
            // with none of them get the fallback label.
            var san = z.Hat(StringTable.GetString179(), StringTable.GetString317()) ? StringTable.GetString323() : z.Hat(StringTable.GetString179(), StringTable.GetString318()) ? StringTable.GetString322() : z.Hat(StringTable.GetString179(), StringTable.GetString319()) ? StringTable.GetString321() : StringTable.GetString320();
            telefone.Add((san, nummer));
        }

        string geschaeft = StringTable.GetString59(), privat = StringTable.GetString59();
        foreach (var z in zeilen.Where(z => z.Name() == StringTable.GetString773()))
        {
            var p = ContentLineCodec.Felder(z.Wert());
            // Address fields are read by position: 2 street, 3 locality, 4 region, 5 postal code,
            // 6 country.
            string strasse() => p.ElementAtOrDefault(2)?.Trim() ?? StringTable.GetString59();
            string plz() => p.ElementAtOrDefault(5)?.Trim() ?? StringTable.GetString59();
            string ort() => p.ElementAtOrDefault(3)?.Trim() ?? StringTable.GetString59();
            string region() => p.ElementAtOrDefault(4)?.Trim() ?? StringTable.GetString59();
            string land() => p.ElementAtOrDefault(6)?.Trim() ?? StringTable.GetString59();
            // Empty parts are dropped before joining with '\n'. For example, a value with only
            // street, postal code and country gives three lines and no line for region.
            var text = string.Join('\n', new[] { strasse(), (plz() + StringTable.GetString315() + ort()).Trim(), region(), land() }.Where(s => s.Length > 0));
            // Addresses with the type later written for Privatadresse go to the private slot. An
            // untyped address goes to the business slot first and to the private slot once the
            // business slot is filled. For example, two untyped addresses fill business, then
            // private.
            if (z.Hat(StringTable.GetString179(), StringTable.GetString319()) || (!z.Hat(StringTable.GetString179(), StringTable.GetString324()) && geschaeft.Length > 0))
            {
                // Only the first address routed to each slot is kept; later ones are ignored.
                privat = privat.Length == 0 ? text : privat;
            }
            else
            {
                geschaeft = geschaeft.Length == 0 ? text : geschaeft;
            }
        }

        // Mail entries without an '@' are dropped, and Notizen has one table string replaced by
        // another.
        return new Visitenkarte
        {
            Uid = Lese(StringTable.GetString111()),
            Name = anzeigeName,
            Vorname = vorname,
            Nachname = nachname,
            Firma = orgName.ElementAtOrDefault(0)?.Trim() ?? StringTable.GetString59(),
            Abteilung = orgName.ElementAtOrDefault(1)?.Trim() ?? StringTable.GetString59(),
            Position = Lese(StringTable.GetString325()),
            Mails = new Geteilt<string>(zeilen.Where(z => z.Name() == StringTable.GetString774()).Select(z => ContentLineCodec.Text(z.Wert()).Trim()).Where(s => s.Contains('@', StringComparison.Ordinal)).ToList()),
            Telefone = telefone,
            Geschaeftsadresse = geschaeft,
            Privatadresse = privat,
            Webseite = Lese(StringTable.GetString326()),
            Notizen = Lese(StringTable.GetString327()).Replace(StringTable.GetString117(), StringTable.GetString118(), StringComparison.Ordinal),
            Bild = Bild(zeilen.FirstOrDefault(z => z.Name() == StringTable.GetString775())),
            Geburtstag = Datum(Lese(StringTable.GetString328()))
        };

        // Gives the trimmed, unescaped value of the first line with that name, or the empty table
        // string when no such line exists.
        string Lese(string name)
        {
            var zeile = zeilen.FirstOrDefault(z => z.Name() == name);
            return zeile is null ? StringTable.GetString59() : ContentLineCodec.Text(zeile.Wert()).Trim();
        }
    }

    /// <summary>
    /// Returns null unless the cleaned text is exactly eight characters long and parses with the
    /// fixed format under the invariant culture.
    /// </summary>
    private static DateOnly? Datum(string wert)
    {
        // A value that starts with the two-character prefix has that prefix replaced by another
        // table string before parsing.
        var text = wert.StartsWith(StringTable.GetString329(), StringComparison.Ordinal) ? StringTable.GetString330() + wert[2..] : wert;
        var t = text.IndexOf('T', StringComparison.Ordinal);
        // Anything from the first 'T' on is cut, so a date followed by 'T' and a time keeps only
        // the date part.
        if (t >= 0) text = text[..t];
        text = text.Replace(StringTable.GetString177(), StringTable.GetString59(), StringComparison.Ordinal);
        return text.Length == 8 && DateOnly.TryParseExact(text, StringTable.GetString104(), CultureInfo.InvariantCulture, DateTimeStyles.None, out var ergebnis) ? ergebnis : null;
    }

    /// <summary>
    /// Returns null for a missing line, an empty payload, a line that does not mark inline base64
    /// data, or text that fails base64 decoding.
    /// </summary>
    private static byte[]? Bild(ContentLine? zeile)
    {
        if (zeile is null)
        {
            return null;
        }
        var roh = zeile.Wert().Trim();
        string? b64;
        // The marker is searched only when the value starts with the expected prefix, and both
        // checks ignore case; otherwise komma stays -1.
        var komma = roh.StartsWith(StringTable.GetString331(), StringComparison.OrdinalIgnoreCase)
            ? roh.IndexOf(StringTable.GetString332(), StringComparison.OrdinalIgnoreCase)
            : -1;
        if (komma >= 0)
        {
            // The payload starts seven characters after the marker's position.
            b64 = roh[(komma + 7)..];
        }
        else if (zeile.Hat(StringTable.GetString333(), StringTable.GetString334()) || zeile.Hat(StringTable.GetString333(), StringTable.GetString335()) || zeile.Hat(StringTable.GetString179(), StringTable.GetString335()))
        {
            // Without the inline prefix, the whole value is treated as base64 only when an
            // encoding or type parameter says so.
            b64 = roh;
        }
        else
        {
            b64 = null;
        }
        try
        {
            // A FormatException from malformed base64 becomes null instead of reaching the caller.
            return b64 is { Length: > 0 } ? Convert.FromBase64String(b64) : null;
        }
        catch (FormatException)
        {
            return null;
        }
    }

    /// <summary>
    /// Header lines and the name lines are always written, even when empty. Other properties are
    /// written only when they have content. Uid and Webseite are not masked, while the other text
    /// values go through Escape.
    /// </summary>
    public static string Schreibe(Visitenkarte k)
    {
        ArgumentNullException.ThrowIfNull(k, StringTable.GetString336());
        var sb = new StringBuilder();
        Zeile(StringTable.GetString337(), sb);
        Zeile(StringTable.GetString338(), sb);
        Zeile(StringTable.GetString88(), sb);
        Zeile(StringTable.GetString91() + k.Uid, sb);
        Zeile(StringTable.GetString339() + Escape(k.Name), sb);
        Zeile(StringTable.GetString340() + Escape(k.Nachname) + StringTable.GetString160() + Escape(k.Vorname) + StringTable.GetString341(), sb);
        if (k.Firma.Length > 0 || k.Abteilung.Length > 0)
        {
            Zeile(StringTable.GetString342() + Escape(k.Firma) + (k.Abteilung.Length > 0 ? StringTable.GetString160() + Escape(k.Abteilung) : StringTable.GetString59()), sb);
        }
        if (k.Position.Length > 0)
        {
            Zeile(StringTable.GetString343() + Escape(k.Position), sb);
        }
        foreach (var mail in k.Mails)
        {
            Zeile(StringTable.GetString344() + Escape(mail), sb);
        }
        foreach (var tel in k.Telefone)
        {
            // The phone label is mapped back to a type value, and any unknown label gets the
            // fallback type.
            var typ = tel.Bezeichnung == StringTable.GetString322() ? StringTable.GetString318() : tel.Bezeichnung == StringTable.GetString321() ? StringTable.GetString345() : tel.Bezeichnung == StringTable.GetString323() ? StringTable.GetString346() : StringTable.GetString347();
            Zeile(StringTable.GetString348() + typ + StringTable.GetString349() + Escape(tel.Nummer), sb);
        }
        // Business address first, then private, each with its own type value; whitespace-only
        // addresses are skipped.
        foreach (var (bezeichnung, text) in new[] { (StringTable.GetString324(), k.Geschaeftsadresse), (StringTable.GetString319(), k.Privatadresse) })
        {
            if (text.Trim().Length == 0)
            {
                continue;
            }
            Zeile(StringTable.GetString350() + bezeichnung + StringTable.GetString349() + AdresseWert(text), sb);
        }
        if (k.Webseite.Length > 0)
        {
            Zeile(StringTable.GetString351() + k.Webseite, sb);
        }
        if (k.Notizen.Length > 0)
        {
            Zeile(StringTable.GetString352() + Escape(k.Notizen), sb);
        }
        if (k.Geburtstag is { } g)
        {
            Zeile(StringTable.GetString353() + g.ToString(StringTable.GetString354(), CultureInfo.InvariantCulture), sb);
        }
        if (k.Bild is { Length: > 0 } bild)
        {
            // The first four bytes are compared with fixed values to choose between two type
            // strings; four bytes or fewer always take the second string.
            var png = bild.Length > 4 && bild[0] == 137 && bild[1] == 80 && bild[2] == 78 && bild[3] == 71;
            Zeile(StringTable.GetString355() + (png ? StringTable.GetString356() : StringTable.GetString357()) + StringTable.GetString349() + Convert.ToBase64String(bild), sb);
        }
        Zeile(StringTable.GetString358(), sb);
        return sb.ToString();
    }

    private static string AdresseWert(string text)
    {
        // The address is split into trimmed lines. Only two or three lines can be written as
        // structured fields; any other count falls back to a single masked field.
        var zeilen = text.Replace(StringTable.GetString117(), StringTable.GetString118(), StringComparison.Ordinal).Split('\n').Select(z => z.Trim()).ToArray();
        if (zeilen.Length is >= 2 and <= 3)
        {
            // When the second line matches PlzOrt, the first line is taken as the street, the
            // regex groups as postal code and locality, and an optional third line as an extra
            // field.
            var treffer = PlzOrt().Match(zeilen[1]);
            if (treffer is { Success: true })
            {
                var zusatz = zeilen.Length == 3 ? zeilen[2] : StringTable.GetString59();
                return StringTable.GetString359() + ContentLineCodec.Maskiere(zeilen[0]) + StringTable.GetString160() + ContentLineCodec.Maskiere(treffer.Groups[2].Value) + StringTable.GetString359() + treffer.Groups[1].Value + StringTable.GetString160() + ContentLineCodec.Maskiere(zusatz);
            }
        }
        // Fallback: the whole trimmed text is masked and written as one field.
        return StringTable.GetString359() + ContentLineCodec.Maskiere(text.Trim()) + StringTable.GetString360();
    }

    /// <summary>
    /// Matches an optional prefix of up to three digits or capitals, an optional hyphen, three to
    /// six digits, a space, and the rest. For example, "D-12345 Musterstadt" gives group 1
    /// "D-12345" and group 2 "Musterstadt".
    /// </summary>
    [GeneratedRegex("^([0-9A-Z]{0,3}-?[0-9]{3,6}) (.+)$")]
    private static partial Regex PlzOrt();

    private static void Zeile(string z, StringBuilder sb) => ContentLineCodec.Schreibe(sb, z);

    /// <summary>
    /// Internal wrapper so other code can mask values exactly as the card writer does.
    /// </summary>
    internal static string Escape(string zeichenkette) => ContentLineCodec.Maskiere(zeichenkette);
}
