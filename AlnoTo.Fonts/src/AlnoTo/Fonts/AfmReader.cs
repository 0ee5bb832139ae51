/*
 * Turns AFM text into an AfmFont in a single pass over its lines. Read checks the byte length,
 * decodes the bytes as Latin-1, requires a StartFontMetrics line somewhere, and then walks the
 * lines. Two flags say whether it is inside the character-metrics block or the kerning-pairs
 * block. Inside those blocks each line becomes an AfmCharMetric or an AfmKernPair. Outside them a
 * line is split into a key and a value and matched against the header keys. The locals start at
 * the same defaults as AfmFont, so a key missing from the input keeps that default, and the local
 * ParseD turns any unparsable number into 0.0.
 */
using System.Globalization;
using System.IO;
using System.Text;

namespace AlnoTo.Fonts;

/// <summary>
/// Parses AFM-format text into an <see cref="AfmFont"/> instance.
/// </summary>
public static class AfmReader
{
    /// <summary>
    /// Upper bound on input size, 8 * 1024 * 1024 = 8,388,608 bytes; larger inputs are rejected
    /// before any decoding.
    /// </summary>
    private const int MaxInputBytes = 8 * 1024 * 1024;

    /// <summary>
    /// Parses the given byte array containing AFM-format font metric data.
    /// </summary>
    /// <param name="bytes">The AFM data to parse.</param>
    /// <returns>A fully populated <see cref="AfmFont"/> instance.</returns>
    /// <exception cref="InvalidDataException"><paramref name="bytes"/> is empty, too large, or contains no "StartFontMetrics" line.</exception>
    public static AfmFont Read(byte[] bytes)
    {
        ArgumentNullException.ThrowIfNull(argument: bytes);

        // An empty array or one over MaxInputBytes is refused up front, so later steps never see
        // zero lines or an unbounded string.
        if (bytes.Length == 0 || bytes.Length > MaxInputBytes)
        {
            throw new InvalidDataException(message: "Invalid AFM data length.");
        }

        string text;

        try
        {
            text = Encoding.Latin1.GetString(bytes: bytes);
        }
        catch (Exception exception) when (exception is DecoderFallbackException or ArgumentException)
        {
            throw new InvalidDataException(message: "Invalid AFM text encoding.", innerException: exception);
        }

        // Splitting on '\n' alone handles both LF and CRLF input, because the loop below strips
        // each line's trailing '\r'.
        string[] lines = text.Split(separator: '\n');

        // The marker may sit on any line, after leading whitespace; without it nothing is parsed.
        if (!lines.Any(predicate: static l => l.TrimStart().StartsWith(value: "StartFontMetrics", comparisonType: StringComparison.Ordinal)))
        {
            throw new InvalidDataException(message: "Not a valid AFM file: missing 'StartFontMetrics'.");
        }

        CultureInfo culture = CultureInfo.InvariantCulture;
        var fontName = "";
        var fullName = string.Empty;
        var familyName = string.Empty;
        var weight = "Regular";
        var version = "1.0";
        var italicAngle = 0.0;
        var capHeight = 0.0;
        var xHeight = 0.0;
        var ascender = 0.0;
        var descender = 0.0;
        var underlinePos = -100.0;
        var underlineThick = 50.0;
        var isFixedPitch = false;
        (double Left, double Bottom, double Right, double Top) bbox = (0.0, 0.0, 0.0, 0.0);
        var metrics = new List<AfmCharMetric>();
        var kernPairs = new List<AfmKernPair>();

        // These flags decide how a line is read. The marker checks below run before them, so a
        // Start or End marker is recognised in any state, and the prefix match means a line such
        // as StartKernPairs0 also opens the kerning block.
        var inCharMetrics = false;
        var inKernPairs = false;

        foreach (string rawLine in lines)
        {
            string line = rawLine.TrimEnd(trimChar: '\r').Trim();

            if (line.Length == 0)
            {
                continue;
            }

            if (line.StartsWith(value: "StartCharMetrics", comparisonType: StringComparison.Ordinal))
            {
                inCharMetrics = true;

                continue;
            }

            if (line.StartsWith(value: "EndCharMetrics", comparisonType: StringComparison.Ordinal))
            {
                inCharMetrics = false;

                continue;
            }

            if (line.StartsWith(value: "StartKernPairs", comparisonType: StringComparison.Ordinal))
            {
                inKernPairs = true;

                continue;
            }

            if (line.StartsWith(value: "EndKernPairs", comparisonType: StringComparison.Ordinal))
            {
                inKernPairs = false;

                continue;
            }

            // Example: "C 65 ; WX 600 ; N A ;" splits into three attributes and yields Code 65,
            // Width 600, Name "A". Attributes with fewer than two words, or with unknown keys, are
            // skipped. A missing or unparsable C leaves -1, and a missing or unparsable WX leaves
            // 0.0.
            if (inCharMetrics)
            {
                int code = -1;
                var width = 0.0;
                var charName = string.Empty;

                foreach (string attr in line.Split(separator: ';', options: StringSplitOptions.RemoveEmptyEntries))
                {
                    string[] parts = attr.Trim().Split(separator: ' ', options: StringSplitOptions.RemoveEmptyEntries);

                    if (parts.Length < 2)
                    {
                        continue;
                    }

                    switch (parts[0])
                    {
                        case "C":
                            code = int.TryParse(s: parts[1], style: NumberStyles.Integer, provider: culture, result: out int c) ? c : -1;

                            break;
                        case "WX":
                            width = double.TryParse(s: parts[1], style: NumberStyles.Float, provider: culture, result: out double w) ? w : 0.0;

                            break;
                        case "N":
                            charName = parts[1];

                            break;
                    }
                }

                // Entries without an N name are dropped, so the list may hold fewer items than
                // there are lines in the block.
                if (charName.Length > 0)
                {
                    metrics.Add(item: new AfmCharMetric(Code: code, Width: width, Name: charName));
                }
            }
            else if (inKernPairs)
            {
                string[] kpParts = line.Split(separator: ' ', options: StringSplitOptions.RemoveEmptyEntries);

                // Example: "KPX A V -80" gives Left "A", Right "V", Adjustment -80. Lines with
                // fewer than four words, or with another first word, are ignored.
                if (kpParts.Length >= 4 && kpParts[0] == "KPX")
                {
                    double adj = ParseD(s: kpParts[3]);
                    kernPairs.Add(item: new AfmKernPair(Left: kpParts[1], Right: kpParts[2], Adjustment: adj));
                }
            }
            else
            {
                // The key is the text before the first space and the value is the trimmed rest; a
                // line with no space has an empty value. Unknown keys, including StartFontMetrics
                // itself, fall through the switch, and a repeated key overwrites the earlier
                // value.
                int spaceIdx = line.IndexOf(value: ' ');
                string key = spaceIdx < 0 ? line : line[..spaceIdx];
                string val = spaceIdx < 0 ? string.Empty : line[(spaceIdx + 1)..].Trim();

                switch (key)
                {
                    case "FontName":
                        fontName = val;

                        break;
                    case "FullName":
                        fullName = val;

                        break;
                    case "FamilyName":
                        familyName = val;

                        break;
                    case "Weight":
                        weight = val;

                        break;
                    case "Version":
                        version = val;

                        break;
                    case "ItalicAngle":
                        italicAngle = ParseD(s: val);

                        break;
                    case "IsFixedPitch":
                        // Any value other than "true" in any letter case, including an empty
                        // value, reads as false.
                        isFixedPitch = string.Equals(a: val, b: "true", comparisonType: StringComparison.OrdinalIgnoreCase);

                        break;
                    case "CapHeight":
                        capHeight = ParseD(s: val);

                        break;
                    case "XHeight":
                        xHeight = ParseD(s: val);

                        break;
                    case "Ascender":
                        ascender = ParseD(s: val);

                        break;
                    case "Descender":
                        descender = ParseD(s: val);

                        break;
                    case "UnderlinePosition":
                        underlinePos = ParseD(s: val);

                        break;
                    case "UnderlineThickness":
                        underlineThick = ParseD(s: val);

                        break;
                    case "FontBBox":
                        string[] bParts = val.Split(separator: ' ', options: StringSplitOptions.RemoveEmptyEntries);

                        // With fewer than four numbers the box keeps its previous value, which is
                        // (0, 0, 0, 0) unless it was set earlier.
                        if (bParts.Length >= 4)
                        {
                            bbox = (ParseD(s: bParts[0]), ParseD(s: bParts[1]), ParseD(s: bParts[2]), ParseD(s: bParts[3]));
                        }

                        break;
                }
            }
        }

        // The lists are handed over as they are and exposed through AfmFont's read-only
        // interfaces.
        return new AfmFont()
        {
            FontName = fontName,
            FullName = fullName,
            FamilyName = familyName,
            Weight = weight,
            Version = version,
            ItalicAngle = italicAngle,
            IsFixedPitch = isFixedPitch,
            FontBBox = bbox,
            CapHeight = capHeight,
            XHeight = xHeight,
            Ascender = ascender,
            Descender = descender,
            UnderlinePosition = underlinePos,
            UnderlineThickness = underlineThick,
            CharMetrics = metrics,
            KernPairs = kernPairs
        };

        // Shared number parser. It uses the invariant culture, so '.' is the decimal point, and a
        // missing or malformed value becomes 0.0 instead of an error.
        double ParseD(string s)
        {
            return double.TryParse(s: s, style: NumberStyles.Float, provider: culture, result: out double v) ? v : 0.0;
        }
    }

}
