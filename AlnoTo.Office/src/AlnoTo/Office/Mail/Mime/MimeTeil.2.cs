using System.Globalization;
using System.Text;

namespace AlnoTo.Office.Mail.Mime;

/// <summary>Ein Teil einer mehrteiligen Nachricht: bei einem einzelnen Teil sein Stoff, bei einem
/// mehrteiligen Teil seine Unterteile. Seine Kopfzeilen, sein Medientyp und seine Kodierung werden aus dem
/// Kopf gelesen; der Stoff liegt in <see cref="Inhalt"/>.
/// Erstellt wird ein Teil vom Leser, der ihn zerlegt.</summary>
public sealed class MimeTeil
{
    private readonly IReadOnlyList<(string Name, string Wert)> _parameter;

    internal MimeTeil(IReadOnlyList<(string Name, string Wert)> kopf, string kopfText, byte[] inhalt, IReadOnlyList<MimeTeil> teile)
    {
        Kopf = kopf; KopfText = kopfText; Inhalt = inhalt; Teile = teile;
        (Medientyp, _parameter) = Parameterliste(Kopfwert("Content-Type") ?? "text/plain");
        if (!Medientyp.Contains('/', StringComparison.Ordinal)) Medientyp = "text/plain";
        // Without the header, Disposition is the empty string, not null.
        var (art, cd) = Parameterliste(Kopfwert("Content-Disposition") ?? "");
        Disposition = art;
        // Der Name steht bevorzugt im Parameter »filename« von »Content-Disposition«, sonst im Parameter »name«.
        string? name = Wert(cd, "filename") ?? Wert(_parameter, "name");
        Dateiname = name is null ? null : Kopfzeilen.Dekodiere(name).Trim();
        string? id = Kopfwert("Content-ID");
        // Whitespace-only ids become null, and "<a@b>" becomes "a@b".
        ContentId = string.IsNullOrWhiteSpace(id) ? null : id.Trim().TrimStart('<').TrimEnd('>').Trim();
    }

    /// <summary>Die Kopfzeilen dieses Teils, in Reihenfolge.</summary>
    public IReadOnlyList<(string Name, string Wert)> Kopf { get; }

    /// <summary>Die Kopfzeilen unverändert als Text.</summary>
    public string KopfText { get; }

    /// <summary>Der Medientyp, kleingeschrieben, ohne Parameter (»text/html«, »image/png«).</summary>
    public string Medientyp { get; }

    /// <summary>Wie das Stück dargestellt werden soll: »inline« ein Teil der Nachricht,
    /// »attachment« ein beigefügter Teil. Fehlt der Kopf, leer.</summary>
    public string? Disposition { get; }

    /// <summary>Der Stoff des Stücks als Bytes.</summary>
    public byte[] Inhalt { get; }

    /// <summary>Die Teile eines mehrteiligen Stücks, sonst leer.</summary>
    public IReadOnlyList<MimeTeil> Teile { get; }

    /// <summary>Der Name des Stücks: der Parameter »filename« des Kopfes »Content-Disposition«, sonst
    /// der Parameter »name« des Kopfes »Content-Type« — dekodiert und ohne umgebende Leerzeichen.</summary>
    public string? Dateiname { get; }

    /// <summary>Die Kennung des Stücks (der Kopf »Content-ID«), ohne die umschließenden spitzen
    /// Klammern.</summary>
    public string? ContentId { get; }

    /// <summary>Ob das Stück ein Anhang ist: kein mehrteiliges Stück und entweder eine eingebettete
    /// Nachricht, als »attachment« bezeichnet oder — ohne Content-ID — mit Dateinamen bzw. kein
    /// Text- oder HTML-Stoff.</summary>
    public bool IstAnhang => !Medientyp.StartsWith("multipart/", StringComparison.Ordinal)
        && (Medientyp == "message/rfc822" || Disposition == "attachment"
            || (ContentId is null && (Dateiname is not null || (Medientyp is not ("text/plain" or "text/html")))));

    /// <summary>Der Wert der ersten Kopfzeile dieses Namens, ohne Groß-/Kleinschreibung verglichen;
    /// null, wenn der Kopf sie nicht hat.</summary>
    public string? Kopfwert(string name)
    {
        foreach (var (Name, Wert) in Kopf)
            if (Name.Equals(name, StringComparison.OrdinalIgnoreCase))
                return Wert.Trim();
        return null;
    }

    /// <summary>Ein Parameter des Kopfes »Content-Type«, ohne Groß-/Kleinschreibung verglichen; null,
    /// wenn er fehlt.</summary>
    public string? Parameter(string name) => Wert(_parameter, name);

    /// <summary>Der Stoff als Text, im Zeichensatz des Kopfes »Content-Type«.</summary>
    public string Text() => Kodierung.Text(Inhalt, Parameter("charset"));

    private static string? Wert(IReadOnlyList<(string Name, string Wert)> liste, string name)
    {
        foreach (var (Name, Wert) in liste)
            if (Name.Equals(name, StringComparison.OrdinalIgnoreCase))
                return Wert;
        return null;
    }

    /// <summary>Die Art eines Kopfes und seine Parameter: <c>art; name="wert"; …</c>. Anführungszeichen
    /// umschließen einen Wert, ein Rückstrich darin hebt das folgende Zeichen auf. Nach RFC 2231 zerlegte
    /// oder kodierte Parameter (»name*0*=…; name*1*=…«) werden zusammengesetzt und ersetzen am Ende einen
    /// gleichnamigen schlichten Parameter.</summary>
    private static (string Art, IReadOnlyList<(string Name, string Wert)> Parameter) Parameterliste(string wert)
    {
        static byte[] Prozent(string a)
        {
            var d = new List<byte>(a.Length);
            for (int i = 0; i < a.Length; i++)
            {
                // A '%' not followed by two hex digits is kept as it is.
                if (a[i] == '%' && i + 2 < a.Length && byte.TryParse(a.AsSpan(i + 1, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out byte b))
                { d.Add(b); i += 2; }
                else d.Add((byte)a[i]);
            }
            return d.ToArray();
        }
        var glieder = new List<string>();
        var aktuell = new StringBuilder();
        bool innerhalb = false;
        // Semicolons inside quotes do not split. Quotes are dropped, and a backslash escapes only
        // inside them. Example: attachment; filename="a;b.pdf" gives attachment and
        // filename=a;b.pdf.
        for (int i = 0; i < wert.Length; i++)
        {
            char c = wert[i];
            if (c == '\\' && innerhalb && i + 1 < wert.Length) aktuell.Append(wert[++i]);
            else if (c == '"') innerhalb = !innerhalb;
            else if (c == ';' && !innerhalb) { glieder.Add(aktuell.ToString()); aktuell.Clear(); }
            else aktuell.Append(c);
        }
        glieder.Add(aktuell.ToString());
        var art = glieder[0].Trim().ToLowerInvariant();
        var parameter = new List<(string Name, string Wert)>();
        var zerlegt = new Dictionary<string, SortedDictionary<int, (string Wert, bool Kodiert)>>(StringComparer.OrdinalIgnoreCase);
        foreach (var glied in glieder.Skip(1))
        {
            int gleich = glied.IndexOf('=', StringComparison.Ordinal);
            // Pieces without '=' or with an empty name are skipped.
            if (gleich <= 0) continue;
            var name = glied[..gleich].Trim();
            var w = glied[(gleich + 1)..].Trim();
            // name* is encoded piece 0, name*1 is plain piece 1, and name*1* is encoded piece 1.
            // Anything else without a trailing '*' stays a plain parameter.
            bool kodiert = name.EndsWith('*');
            var a = kodiert ? name[..^1] : name;
            int stern = a.IndexOf('*', StringComparison.Ordinal);
            int nr = 0;
            if (stern > 0 && int.TryParse(a.AsSpan(stern + 1), NumberStyles.None, CultureInfo.InvariantCulture, out nr))
                a = a[..stern];
            else if (!kodiert) { parameter.Add((name, w)); continue; }
            if (!zerlegt.TryGetValue(a, out var alt)) zerlegt[a] = alt = new SortedDictionary<int, (string, bool)>();
            // Pieces are kept sorted by number, whatever their order in the header, and a repeated
            // number keeps the last value.
            alt[nr] = (w, kodiert);
        }
        foreach (var (name, alt) in zerlegt)
        {
            // Nur das erste Stück nennt, falls kodiert, den Zeichensatz vor seinem eigentlichen Wert.
            Encoding? zs = null;
            var b = new List<byte>();
            bool erstes = true;
            foreach (var (w, kodiert) in alt.Values)
            {
                string stück = w;
                // Only the lowest-numbered piece is checked for charset'language'value, and the
                // language is dropped.
                if (kodiert && erstes)
                {
                    var d = stück.Split('\'', 3);
                    if (d.Length == 3) { zs = Kodierung.Zeichensatz(d[0]); stück = d[2]; }
                }
                erstes = false;
                // Unencoded pieces are taken as Latin-1 bytes and decoded with the same charset,
                // so name*0*=utf-8''%C3%A4; name*1=.txt gives "ä.txt".
                b.AddRange(kodiert ? Prozent(stück) : Encoding.Latin1.GetBytes(stück));
            }
            // The reassembled value replaces a plain parameter of the same name and moves to the
            // end of the list.
            parameter.RemoveAll(e => e.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
            // Without a charset the bytes are read as UTF-8.
            parameter.Add((name, (zs ?? Encoding.UTF8).GetString(b.ToArray())));
        }
        return (art, parameter);
    }
}
