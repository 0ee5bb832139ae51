/*
 * Maps a shading colour-space entry to one of three colour kinds, gives the component count for a
 * kind, and converts component vectors to 8-bit RGB. ReadKind resolves the entry and compares a
 * name, or the first element of an array, against fixed table strings; for one array form it
 * decides by a component count read from a stream. ToRgb clamps each component to [0, 1], with
 * non-finite values counting as 0, and scales to bytes with rounding. A vector too short for its
 * kind yields black, and gray input takes 0 when empty.
 */
using System;
using System.Collections.Generic;
using AlnoTo.Pdf.Objects;
using AlnoTo.Pdf.Structure;
using Strings;

namespace AlnoTo.Pdf.Rendering;

/// <remarks>
/// Hilfsgrößen für den Schattierungsfarbton: Komponentenzahl, Umrechnung nach sRGB
/// und Bestimmung der Farbart aus dem <c>/ColorSpace</c>-Eintrag.
/// </remarks>
public static class ShadingColor
{

    /// <summary>Anzahl der Komponenten der Farbart.</summary>
    public static int Components(ShadingColorKind kind)
        => kind switch
        {
            ShadingColorKind.Gray => 1,
            ShadingColorKind.Rgb => 3,
            _ => 4,
        };

    /// <summary>Komponentenvektor der Farbart → sRGB.</summary>
    public static (byte R, byte G, byte B) ToRgb(ShadingColorKind kind,
        IReadOnlyList<double> comps)
    {
        // Every kind other than Gray and Rgb is handled as four-component CMYK, matching
        // Components.
        switch (kind)
        {
            case ShadingColorKind.Gray:
                // An empty vector reads as 0, giving black.
                byte gray = Pair(comps.Count > 0 ? comps[0] : 0.0);
                return (gray, gray, gray);
            case ShadingColorKind.Rgb:
                // Fewer than three components yield black instead of an index error; extra
                // components are ignored.
                if (comps.Count < 3)
                {
                    return (0, 0, 0);
                }

                return (Pair(comps[0]), Pair(comps[1]), Pair(comps[2]));
            default:
                if (comps.Count < 4)
                {
                    return (0, 0, 0);
                }

                // Each component is clamped before the product, so out-of-range input cannot
                // produce negative or oversized channels.
                double comKa1 = Quotient(comps[0]), comKa2 = Quotient(comps[1]),
                    comKa3 = Quotient(comps[2]), comKa4 = Quotient(comps[3]);

                // Simple CMYK conversion without a profile: C = 0.2, K = 0.5 give R = 0.8 · 0.5 =
                // 0.4, that is 102, while G and B give 0.5, that is 127.5, which rounds to even as
                // 128.
                return (Pair((1.0 - comKa1) * (1.0 - comKa4)),
                        Pair((1.0 - comKa2) * (1.0 - comKa4)),
                        Pair((1.0 - comKa3) * (1.0 - comKa4)));
        }
    }

    /// <summary>Bestimmt die Farbart aus dem <c>/ColorSpace</c>-Eintrag einer Schattierung;
    /// nicht unterstützte Farbräume liefern <see langword="null"/>.</summary>
    public static ShadingColorKind? ReadKind(ObjectResolver resolver,
        PdfObject? raw)
    {
        // The entry is resolved first, so a reference to a name or array is handled like the name
        // or array itself.
        PdfObject resolved = resolver.Resolve(raw);
        switch (resolved)
        {
            case PdfName name:
            {
                string value = name.Value;
                // Names are compared by exact string equality against table entries; case and
                // spelling must match.
                if (value == StringTable.CachedString065() || value == StringTable.CachedString068()
                    || value == StringTable.CachedString067())
                {
                    return ShadingColorKind.Gray;
                }

                if (value == StringTable.CachedString069() || value == StringTable.CachedString070()
                    || value == StringTable.CachedString071() || value == StringTable.CachedString078())
                {
                    return ShadingColorKind.Rgb;
                }

                if (value == StringTable.CachedString066() || value == StringTable.CachedString072())
                {
                    return ShadingColorKind.Cmyk;
                }

                // Any other name is unsupported.
                return null;
            }
            case PdfArray { Count: >= 1 } array:
                // [/ICCBased stream] → die Komponentenzahl /N entscheidet; von den übrigen
                // Array-Farbräumen werden nur CalGray, CalRGB und Lab erkannt.
                if (resolver.Resolve(array[0]) is PdfName first)
                {
                    // If the first element matches but the second is not a stream, the checks
                    // below still run on the same first name.
                    if (first.Value == StringTable.CachedString077() && array.Count >= 2 &&
                        resolver.Resolve(array[1]) is PdfStream stream)
                    {
                        // The count is truncated if given as a real; counts other than 1, 3 and 4,
                        // or a missing count, give null.
                        return Integer(resolver.Resolve(stream.Dictionary[StringTable.CachedString081()])) switch
                        {
                            1 => ShadingColorKind.Gray,
                            3 => ShadingColorKind.Rgb,
                            4 => ShadingColorKind.Cmyk,
                            _ => null,
                        };
                    }

                    if (first.Value == StringTable.CachedString067())
                    {
                        return ShadingColorKind.Gray;
                    }

                    if (first.Value == StringTable.CachedString070() || first.Value == StringTable.CachedString078())
                    {
                        return ShadingColorKind.Rgb;
                    }

                    return null;
                }

                // An array whose first element is not a name falls through to null, as do empty
                // arrays and every other object type.
                break;
        }

        return null;
    }

    /// <summary>Skaliert eine Komponente aus [0, 1] auf ein <c>byte</c>.</summary>
    private static byte Pair(double value)
        => (byte)Math.Clamp(Math.Round(Quotient(value) * 255.0), 0, 255);

    /// <summary>Begrenzt auf [0, 1]; nicht endliche Werte werden 0.</summary>
    private static double Quotient(double value) => double.IsFinite(value)
        ? Math.Clamp(value, 0.0, 1.0)
        : 0.0;

    /// <summary>Liest eine Ganzzahl, auch aus einer Realzahl.</summary>
    private static int? Integer(PdfObject? raw) => raw switch
    {
        PdfInteger integer => (int)integer.Value,
        PdfReal real => (int)real.Value,
        _ => null,
    };
}
