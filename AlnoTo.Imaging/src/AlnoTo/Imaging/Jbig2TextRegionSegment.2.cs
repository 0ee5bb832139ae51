/*
 * Records that hold text-region parameters and a decoded region segment's info with its bitmap.
 */
namespace AlnoTo.Imaging;

public sealed record Jbig2TextRegionParameters(int Width, int Height, int NumInstances, int SymCodeLen, int RefCorner = 1, bool Transposed = false);

public sealed record Jbig2TextRegionSegmentResult(Jbig2RegionSegmentInfo RegionInfo, Jbig2Bitmap Bitmap);
