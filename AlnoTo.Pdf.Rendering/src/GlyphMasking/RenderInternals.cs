/*
 * Two internal contracts: one converts a two-value color to an RGB byte triple and reports whether
 * it succeeded, and the other looks up named forms, patterns and soft masks.
 */
using AlnoTo.Pdf.Content;
using AlnoTo.Pdf.Rendering;

namespace GlyphMasking;

internal interface IRgbConverter
{
    bool ConvertToRgb(double first, double second, out (byte, byte, byte) rgb);
}

internal interface IMaskResolver
{
    FormXObject? FindNamedResource(string name);
    void Reset();
    bool HasResource(string name);
    TextState? FindPattern(string name);
    bool TryGetSoftMask(string name, TextMatrix textMatrix, out DisplaySoftMask mask);
}
