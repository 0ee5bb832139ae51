namespace AlnoTo.Imaging;

/// <summary>
/// JPEG 2000 part 1, Annex B — the subband rectangles of a dyadic decomposition:
/// the extent of each resolution (eq. B-14) and the offset of each subband rectangle,
/// (u0,v0)–(u1,v1) (eq. B-15). Resolution 0 has only the LL band.
/// </summary>
public static class Jpeg2000Geometry
{
	/// <summary>
	/// The extent of resolution level <paramref name="r"/> along one axis: the size of the tile component
	/// after `nLL − r` decompositions — `⌈size/2^(nLL−r)⌉` (eq. B-14). Resolution 0 is the LL band; for <paramref name="r"/> ≥ 1 the axis is cut into
	/// the low‑pass and high‑pass parts at the position <see cref="ResolutionSize"/>(<paramref name="size"/>, <paramref name="levels"/>, <paramref name="r"/> − 1).
	/// </summary>
	/// <remarks>
	/// The ceiling's exponent is `nLL` minus the resolution level (eq. B-14).
	/// </remarks>
	/// <param name="size">The size of the tile component, in the dimension.</param>
	/// <param name="levels">The number of decomposition levels (nLL).</param>
	/// <param name="r">The resolution level (0 = the LL band).</param>
	/// <returns>The extent of the resolution, in the dimension.</returns>
	public static int ResolutionSize(int size, int levels, int r) =>
		(size + (1 << (levels - r)) - 1) >> (levels - r);

	/// <summary>The subband rectangles (eq. B-15) of a <paramref name="width"/>×<paramref name="height"/> image — resolution 0 first, and then the high-pass bands (HL, LH, HH) of resolution 1, ….</summary>
	/// <param name="width">The width of the image.</param>
	/// <param name="height">The height of the image.</param>
	/// <param name="levels">The number of decomposition levels (nLL).</param>
	public static IReadOnlyList<Jpeg2000Band> Subbands(int width, int height, int levels)
	{
		if (width <= 0 || height <= 0)
			throw new ArgumentOutOfRangeException(nameof(width));
		if (levels < 0)
			throw new ArgumentOutOfRangeException(nameof(levels));

		// Resolution 0 holds only LL; with zero levels it covers the whole image and the loop adds
		// nothing.
		var bands = new List<Jpeg2000Band>
		{
			new(0, Jpeg2000Subband.LL, 0, 0,
				ResolutionSize(width, levels, 0), ResolutionSize(height, levels, 0)),
		};
		for (var r = 1; r <= levels; r++)
		{
			// The high-pass bands start where the previous resolution's extent ends. For example,
			// width 9 with two levels gives extents 3, 5 and 9, so at r = 1 HL starts at x = 3
			// with width 2.
			var u0 = ResolutionSize(width, levels, r - 1);
			var v0 = ResolutionSize(height, levels, r - 1);
			var u1 = ResolutionSize(width, levels, r);
			var v1 = ResolutionSize(height, levels, r);
			var w = u1 - u0;
			var h = v1 - v0;
			// HL spans the low-pass rows (height v0) and LH the low-pass columns (width u0); HH
			// takes both high-pass parts.
			bands.Add(new(r, Jpeg2000Subband.HL, u0, 0, w, v0));
			bands.Add(new(r, Jpeg2000Subband.LH, 0, v0, u0, h));
			bands.Add(new(r, Jpeg2000Subband.HH, u0, v0, w, h));
		}

		return bands;
	}
}
