using System;
using System.Globalization;
using System.Text;
using AlnoTo.Fonts;

namespace AlnoTo.Fonts;

/// <summary>Writes the instance (<see cref="SfdFont"/>) as an
/// <c>.sfd</c> text file. Numbers are written invariant-culture.</summary>
public static class SfdWriter
{
    /// <summary>Serialize the instance → byte representation
    /// (ISO-8859-1, one byte per char).</summary>
    public static byte[] Write(SfdFont font)
    {
        ArgumentNullException.ThrowIfNull(font);
        CultureInfo inv = CultureInfo.InvariantCulture;

        var b = new StringBuilder();
        b.Append("SplineFontDB: 3.0\n");
        b.Append("FontName: ").Append(font.FontName).Append('\n');
        b.Append("FullName: ").Append(font.FullName).Append('\n');
        b.Append("FamilyName: ").Append(font.FamilyName).Append('\n');
        b.Append("Weight: ").Append(font.Weight).Append('\n');
        b.Append("Version: ").Append(font.Version).Append('\n');
        b.Append("ItalicAngle: ").Append(Num(font.ItalicAngle, inv)).Append('\n');
        // The underline values are fixed, and the reader does not read them back.
        b.Append("UnderlinePosition: -100\n");
        b.Append("UnderlineWidth: 50\n");
        b.Append("Ascent: ").Append(Num(font.Ascent, inv)).Append('\n');
        b.Append("Descent: ").Append(Num(font.Descent, inv)).Append('\n');
        b.Append("UnitsPerEm: ").Append(Num(font.UnitsPerEm, inv)).Append('\n');
        b.Append("Encoding: UnicodeFull\n");
        // 1114112 is the number of Unicode code points (0x110000), which matches UnicodeFull. The
        // glyph count follows it.
        b.Append("BeginChars: 1114112 ").Append(font.Glyphs.Count).Append('\n');

        foreach (SfdGlyph g in font.Glyphs)
        {
            b.Append("StartChar: ").Append(g.Name).Append('\n');
            // Both encoding fields carry the same value, and the reader uses only the first one.
            b.Append("Encoding: ").Append(g.Encoding).Append(' ').Append(g.Encoding).Append(" 0\n");
            b.Append("Width: ").Append(Num(g.Width, inv)).Append('\n');
            if (g.Contours.Count > 0)
            {
                b.Append("Fore\n");
                b.Append("SplineSet\n");
                foreach (UfoContour c in g.Contours)
                {
                    // The first point of each contour, when on-curve, is written as "m" so the
                    // reader starts a new contour there.
                    bool first = true;
                    foreach (UfoPoint p in c.Points)
                    {
                        b.Append(' ').Append(Num(p.X, inv)).Append(' ').Append(Num(p.Y, inv));
                        // Off-curve points get no type token. The reader maps a missing third
                        // token back to OffCurve, so point types survive a round trip.
                        string? kind = p.Type switch
                        {
                            UfoPointType.Move => "m",
                            UfoPointType.Line => "l",
                            UfoPointType.Curve => "c",
                            _ => null,  // OffCurve: keine SFD-Kennung
                        };
                        if (kind != null)
                        {
                            if (first)
                            {
                                kind = "m";
                            }
                            b.Append(' ').Append(kind).Append(" 1");
                        }
                        first = false;
                        b.Append('\n');
                    }
                }
                b.Append("EndSplineSet\n");
            }
            b.Append("EndChar\n");
        }

        b.Append("EndChars\n");
        b.Append("EndSplineFont\n");
        // ISO-8859-1 = ein Byte pro char; Namen bleiben als einzelne
        // Byte-chars erhalten, sodass das 1:1 zu bytes zurückgelesen wird (idempotent).
        return Encoding.Latin1.GetBytes(b.ToString());
    }

    /// <summary>
    /// Invariant culture keeps "." as the decimal separator whatever the thread culture is. The
    /// default format is the shortest form that round-trips, so the reader's invariant parse gets
    /// back the same double.
    /// </summary>
    private static string Num(double v, CultureInfo inv) => v.ToString(inv);
}
