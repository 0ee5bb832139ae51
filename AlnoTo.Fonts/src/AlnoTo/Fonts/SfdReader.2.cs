/*
 * Turns the bytes of an SFD text file into an SfdFont. It decodes the bytes as Latin-1 and checks
 * the magic header line. It then reads header key/value pairs up to "BeginChars:", and after that
 * reads StartChar…EndChar glyph blocks up to "EndChars". Each glyph block collects its encoding,
 * advance width and spline points, which are grouped into contours. One index `i` is shared by the
 * header, glyph and glyph-body loops, so each loop resumes where the previous one stopped.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using AlnoTo.Fonts;

namespace AlnoTo.Fonts;

/// <summary>Parst eine SFD-Datei (als <see cref="SfdFont"/>). Erkennung über die
/// <c>SplineFontDB:</c>-Magic; fehlt sie, wird eine <see cref="InvalidDataException"/>
/// geworfen.</summary>
public static class SfdReader
{
    /// <summary>
    /// Inputs longer than 32 × 1024 × 1024 = 33,554,432 bytes are rejected, and so are empty
    /// inputs.
    /// </summary>
    private const int MaxSize = 32 * 1024 * 1024;

    /// <summary>Parse einer SFD-Datei aus ihren Latin-1-Bytes →
    /// typisierter Instanz-Dump (<see cref="SfdFont"/>).</summary>
    public static SfdFont Read(byte[] bytes)
    {
        ArgumentNullException.ThrowIfNull(bytes);
        if (bytes.Length == 0 || bytes.Length > MaxSize)
        {
            throw new InvalidDataException("Leere oder zu grosse SFD-Datei.");
        }

        // ISO-8859-1 nimmt jedes Byte 1:1 → verlustfrei. Die erste Zeile muss die
        // SFD-Magic "SplineFontDB:" sein, sonst wird die Datei abgelehnt.
        string text;
        string[] lines;
        try
        {
            text = Encoding.Latin1.GetString(bytes);
        }
        catch (Exception ex) when (ex is DecoderFallbackException or ArgumentException)
        {
            throw new InvalidDataException("SFD-Bytes nicht dekodierbar.", ex);
        }
        // The text is split on '\n' only, and each line has its trailing '\r' removed later, so LF
        // and CRLF files parse the same way. Because of the TrimStart, leading whitespace before
        // the magic is accepted.
        lines = text.Split('\n');
        if (lines.Length == 0 || !lines[0].TrimStart().StartsWith("SplineFontDB:", StringComparison.Ordinal))
        {
            throw new InvalidDataException("Kein SFD (keine 'SplineFontDB:'-Kopfzeile).");
        }

        var inv = CultureInfo.InvariantCulture;
        // Numbers use the invariant culture, so "1.5" reads as 1.5. Any token that cannot be
        // parsed becomes 0 instead of raising an error, so "abc" gives 0.
        double ParseNum(string s) => double.TryParse(s.Trim(), NumberStyles.Float, inv, out double v) ? v : 0;

        // --- header metadata (all optional, defaults below) ---
        string fontName = string.Empty, familyName = string.Empty, fullName = string.Empty;
        // These defaults are kept for any header key the file leaves out.
        string weight = "Regular", version = "001.000";
        double italicAngle = 0, unitsPerEm = 1000, ascent = 800, descent = 200;

        // `i` is declared outside the loop so the glyph loop below starts on the line after
        // "BeginChars:". If that line never appears, `i` ends at lines.Length and no glyphs are
        // read.
        int i = 0;
        for (; i < lines.Length; i++)
        {
            string ln = lines[i].TrimEnd('\r');
            if (ln.StartsWith("BeginChars:", StringComparison.Ordinal))
            {
                i++;
                break;
            }

            // Keys are split at the first colon, and unknown keys are ignored. A line without a
            // colon yields an empty key, which matches no case. If a key is repeated, the last
            // value wins.
            var (key, value) = SplitKeyValue(ln);
            switch (key)
            {
                case "FontName": fontName = value; break;
                case "FamilyName": familyName = value; break;
                case "FullName": fullName = value; break;
                case "Weight": weight = value; break;
                case "Version": version = value; break;
                case "ItalicAngle": italicAngle = ParseNum(value); break;
                case "UnitsPerEm": unitsPerEm = ParseNum(value); break;
                case "Ascent": ascent = ParseNum(value); break;
                case "Descent": descent = ParseNum(value); break;
            }
        }

        // --- glyphs ---
        var glyphs = new List<SfdGlyph>();
        // Lines between glyph blocks that do not start with "StartChar:" are skipped. The loop
        // stops at "EndChars" or at the end of the input.
        while (i < lines.Length)
        {
            string ln = lines[i].TrimEnd('\r');
            if (ln.StartsWith("EndChars", StringComparison.Ordinal))
            {
                i++;
                break;
            }

            if (!ln.StartsWith("StartChar:", StringComparison.Ordinal))
            {
                i++;
                continue;
            }

            var name = ln["StartChar:".Length..].Trim();
            i++;
            // The encoding stays -1 when the glyph has no "Encoding:" line or its first token is
            // not an integer.
            int encoding = -1;
            double width = 0;
            var contours = new List<UfoContour>();
            List<UfoPoint>? current = null;
            bool inSplineSet = false;

            // If "EndChar" is missing, this loop consumes the rest of the file, and the glyph is
            // still added at the end.
            for (; i < lines.Length; i++)
            {
                string gline = lines[i].TrimEnd('\r');
                if (gline.StartsWith("EndChar", StringComparison.Ordinal))
                {
                    i++;
                    break;
                }

                if (gline.StartsWith("Encoding:", StringComparison.Ordinal))
                {
                    // Only the first number is used, so "Encoding: 65 65 0" gives 65.
                    string[] ep = gline["Encoding:".Length..].Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
                    if (ep.Length >= 1 && int.TryParse(ep[0], NumberStyles.Integer, inv, out int enc))
                    {
                        encoding = enc;
                    }
                }
                else if (gline.StartsWith("Width:", StringComparison.Ordinal))
                {
                    width = ParseNum(gline["Width:".Length..]);
                }
                else if (gline.StartsWith("SplineSet", StringComparison.Ordinal))
                {
                    inSplineSet = true;
                    current = null;
                }
                else if (gline.StartsWith("EndSplineSet", StringComparison.Ordinal))
                {
                    inSplineSet = false;
                    // The open contour is flushed here, so the last contour of a spline set is
                    // kept even without a later "m".
                    if (current is { Count: > 0 })
                    {
                        contours.Add(new UfoContour(current));
                    }
                    current = null;
                }
                else if (inSplineSet)
                {
                    string t = gline.Trim();
                    if (t.Length == 0)
                    {
                        continue;
                    }

                    // Lines with fewer than two tokens carry no coordinate and are ignored.
                    string[] parts = t.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                    if (parts.Length < 2)
                    {
                        continue;
                    }
                    double x = ParseNum(parts[0]);
                    double y = ParseNum(parts[1]);
                    // Eine Kurvenzeile trägt drei Koordinatenpaare vor dem 'c': zwei Kontrollpunkte und den Endpunkt.
                    if (parts.Length >= 7 && parts[6] == "c")
                    {
                        // For example, "10 20 30 40 50 60 c 0" adds off-curve (10,20), off-curve
                        // (30,40) and curve (50,60). If this is the first point, it also opens a
                        // contour.
                        current ??= new List<UfoPoint>();
                        current.Add(new UfoPoint(x, y, UfoPointType.OffCurve, false));
                        current.Add(new UfoPoint(ParseNum(parts[2]), ParseNum(parts[3]), UfoPointType.OffCurve, false));
                        current.Add(new UfoPoint(ParseNum(parts[4]), ParseNum(parts[5]), UfoPointType.Curve, false));
                        continue;
                    }
                    // Das dritte Token gibt den Punkttyp an; 'm' beginnt eine neue Kontur.
                    UfoPointType type = parts.Length >= 3 ? parts[2] switch
                    {
                        "m" => UfoPointType.Move,
                        "l" => UfoPointType.Line,
                        "c" => UfoPointType.Curve,
                        _ => UfoPointType.OffCurve
                    } : UfoPointType.OffCurve;

                    // Each "m" closes the contour collected so far, as long as it is non-empty,
                    // and starts a new one. So "0 0 m", "100 0 l", "0 50 m" produce two contours.
                    if (type == UfoPointType.Move)
                    {
                        if (current != null && current.Count > 0)
                        {
                            contours.Add(new UfoContour(current));
                        }
                        current = new List<UfoPoint>();
                    }
                    // A point that arrives before any "m" implicitly opens a contour.
                    current ??= new List<UfoPoint>();
                    current.Add(new UfoPoint(x, y, type, false));
                }
            }

            // A glyph is added even when it has no contours and no width line. In that case it has
            // zero width and -1 encoding.
            glyphs.Add(new SfdGlyph(name, encoding, width, contours));
        }

        return new SfdFont(fontName, familyName, fullName, weight, version,
            italicAngle, unitsPerEm, ascent, descent, glyphs);
    }

    /// <summary>
    /// The line is split at the first colon only, so "FontName: A:B" gives ("FontName", "A:B").
    /// Both halves are trimmed.
    /// </summary>
    private static (string Key, string Value) SplitKeyValue(string line)
    {
        int colon = line.IndexOf(':');
        return colon < 0 ? (string.Empty, string.Empty) : (line[..colon].Trim(), line[(colon + 1)..].Trim());
    }
}
