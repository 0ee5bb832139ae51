/*
 * Holds a refinement region's size, template, reference offset and Tpgron flag as an immutable
 * record.
 */
namespace AlnoTo.Imaging;

public sealed record Jbig2RefinementRegionParameters(int Width, int Height, int Template, int ReferenceDx, int ReferenceDy, bool Tpgron);
