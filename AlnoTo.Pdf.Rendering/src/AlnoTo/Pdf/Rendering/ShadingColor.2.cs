using AlnoTo.Pdf.Objects;
using AlnoTo.Pdf.Structure;

namespace AlnoTo.Pdf.Rendering;

/// <summary>
/// Device colour spaces a shading's colour components are driven into — gray, RGB and
/// CMYK. ICC-based spaces are folded into the same three by their component count in
/// <see cref="ShadingColor.ReadKind"/>; Lab and CalRGB are read as RGB, CalGray as gray.
/// Separation, DeviceN, Indexed and other families are declined outright rather than
/// painted wrongly.
/// </summary>
public enum ShadingColorKind
{
    /// <summary>1 component: gray.</summary>
    Gray,

    /// <summary>3 components: RGB.</summary>
    Rgb,

    /// <summary>4 components: CMYK.</summary>
    Cmyk,
}

/// <summary>
/// Maps a shading's /Function outputs or mesh-vertex colour components to an sRGB byte
/// triple. Both the axial/radial sampler and the mesh sampler drive their shading's
/// colour components through the same shading /ColorSpace, so the device-space
/// conversion lives here once rather than in each sampler.
/// </summary>
public static class ShadingColor
{
    /// <summary>
    /// Component count per device colour space — the count a shading's
    /// <see cref="PdfFunction"/> must emit or a mesh sampler's components must hold.
    /// </summary>
    public static int Components(ShadingColorKind kind) => kind switch
    {
        ShadingColorKind.Gray => 1,
        ShadingColorKind.Rgb => 3,
        _ => 4,
    };

    /// <summary>
    /// Converts <paramref name="comps"/> (one per <see cref="Components"/>) to an 8-bit
    /// sRGB triple by naive colour-space conversion. Components are clamped into [0,1]
    /// (non-finite values count as 0); too few components yield black.
    /// </summary>
    public static (byte R, byte G, byte B) ToRgb(ShadingColorKind kind, IReadOnlyList<double> comps)
    {
        switch (kind)
        {
            case ShadingColorKind.Gray:
            {
                // R = G = B = Gray.
                var g = Channel(comps.Count > 0 ? comps[0] : 0.0);
                // An empty component list gives 0, which is black.
                return (g, g, g);
            }

            case ShadingColorKind.Rgb:
            {
                if (comps.Count < 3)
                {
                    return (0, 0, 0);
                }
                return (Channel(comps[0]), Channel(comps[1]), Channel(comps[2]));
            }

            default:
            {
                if (comps.Count < 4)
                {
                    return (0, 0, 0);
                }
                // This is a naive conversion that uses no colour profile. For example, C = 0.5
                // with K = 0.2 gives R = 0.5 × 0.8 = 0.4, which becomes 102.
                var c = Clamp01(comps[0]);
                var m = Clamp01(comps[1]);
                var y = Clamp01(comps[2]);
                var k = Clamp01(comps[3]);
                return (
                    Channel((1 - c) * (1 - k)),
                    Channel((1 - m) * (1 - k)),
                    Channel((1 - y) * (1 - k)));
            }
        }
    }

    /// <summary>
    /// Reads the device colour space out of a raw /ColorSpace entry: a bare device or
    /// abbreviated name, /CalGray, /CalRGB or /Lab, or an /ICCBased stream with /N 1/3/4.
    /// /Alternate beneath /ICCBased is not consulted — /N alone determines how the
    /// shading's /Function outputs reach RGB. Anything else returns null, leaving the
    /// area unfilled.
    /// </summary>
    public static ShadingColorKind? ReadKind(ObjectResolver resolver, PdfObject? raw)
    {
        var resolved = resolver.Resolve(raw);

        if (resolved is PdfName name)
        {
            // G, RGB and CMYK are the abbreviated names used in inline images. CalGray, CalRGB and
            // Lab are read as if their components were device values.
            return name.Value switch
            {
                "DeviceGray" or "G" or "CalGray" => ShadingColorKind.Gray,
                "DeviceRGB" or "RGB" or "Lab" or "CalRGB" => ShadingColorKind.Rgb,
                "DeviceCMYK" or "CMYK" => ShadingColorKind.Cmyk,
                _ => null,
            };
        }

        if (resolved is PdfArray array && array.Count >= 1)
        {
            if (resolver.Resolve(array[0]) is PdfName family)
            {
                // For /ICCBased, only /N decides the kind. When the second element is not a
                // stream, the family test below finds no match and returns null.
                if (family.Value == "ICCBased" && array.Count >= 2
                    && resolver.Resolve(array[1]) is PdfStream iccStream)
                {
                    return ToInt(resolver.Resolve(iccStream.Dictionary["N"])) switch
                    {
                        1 => ShadingColorKind.Gray,
                        3 => ShadingColorKind.Rgb,
                        4 => ShadingColorKind.Cmyk,
                        _ => null,
                    };
                }

                return family.Value switch
                {
                    "CalGray" => ShadingColorKind.Gray,
                    "CalRGB" or "Lab" => ShadingColorKind.Rgb,
                    _ => null,
                };
            }
        }

        return null;
    }

    private static byte Channel(double value)
    {
        // Math.Round rounds to even by default. For example, 0.5 × 255 = 127.5 becomes 128.
        return (byte)Math.Clamp(Math.Round(Clamp01(value) * 255.0), 0, 255);
    }

    private static double Clamp01(double value)
    {
        // NaN and infinities from a function evaluate to 0 instead of reaching the byte
        // conversion.
        if (!double.IsFinite(value))
        {
            return 0;
        }

        return Math.Clamp(value, 0, 1);
    }

    private static int? ToInt(PdfObject? o) => o switch
    {
        PdfInteger i => (int)i.Value,
        PdfReal r => (int)r.Value,
        _ => null,
    };

}
