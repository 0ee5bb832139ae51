/*
 * Immutable records hold drawing resources: a shading with its matrix, a group whose content bytes
 * come with their own resources, and a mask that pairs a graphics-state name with a group's
 * resource name.
 */
using System.Collections.Generic;
using AlnoTo.Imaging;
using AlnoTo.Layout.Pdf;
using AlnoTo.Layout.Svg;
using AlnoTo.Pdf.Colors;

namespace Wellavik.PDFTools.Svg
{
    internal sealed record SvgShadingPattern(string ResourceName, PdfShading Shading, SvgMatrix Matrix);

    /// <summary>
    /// Groups can contain further groups through Groups, so one group's resources form a tree of
    /// any depth.
    /// </summary>
    internal sealed record SvgTransparencyGroup(
        string ResourceName,
        string ExtGStateName,
        double Opacity,
        SvgMatrix Transform,
        byte[] Content,
        IReadOnlyList<SvgAlphaState> AlphaStates,
        IReadOnlyList<SvgShadingPattern> Patterns,
        IReadOnlyList<SvgImageResource> Images,
        IReadOnlyList<SvgTransparencyGroup> Groups,
        IReadOnlyList<SvgSoftMask> SoftMasks,
        IReadOnlyDictionary<string, AlnoTo.Fonts.StandardFont> Fonts,
        IReadOnlyList<SvgEmbeddedFont> EmbeddedFonts,
        double BBoxX0,
        double BBoxY0,
        double BBoxX1,
        double BBoxY1);

    /// <summary>
    /// The mask group is referred to only by its resource-name string, not by an object reference.
    /// </summary>
    internal sealed record SvgSoftMask(string ExtGStateName, string MaskGroupResourceName);
}
