namespace AlnoTo.Imaging;

/// <summary>
/// JPEG 2000 part 1, B.6/B.7 — the precincts of a resolution: the band sizes `2^PPx`/`2^PPy`
/// (eq. B‑17/eq. B‑18, the resolution‑0 LL band is the whole `2^PPx`×`2^PPy`), a code block's size
/// inside one (cut at the band size), the extent a resolution covers over the tile
/// component (eq. B‑16), and the count of precincts in it.
/// </summary>
public static class Jpeg2000Precincts
{
	/// <summary>
	/// The largest precinct exponent (`PPx` and `PPy`): at most 15.
	/// </summary>
	public const int MaxExponent = 15;

	/// <summary>The size of the subband rectangles of resolution <paramref name="resolution"/> given the precinct size `2^PPx` or `2^PPy` — `2^(PP-1)`, `2^PP` in the resolution 0 alone (eq. B‑17, eq. B‑18).</summary>
	/// <param name="resolution">The resolution level.</param>
	/// <param name="exponent">The precinct exponent (`PPx`/`PPy`).</param>
	public static int BandSize(int resolution, int exponent) =>
		1 << (resolution == 0 ? exponent : Math.Max(0, exponent - 1));

	/// <summary>The code block's size inside one precinct: the nominal code block size cut at the band size <see cref="BandSize"/> (eq. B‑17, B‑18).</summary>
	/// <param name="codeBlock">The nominal code block size.</param>
	/// <param name="resolution">The resolution level.</param>
	/// <param name="exponent">The precinct exponent (`PPx`/`PPy`).</param>
	public static int CodeBlockSize(int codeBlock, int resolution, int exponent) =>
		Math.Min(codeBlock, BandSize(resolution, exponent));

	/// <summary>The extent a resolution covers (B.6, eq. B‑16): from the origin to the far edges of its subband rectangles.</summary>
	/// <param name="bands">The subband rectangles of the tile-component (<see cref="Jpeg2000Geometry.Subbands"/>).</param>
	/// <param name="resolution">The resolution level.</param>
	public static (int W, int H) ResolutionExtent(IReadOnlyList<Jpeg2000Band> bands, int resolution)
	{
		ArgumentNullException.ThrowIfNull(bands);

		var width = 0;
		var height = 0;
		foreach (var band in bands)
		{
			// Bands of other resolutions are skipped; if none match, the result is (0, 0).
			if (band.Resolution != resolution)
				continue;
			// For r ≥ 1 the HH band reaches farthest, so the extent equals the resolution's size
			// from Jpeg2000Geometry.ResolutionSize.
			width = Math.Max(width, band.OffsetX + band.Width);
			height = Math.Max(height, band.OffsetY + band.Height);
		}

		return (width, height);
	}

	/// <summary>The number of precincts of a resolution covering <paramref name="resolutionSize"/> along one axis at the precinct size <c>2^exponent</c> — at least 1.</summary>
	/// <param name="resolutionSize">The size of the resolution (<see cref="ResolutionExtent"/>).</param>
	/// <param name="exponent">The precinct exponent (`PPx`/`PPy`).</param>
	public static int Count(int resolutionSize, int exponent)
	{
		// The shift expects an exponent in 0..MaxExponent; at 31 or more it no longer gives a
		// positive int size.
		var size = 1 << exponent;
		// The ceiling division counts a partly covered precinct; e.g. size 300 at exponent 7 (128)
		// gives 3. An empty extent still yields one precinct.
		return Math.Max(1, (resolutionSize + size - 1) / size);
	}
}
