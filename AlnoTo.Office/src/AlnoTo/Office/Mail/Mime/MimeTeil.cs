/*
 * Holds one MIME part that is already split into a header list, raw header text, body bytes and
 * child parts, all passed to the constructor. The constructor derives the media type, disposition,
 * file name and Content-ID from the headers. ZerlegeKopfwert splits a header value into a
 * lowercased main value and parameters, following quotes, backslash escapes and RFC 2231 numbered
 * or charset-encoded segments. Text decodes the body using the charset parameter, and IstAnhang
 * uses the derived values to decide whether the part counts as an attachment.
 */
using Localization;
using PstStorage;

namespace AlnoTo.Office.Mail.Mime;

public sealed class MimeTeil
{
    private readonly IReadOnlyList<(string Name, string Wert)> typParameter;
    private readonly IReadOnlyList<(string Name, string Wert)> kopf;
    private readonly string kopfText;
    private readonly string medientyp;
    private readonly string disposition;
    private readonly byte[] inhalt;
    private readonly IReadOnlyList<MimeTeil> teile;
    private readonly string dateiname;
    private readonly string contentId;

    internal MimeTeil(IReadOnlyList<(string Name, string Wert)> kopf, string kopfText, byte[] inhalt, IReadOnlyList<MimeTeil> teile)
    {
        this.kopf = kopf;
        this.kopfText = kopfText;
        this.inhalt = inhalt;
        this.teile = teile;
        // A missing Content-Type is read as text/plain. A main value without a slash is also
        // replaced by text/plain below, but the parameters parsed from it are kept.
        var (medientyp, parameter) = ZerlegeKopfwert(Kopfwert("Content-Type") ?? "text/plain");
        this.medientyp = medientyp;
        typParameter = parameter;
        if (!Medientyp.Contains('/', StringComparison.Ordinal))
        {
            this.medientyp = "text/plain";
        }
        var (disposition, dispositionsParameter) = ZerlegeKopfwert(Kopfwert("Content-Disposition") ?? "");
        this.disposition = disposition;
        // The Content-Disposition filename wins over the Content-Type name, and either one may be
        // RFC 2047-encoded.
        var dateiname = FindeWert(dispositionsParameter, "filename") ?? FindeWert(typParameter, "name");
        this.dateiname = dateiname is null ? null : Kopfzeilen.Dekodiere(dateiname).Trim();
        var rohCid = Kopfwert("Content-ID");
        // Surrounding angle brackets are removed, so "<abc@host>" becomes "abc@host". A blank
        // header gives null.
        contentId = string.IsNullOrWhiteSpace(rohCid) ? null : rohCid.Trim().TrimStart('<').TrimEnd('>').Trim();
    }

    public IReadOnlyList<(string Name, string Wert)> Kopf => kopf;
    public string KopfText => kopfText;
    public string Medientyp => medientyp;
    public string Disposition => disposition;
    public byte[] Inhalt => inhalt;
    public IReadOnlyList<MimeTeil> Teile => teile;
    public string Dateiname => dateiname;
    public string ContentId => contentId;

    /// <summary>
    /// Multipart containers are never attachments, while message/rfc822 parts and parts with an
    /// "attachment" disposition always are. Other parts count only when they have no Content-ID and
    /// either have a file name or are neither text/plain nor the type returned by
    /// StringTable.GetString664.
    /// </summary>
    public bool IstAnhang
        => !Medientyp.StartsWith("multipart/", StringComparison.Ordinal)
           && (Medientyp == "message/rfc822" || Disposition == "attachment"
               || (ContentId is null && (Dateiname is not null || !(Medientyp == "text/plain" || Medientyp == StringTable.GetString664()))));

    /// <summary>
    /// Header names are matched case-insensitively. The first matching header wins, and its value
    /// is returned trimmed.
    /// </summary>
    public string? Kopfwert(string name)
    {
        foreach (var (eintragName, eintragWert) in Kopf)
        {
            if (eintragName.Equals(name, StringComparison.OrdinalIgnoreCase))
            {
                return eintragWert.Trim();
            }
        }
        return null;
    }

    public string? Parameter(string name) => FindeWert(typParameter, name);

    /// <summary>
    /// A missing charset parameter is passed to Codec.DecodeBytes as null.
    /// </summary>
    public string Text() => Codec.DecodeBytes(Inhalt, Parameter("charset"));

    private static string? FindeWert(IReadOnlyList<(string Name, string Wert)> liste, string name)
    {
        foreach (var (eintragName, eintragWert) in liste)
        {
            if (eintragName.Equals(name, StringComparison.OrdinalIgnoreCase))
            {
                return eintragWert;
            }
        }
        return null;
    }

    private static (string Medientyp, IReadOnlyList<(string Name, string Wert)> Parameter) ZerlegeKopfwert(string wert)
    {
        var abschnitte = new List<string>();
        var aktuell = new System.Text.StringBuilder();
        var inAnfuehrung = false;
        for (var index = 0; index < wert.Length; index++)
        {
            var zeichen = wert[index];
            // Inside quotes a backslash takes the next character literally, so an escaped quote or
            // semicolon does not end the section.
            if (zeichen == '\\' && inAnfuehrung && index + 1 < wert.Length) { aktuell.Append(wert[++index]); continue; }
            if (zeichen == '"') { inAnfuehrung = !inAnfuehrung; continue; }
            if (zeichen == ';' && !inAnfuehrung) { abschnitte.Add(aktuell.ToString()); aktuell.Clear(); continue; }
            aktuell.Append(zeichen);
        }
        abschnitte.Add(aktuell.ToString());
        var medientyp = abschnitte[0].Trim().ToLowerInvariant();
        var parameter = new List<(string Name, string Wert)>();
        var fortsetzungen = new Dictionary<string, SortedDictionary<int, (string Wert, bool Kodiert)>>(StringComparer.OrdinalIgnoreCase);
        foreach (var abschnitt in abschnitte.Skip(1))
        {
            var gleich = abschnitt.IndexOf('=');
            if (gleich <= 0) { continue; }
            var schluessel = abschnitt[..gleich].Trim();
            var rohwert = abschnitt[(gleich + 1)..].Trim();
            var kodiert = schluessel.EndsWith('*');
            var basisname = kodiert ? schluessel[..^1] : schluessel;
            var stern = basisname.IndexOf('*');
            var nummer = 0;
            // For a name such as "title*1*", the trailing star marks the value as encoded, and the
            // number after the inner star gives the segment index. An encoded name without a
            // number is stored as segment 0. A name that is neither encoded nor numbered is kept
            // as a plain parameter.
            if (stern > 0 && int.TryParse(basisname.AsSpan(stern + 1), System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out nummer)) { basisname = basisname[..stern]; }
            else if (!kodiert) { parameter.Add((schluessel, rohwert)); continue; }
            if (!fortsetzungen.TryGetValue(basisname, out var segmentListe)) { fortsetzungen[basisname] = segmentListe = new SortedDictionary<int, (string Wert, bool Kodiert)>(); }
            segmentListe[nummer] = (rohwert, kodiert);
        }
        foreach (var (name, segmente) in fortsetzungen)
        {
            System.Text.Encoding? zeichensatz = null;
            var bytes = new List<byte>();
            var erstesSegment = true;
            // For example, title*0*=us-ascii'en'%41 and title*1=B give the charset us-ascii and
            // the bytes 0x41 and 0x42, which decode to "AB". Only the first segment, and only if
            // it is encoded, may carry the charset'language' prefix.
            foreach (var (segmentWert, segmentKodiert) in segmente.Values)
            {
                var inhalt = segmentWert;
                if (segmentKodiert && erstesSegment && inhalt.Split('\'', 3) is { Length: 3 } encodedParts)
                {
                    zeichensatz = Codec.GetEncoding(encodedParts[0]);
                    inhalt = encodedParts[2];
                }
                erstesSegment = false;
                bytes.AddRange(segmentKodiert ? UnescapePercent(inhalt) : System.Text.Encoding.Latin1.GetBytes(inhalt));
            }
            // A plain parameter with the same name is replaced, and the reassembled value is
            // appended at the end. If no charset was read, the bytes are decoded as UTF-8.
            parameter.RemoveAll(eintrag => eintrag.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
            parameter.Add((name, (zeichensatz ?? System.Text.Encoding.UTF8).GetString(bytes.ToArray())));
        }
        return (medientyp, parameter);
    }

    internal static byte[] UnescapePercent(string value)
    {
        var bytes = new List<byte>(value.Length);
        for (var i = 0; i < value.Length; i++)
        {
            // Escapes are read only where both hex digits exist. Any other character, including a
            // bare or malformed '%', is kept as its low byte.
            if (value[i] == '%' && i + 2 < value.Length
                && byte.TryParse(value.AsSpan(i + 1, 2), System.Globalization.NumberStyles.HexNumber,
                    System.Globalization.CultureInfo.InvariantCulture, out var decoded))
            {
                bytes.Add(decoded);
                i += 2;
                continue;
            }
            bytes.Add((byte)value[i]);
        }
        return bytes.ToArray();
    }
}
