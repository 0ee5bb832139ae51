namespace AlnoTo.Imaging;

/// <summary>
/// One subband rectangle in the tile-component (JPEG 2000, Annex B): its resolution level, its orientation,
/// its offset and its size.
/// </summary>
public sealed record Jpeg2000Band(
	int Resolution,
	Jpeg2000Subband Orientation,
	int OffsetX,
	int OffsetY,
	int Width,
	int Height);
