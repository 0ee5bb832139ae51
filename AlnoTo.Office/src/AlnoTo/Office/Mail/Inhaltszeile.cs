#pragma warning disable IDE1006

using System.Text;

namespace AlnoTo.Office.Mail;

/// <summary>Eine zerlegte .ics-/.vcf-Zeile: NAME;PARAM=wert,...:WERT (RFC 5545 §3.1, RFC 6350 §3.3).</summary>
internal sealed record Inhaltszeile(string Name, IReadOnlyList<(string name, string wert)> Parameter, string Wert)
{
    public IEnumerable<string> Werte(string name) => Parameter.Where(p => p.name == name).Select(p => p.wert);
    /// <summary>
    /// Parameters written without '=' (vCard 2.1 style, e.g. EMAIL;INTERNET:) are stored under an
    /// empty name, so for TYPE they also count.
    /// </summary>
    public bool Hat(string name, string wert) => Werte(name).Any(w => w.Equals(wert, StringComparison.OrdinalIgnoreCase))
        || (name == "TYPE" && Werte("").Any(w => w.Equals(wert, StringComparison.OrdinalIgnoreCase)));
}

/// <summary>Parser für .ics (RFC 5545) und .vcf (RFC 2426/6350): Entfaltung → Zerlegung → Unmaskierung.</summary>
internal static class Inhaltszeilen
{
    /// <summary>Entfaltet fortgesetzte Zeilen (CRLF + SP/TAB), teilt in Zeilen und parst jede.</summary>
    public static List<Inhaltszeile> Lies(string text)
    {
        List<Inhaltszeile> z = [];
        // Line endings are unified first, so a fold is always a newline followed by one space or
        // tab, and that pair is removed entirely.
        foreach (var zeile in text.Replace("\r\n", "\n").Replace('\r', '\n').Replace("\n ", "").Replace("\n\t", "").Split('\n'))
            if (Zerlege(zeile) is { } iz) z.Add(iz);
        return z;
    }

    private static Inhaltszeile? Zerlege(string zeile)
    {
        var trenner = -1;
        var inAnf = false;
        // A colon inside a quoted parameter value does not end the name part.
        for (var i = 0; i < zeile.Length; i++)
            if (zeile[i] == '"') inAnf = !inAnf;
            else if (zeile[i] == ':' && !inAnf) { trenner = i; break; }
        // A line with no colon, or with a colon in first position, has no name and is skipped.
        if (trenner <= 0) return null;

        var anteile = Teile(zeile[..trenner], ';');           // Name;PARAM=wert,wert;...
        var name = anteile[0].Trim().ToUpperInvariant();
        // Only the part after the last dot is kept, which drops a group prefix.
        var p = name.LastIndexOf('.');                       // ITEM1.EMAIL → EMAIL
        if (p >= 0) name = name[(p + 1)..];
        var parameter = new List<(string, string)>();
        foreach (var anteil in anteile.Skip(1))
        {
            var gl = anteil.IndexOf('=');
            var pName = gl < 0 ? "" : anteil[..gl].Trim().ToUpperInvariant();
            foreach (var wert in Teile(gl < 0 ? anteil : anteil[(gl + 1)..], ','))
                parameter.Add((pName, wert.Trim().Trim('"')));
        }
        // The value stays masked, and callers unescape it with Text or Felder.
        return name.Length == 0 ? null : new Inhaltszeile(name, parameter, zeile[(trenner + 1)..]);
    }

    /// <summary>Teilt am Trenner außerhalb von Anführungszeichen; Trenner in Anführungszeichen bleiben Text.</summary>
    private static List<string> Teile(string s, char trenner)
    {
        List<string> anteile = [];
        var sb = new StringBuilder();
        var inAnf = false;
        foreach (var c in s)
        {
            if (c == '"') inAnf = !inAnf;
            if (c == trenner && !inAnf) { anteile.Add(sb.ToString()); sb.Clear(); }
            else sb.Append(c);
        }
        anteile.Add(sb.ToString());
        return anteile;
    }

    /// <summary>Hebt die Textmaskierung auf: Backslash N→Umbruch, Backslash x→x, ;→;, ,→, (RFC 5545 §3.3.11).</summary>
    public static string Text(string wert)
    {
        if (!wert.Contains('\\')) return wert;
        StringBuilder sb = new(wert.Length);
        for (var i = 0; i < wert.Length; i++)
            if (wert[i] == '\\' && i + 1 < wert.Length)
            {
                // A lone backslash at the very end is copied unchanged.
                var c = wert[++i];
                sb.Append(c == 'N' || c == 'n' ? '\n' : c);
            }
            else sb.Append(wert[i]);
        return sb.ToString();
    }

    /// <summary>Teilt einen Werttyp-Text (RECUR u. ä.) an nichtmaskierten Semikola.</summary>
    public static List<string> Felder(string wert)
    {
        List<string> f = [];
        var start = 0;
        // Skipping the masked character keeps an escaped semicolon inside its field, and empty
        // input still yields one empty field.
        for (var i = 0; i < wert.Length; i++)
            if (wert[i] == '\\') i++;                        // Backslash maskiert das nächste Zeichen
            else if (wert[i] == ';') { f.Add(Text(wert[start..i])); start = i + 1; }
        f.Add(Text(wert[start..]));
        return f;
    }

    /// <summary>Maskiert Text für eine RFC-5545-/RFC-6350-Wertzeile (\ ; , \r\n).</summary>
    public static string Maskiere(string text) =>
        text.Replace("\\", "\\\\", StringComparison.Ordinal).Replace(";", "\\;", StringComparison.Ordinal)
            .Replace(",", "\\,", StringComparison.Ordinal).Replace("\r\n", "\n", StringComparison.Ordinal)
            .Replace("\n", "\\n", StringComparison.Ordinal);

    /// <summary>Schreibt eine .ics-/.vcf-Zeile mit CRLF-Faltung (max. 75 Oktetten je physischer Zeile;
    /// niemals inmitten einer Rune, RFC 5545 §3.1).</summary>
    public static void Schreibe(StringBuilder sb, string zeile)
    {
        var l = 0;
        foreach (var rune in zeile.EnumerateRunes())
        {
            var len = rune.Utf8SequenceLength;
            // The fold's leading space counts as one octet, so l restarts at 1. For example, 80
            // ASCII characters give 75, then a space plus 5.
            if (l + len > 75) { sb.Append("\r\n "); l = 1; }
            sb.Append(rune.ToString());
            l += len;
        }
        sb.Append("\r\n");
    }
}
