/*
 * Turns DrawingML colour elements into six-digit hex strings and related values. ReadColor and
 * ReadAlpha look for the first child of a colour-list element whose local name is in
 * ColorElements. ResolveColorElement picks a base colour by that name: literal hex, a scheme
 * lookup, the preset table, percentage RGB or HSL. It then passes that colour through
 * ApplyColorModifiers, which walks the element's children in document order. The colour maths
 * works on doubles from zero to one: ToRgb and HexString convert to and from hex, Decode and
 * Encode move between sRGB and linear light, and RgbToHsl and HslToRgb handle luminance changes.
 * The class keeps no state beyond its two tables, which are only read after initialisation.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml.Linq;

namespace AlnoTo.Layout.Office.DrawingMl;

/// <summary>
/// Resolves DrawingML colour definitions and colour transforms.
/// </summary>
public static class DrawingMlColors
{
    /// <summary>
    /// Membership set for the six colour-choice element names; only IndexOf is used on it, so the
    /// order of entries has no effect.
    /// </summary>
    private static readonly string[] ColorElements = [StringTable.jT(), StringTable.jt(), StringTable.NX(), StringTable.Nx(), StringTable.NY(), StringTable.Ny()];
    /// <summary>
    /// Maps preset names to hex strings for the preset branch of ResolveColorElement; lookups
    /// ignore case, and several names share one value.
    /// </summary>
    private static readonly Dictionary<string, string> RgbPreset = new(StringComparer.OrdinalIgnoreCase)
    {
        [StringTable.nH()] = StringTable.cE(), [StringTable.nh()] = StringTable.cd(), [StringTable.nI()] = StringTable.ni(), [StringTable.nJ()] = StringTable.nj(),
        [StringTable.nK()] = StringTable.nk(), [StringTable.nL()] = StringTable.nl(), [StringTable.nM()] = StringTable.nm(), [StringTable.nN()] = StringTable.nn(),
        [StringTable.nO()] = StringTable.nn(), [StringTable.no()] = StringTable.nP(), [StringTable.np()] = StringTable.nP(), [StringTable.nQ()] = StringTable.nq(),
        [StringTable.nR()] = StringTable.nq(), [StringTable.nr()] = StringTable.nS(), [StringTable.ns()] = StringTable.nT(), [StringTable.nt()] = StringTable.nU(),
        [StringTable.nu()] = StringTable.nV(), [StringTable.nv()] = StringTable.nW(), [StringTable.nw()] = StringTable.nX(), [StringTable.nx()] = StringTable.nY(),
        [StringTable.ny()] = StringTable.nZ(), [StringTable.nz()] = StringTable.OA(), [StringTable.Oa()] = StringTable.OB(), [StringTable.Ob()] = StringTable.OC(),
        [StringTable.Oc()] = StringTable.OD()
    };
    /// <summary>
    /// Reads the first colour choice from a colour-list element.
    /// </summary>
    /// <param name="parent">The colour-list element.</param>
    /// <param name="scheme">The colour scheme.</param>
    /// <returns>The hex string if one can be resolved; otherwise, <see langword="null"/>.</returns>
    public static string? ReadColor(System.Xml.Linq.XElement parent, DrawingMlColorScheme? scheme)
    {
        if (parent == null)
        {
            return null;
        }
        // Only the first child whose local name is a colour choice counts; if it fails to resolve,
        // the result is null and later siblings are not tried. Namespaces are ignored because only
        // local names are compared.
        foreach (XElement child in parent.Elements())
        {
            if (Array.IndexOf(ColorElements, child.Name.LocalName) >= 0)
            {
                return ResolveColorElement(child, scheme);
            }
        }
        return null;
    }
    /// <summary>
    /// Reads a colour-map scheme reference and its modifiers.
    /// </summary>
    /// <param name="parent">The colour-list element.</param>
    /// <returns>The scheme name and modifiers; otherwise, <see langword="null"/>.</returns>
    public static (string Name, IReadOnlyList<DrawingMlColorModifier> Modifiers)? ReadSchemeReference(System.Xml.Linq.XElement parent)
    {
        if (parent == null)
        {
            return null;
        }
        foreach (XElement child in parent.Elements())
        {
            if (Array.IndexOf(ColorElements, child.Name.LocalName) >= 0)
            {
                // Any colour choice other than the kind ResolveColorElement resolves through the
                // scheme means there is no scheme reference to report.
                if (child.Name.LocalName != StringTable.jt())
                {
                    return null;
                }
                string? name = Attr(child, StringTable.Cb());
                // Attr returns an empty string for a missing attribute, so the length test is what
                // rejects an absent name.
                if (name == null || name.Length <= 0)
                {
                    return null;
                }
                List<DrawingMlColorModifier> modifiers = [];
                foreach (XElement modifier in child.Elements())
                {
                    // Children named by StringTable.Nu() are skipped; every other child is kept in
                    // document order with its StringTable.Cb() attribute, which is an empty string
                    // when absent.
                    if (modifier.Name.LocalName != StringTable.Nu())
                    {
                        modifiers.Add(new DrawingMlColorModifier(modifier.Name.LocalName, Attr(modifier, StringTable.Cb())));
                    }
                }
                return (name, modifiers);
            }
        }
        return null;
    }
    /// <summary>
    /// Reads a colour element's effective alpha in the range zero to one.
    /// </summary>
    /// <param name="parent">The colour-list element.</param>
    /// <returns>The effective alpha.</returns>
    public static double ReadAlpha(System.Xml.Linq.XElement parent)
    {
        if (parent == null)
        {
            return 1;
        }
        foreach (XElement child in parent.Elements())
        {
            if (Array.IndexOf(ColorElements, child.Name.LocalName) >= 0)
            {
                // Alpha starts fully opaque, and each transform with a parsable value is applied
                // in document order: the first name sets it, the second scales it, the third adds
                // to it, and other names leave it alone. Example: set 50000 then scale 50000 gives
                // 0.5, then 0.25.
                double alpha = 1;
                foreach (XElement transform in child.Elements())
                {
                    if (TryPercentage(Attr(transform, StringTable.Cb()), out double value))
                    {
                        alpha = transform.Name.LocalName switch
                        {
                            var s when s == StringTable.NV() => value,
                            var s when s == StringTable.Nv() => alpha * value,
                            var s when s == StringTable.NW() => alpha + value,
                            _ => alpha
                        };
                    }
                }
                // A non-finite result falls back to opaque before clamping, and an add of 80000 to
                // 0.5 gives 1 rather than 1.3.
                return Math.Clamp(double.IsFinite(alpha) ? alpha : 1, 0, 1);
            }
        }
        return 1;
    }
    /// <summary>
    /// Resolves a colour element to a six-digit uppercase hex string.
    /// </summary>
    /// <param name="color">The colour element.</param>
    /// <param name="scheme">The colour scheme for theme references.</param>
    /// <returns>The hex string if resolved; otherwise, <see langword="null"/>.</returns>
    public static string? ResolveColorElement(System.Xml.Linq.XElement color, DrawingMlColorScheme? scheme)
    {
        // A null element is an argument error here, unlike the readers above, which return
        // defaults.
        ArgumentNullException.ThrowIfNull(color, nameof(color));
        // Picks the base colour by element name. The first branch validates a literal hex
        // attribute, and the second validates whatever the scheme resolves. The third prefers a
        // hex attribute and otherwise maps a fixed set of names onto two preset values. The fourth
        // looks up RgbPreset, where an absent name is an empty string and misses. The last two
        // build the colour from percentage RGB or from HSL.
        string? hex = color.Name.LocalName switch
        {
            var s when s == StringTable.jT() => HexString(Attr(color, StringTable.Cb())),
            var s when s == StringTable.jt() => scheme?.Resolve(Attr(color, StringTable.Cb())) is { } resolved ? HexString(resolved) : null,
            var s when s == StringTable.NX() => HexString(Attr(color, StringTable.NZ())) ?? Attr(color, StringTable.Cb()) switch
            {
                var v when v == StringTable.Nz() || v == StringTable.nA() || v == StringTable.na() || v == StringTable.nB() => StringTable.cE(),
                var v when v == StringTable.nb() || v == StringTable.nC() || v == StringTable.nc() => StringTable.cd(),
                _ => null
            },
            var s when s == StringTable.Nx() => RgbPreset.TryGetValue(Attr(color, StringTable.Cb())!, out string? preset) ? preset : null,
            var s when s == StringTable.NY() => HexString(Attr(color, StringTable.bn()), Attr(color, StringTable.nD()), Attr(color, StringTable.CU())),
            var s when s == StringTable.Ny() => HslString(Attr(color, StringTable.nd()), Attr(color, StringTable.nE()), Attr(color, StringTable.ne())),
            _ => null
        };
        // Modifiers run only when a base colour was found; a null base stays null.
        return hex == null ? null : ApplyColorModifiers(hex, color);
    }
    /// <summary>
    /// Converts an hex colour to a tuple of three components in the range zero to one.
    /// </summary>
    /// <param name="hex">The hex string.</param>
    /// <returns>A read-only list of RGB components; otherwise, <see langword="null"/>.</returns>
    public static IReadOnlyList<double>? ToRgb(string? hex)
    {
        // Invalid input yields null; valid input such as FF8000 becomes 1, 128/255 (about 0.502)
        // and 0.
        string? normalized = HexString(hex);
        return normalized == null
            ? null
            :
            [
                int.Parse(normalized.AsSpan(0, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture) / 255.0,
                int.Parse(normalized.AsSpan(2, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture) / 255.0,
                int.Parse(normalized.AsSpan(4, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture) / 255.0
            ];
    }
    private static string? HexString(string? hex)
    {
        // Accepts exactly six ASCII hex digits in either case and returns them uppercased;
        // anything else, including a leading '#', gives null.
        if (hex == null || hex.Length != 6)
        {
            return null;
        }
        foreach (char character in hex)
        {
            if (!char.IsAsciiHexDigit(character))
            {
                return null;
            }
        }
        return hex.ToUpperInvariant();
    }
    private static string ApplyColorModifiers(string hex, XElement element)
    {
        IReadOnlyList<double> components = ToRgb(hex)!;
        double red = components[0], green = components[1], blue = components[2];
        // Children are applied in document order to the running colour, so later modifiers see the
        // result of earlier ones; children with other names or no parsable StringTable.Cb() value
        // leave the colour unchanged.
        foreach (XElement modifier in element.Elements())
        {
            if (!TryPercentage(Attr(modifier, StringTable.Cb()), out double value))
            {
                continue;
            }
            switch (modifier.Name.LocalName)
            {
                // Blends each channel toward one in linear light: with value 0.25, a linear 0.2
                // becomes 1 - 0.8 * 0.25 = 0.8 before re-encoding to sRGB.
                case var s when s == StringTable.nF():
                    red = Encode(1 - (1 - Decode(red)) * value);
                    green = Encode(1 - (1 - Decode(green)) * value);
                    blue = Encode(1 - (1 - Decode(blue)) * value);
                    break;
                // Scales each channel in linear light, so value 0.5 halves the light rather than
                // the stored sRGB number.
                case var s when s == StringTable.nf():
                    red = Encode(Decode(red) * value);
                    green = Encode(Decode(green) * value);
                    blue = Encode(Decode(blue) * value);
                    break;
                // Both names work on HSL luminance: the first multiplies it and the second adds to
                // it. Luminance is then clamped to zero to one, while hue and saturation are kept.
                case var s when s == StringTable.nG() || s == StringTable.ng():
                    (double hue, double sat, double lum) = RgbToHsl(red, green, blue);
                    lum = modifier.Name.LocalName == StringTable.nG() ? lum * value : lum + value;
                    (red, green, blue) = HslToRgb(hue, sat, Math.Clamp(lum, 0, 1));
                    break;
            }
        }
        // Channels are clamped and rounded to bytes only here, after all modifiers.
        return HexString(red, green, blue);
    }
    private static double Decode(double component)
    {
        // Converts an sRGB channel to linear light with the standard sRGB curve after treating
        // non-finite input as 0 and clamping; for example, 0.5 gives about 0.214.
        component = Math.Clamp(double.IsFinite(component) ? component : 0, 0, 1);
        return component <= 0.04045 ? component / 12.92 : Math.Pow((component + 0.055) / 1.055, 2.4);
    }
    private static double Encode(double component)
    {
        // Inverse of Decode: a linear 0.214 returns to about 0.5, and values at or below 0.0031308
        // use the straight-line segment.
        component = Math.Clamp(double.IsFinite(component) ? component : 0, 0, 1);
        return component <= 0.0031308 ? component * 12.92 : 1.055 * Math.Pow(component, 1.0 / 2.4) - 0.055;
    }
    /// <summary>
    /// Reads a value scaled by 100000, so 50000 becomes 0.5; empty, non-numeric, infinite or NaN
    /// input fails with fraction 0.
    /// </summary>
    private static bool TryPercentage(string? value, out double fraction)
    {
        if (double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out double parsed) && double.IsFinite(parsed))
        {
            fraction = parsed / 100_000.0;
            return true;
        }
        fraction = 0;
        return false;
    }
    private static string? HexString(string? r, string? g, string? b)
    {
        // All three channels must parse; values are not clamped here because ToByte clamps them
        // later.
        return TryPercentage(r, out double red) && TryPercentage(g, out double green) && TryPercentage(b, out double blue)
            ? HexString(red, green, blue)
            : null;
    }
    private static string? HslString(string? h, string? s, string? l)
    {
        // The hue is read as a plain number, not a percentage, and the division by 60000 and then
        // by 360 turns it into a fraction of a turn, so 7200000 becomes one third. Saturation and
        // luminance are percentages clamped to zero to one.
        if (!double.TryParse(h, NumberStyles.Float, CultureInfo.InvariantCulture, out double rawHue) ||
            !TryPercentage(s, out double sat) ||
            !TryPercentage(l, out double lum) ||
            !double.IsFinite(rawHue))
        {
            return null;
        }
        (double red, double green, double blue) = HslToRgb(rawHue / 60_000 / 360, Math.Clamp(sat, 0, 1), Math.Clamp(lum, 0, 1));
        return HexString(red, green, blue);
    }
    /// <summary>
    /// Converts RGB components in the range zero to one to an uppercase hex string.
    /// </summary>
    /// <param name="components">The RGB components.</param>
    /// <returns>The hex string if one can be produced; otherwise, <see langword="null"/>.</returns>
    public static string? HexFor(IReadOnlyList<double>? components)
    {
        if (components == null || components.Count <= 0)
        {
            return null;
        }
        // Four or more components are treated as cyan, magenta, yellow and key, with each channel
        // computed as (1 - c) * (1 - k); three are RGB, and one or two give a grey from the first.
        // Example: 0, 1, 1, 0.5 gives 0.5, 0, 0, which becomes bytes 128, 0, 0.
        return components.Count switch
        {
            >= 4 => HexString((1 - components[0]) * (1 - components[3]), (1 - components[1]) * (1 - components[3]), (1 - components[2]) * (1 - components[3])),
            3 => HexString(components[0], components[1], components[2]),
            _ => HexString(components[0], components[0], components[0])
        };
    }
    private static string HexString(double red, double green, double blue) =>
        string.Concat(
            ToByte(red).ToString(StringTable.cg(), CultureInfo.InvariantCulture),
            ToByte(green).ToString(StringTable.cg(), CultureInfo.InvariantCulture),
            ToByte(blue).ToString(StringTable.cg(), CultureInfo.InvariantCulture));
    /// <summary>
    /// Non-finite values become 0 and the range is clamped before scaling; Math.Round rounds halves
    /// to even by default, so 0.5 gives 127.5 and then 128.
    /// </summary>
    private static int ToByte(double value) => (int)Math.Round(Math.Clamp(double.IsFinite(value) ? value : 0, 0, 1) * 255);
    /// <summary>
    /// Returns hue as a fraction of a turn rather than in degrees, with saturation and luminance
    /// from zero to one.
    /// </summary>
    private static (double H, double S, double L) RgbToHsl(double red, double green, double blue)
    {
        double max = Math.Max(red, Math.Max(green, blue)), min = Math.Min(red, Math.Min(green, blue)), lum = (max + min) / 2;
        // Near-grey colours get hue and saturation zero, which also avoids dividing by a zero
        // delta.
        if (max - min < 1e-12)
        {
            return (0, 0, lum);
        }
        double delta = max - min, sat = lum > 0.5 ? delta / (2 - max - min) : delta / (max + min);
        // The hue sector comes from the largest channel; adding 6 when green is below blue keeps
        // the red sector non-negative, so (1, 0, 0.5) gives -0.5 + 6 = 5.5, or 5.5 / 6 of a turn.
        double hue = max == red ? (green - blue) / delta + (green < blue ? 6 : 0) : max == green ? (blue - red) / delta + 2 : (red - green) / delta + 4;
        return (hue / 6, sat, lum);
    }
    private static (double R, double G, double B) HslToRgb(double hue, double sat, double lum)
    {
        // Zero saturation is grey: every channel equals the luminance.
        if (sat < 1e-12)
        {
            return (lum, lum, lum);
        }
        // q and p are the upper and lower channel bounds, and the three channels sample the hue a
        // third of a turn apart. Example: hue 0, saturation 1 and luminance 0.5 give q 1, p 0 and
        // channels 1, 0, 0.
        double q = lum < 0.5 ? lum * (1 + sat) : lum + sat - lum * sat, p = 2 * lum - q;
        return (
            HueChannel(p, q, hue + 1.0 / 3),
            HueChannel(p, q, hue),
            HueChannel(p, q, hue - 1.0 / 3));
    }
    private static double HueChannel(double p, double q, double t)
    {
        // Wraps t into zero to one, so -1/3 becomes 2/3, which keeps the blue sample valid for hue
        // 0.
        t -= Math.Floor(t);
        // Piecewise ramp: rises from p to q over the first sixth, holds q until one half, falls
        // back to p by two thirds, then stays at p.
        return t < 1.0 / 6 ? p + (q - p) * 6 * t : t < 0.5 ? q : t < 2.0 / 3 ? p + (q - p) * (2.0 / 3 - t) * 6 : p;
    }
    /// <summary>
    /// Gets an attribute value by local name, returning an empty string if it is absent.
    /// </summary>
    /// <param name="element">The element.</param>
    /// <param name="localName">The attribute local name.</param>
    /// <returns>The attribute value, or an empty string if the attribute is absent.</returns>
    public static string? Attr(System.Xml.Linq.XElement? element, string localName)
    {
        // Despite the nullable return type, a null element or a missing attribute gives an empty
        // string, never null; callers detect absence through parse failure or length checks.
        if (element == null)
        {
            return string.Empty;
        }
        // Matches by local name only, so a namespaced attribute also matches; the first match in
        // attribute order wins.
        foreach (XAttribute attribute in element.Attributes())
        {
            if (attribute.Name.LocalName == localName)
            {
                return attribute.Value;
            }
        }
        return string.Empty;
    }
}
