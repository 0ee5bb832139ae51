using System.Runtime.CompilerServices;

namespace AlnoTo.Imaging;

/// <summary>
/// Die Masken einer Kantenstelle der AV1-Entblockung.
/// </summary>
/// <param name="HoheKantenvarianz">Ob die Schwelle der Kantenhöhe überschritten ist und der schmale Filter nur die innersten Randpunkte ändert.</param>
/// <param name="Filtern">Ob keine Ableitung über die Schwellenwerte hinausragt und der Filter angesetzt wird.</param>
/// <param name="Flach">Ob die Umgebung bis zur Länge acht flach ist und der breite Filter angesetzt wird.</param>
/// <param name="Flach2">Ob die Umgebung bis zur Länge sechzehn flach ist und der breiteste Filter angesetzt wird.</param>
public readonly record struct Av1Filtermasken(bool HoheKantenvarianz, bool Filtern, bool Flach, bool Flach2);

/// <summary>
/// Die aus Filterpegel und Filterschärfe abgeleitete Filterstärke je Schwellenwert einer Kante.
/// </summary>
/// <param name="Grenze">Der innere Schwellenwert in Skalenwerten bei acht Bit.</param>
/// <param name="Blockgrenze">Der äußere Schwellenwert in Skalenwerten bei acht Bit.</param>
/// <param name="Schwelle">Der Schwellenwert der Kantenhöhe in Skalenwerten bei acht Bit.</param>
public readonly record struct Av1Filterstaerke(int Grenze, int Blockgrenze, int Schwelle);

/// <summary>
/// Die Entblockung der AV1-Norm auf einem Graustufenraster.
/// </summary>
public static class Av1Deblocking
{
	/// <summary>
	/// Der höchste zulässige Filterpegel der AV1-Entblockung.
	/// </summary>
	public const int HoechsterPegel = 63;

	/// <summary>
	/// Leitet die Filterstärke aus Filterpegel und Filterschärfe ab.
	/// </summary>
	/// <param name="pegel">Der Filterpegel von 0 bis 63.</param>
	/// <param name="schaerfe">Die Filterschärfe von 0 bis 7.</param>
	/// <returns>Die drei Schwellenwerte in Skalenwerten bei acht Bit.</returns>
	public static Av1Filterstaerke Staerke(int pegel, int schaerfe)
	{
		// Out-of-range inputs are clamped, never rejected. Example: level 32, sharpness 0 gives
		// 32, 2*34+32=100 and 2; sharpness 5 gives stage 2, clamp(8,1,4)=4, 72 and 2.
		var p = Klemme(pegel, 0, HoechsterPegel);
		var s = Klemme(schaerfe, 0, 7);
		var stufe = s > 4 ? 2 : s > 0 ? 1 : 0;
		var grenze = s > 0 ? Klemme(p >> stufe, 1, 9 - s) : Math.Max(1, p >> stufe);
		var blockgrenze = (2 * (p + 2)) + grenze;
		var schwelle = p >> 4;

		return new Av1Filterstaerke(grenze, blockgrenze, schwelle);
	}

	/// <summary>
	/// Die Länge des Quellbereiches je Transformationsseite am Maximalfilter der AV1-Norm.
	/// </summary>
	/// <param name="txLaenge">Die Ausdehnung senkrecht zur Kante.</param>
	/// <param name="vorigeTxLaenge">Die Ausdehnung der Transformation jenseits der Kante.</param>
	/// <param name="ebene">Die Farbebene mit 0 der Luminanz, sonst der Chrominanz.</param>
	/// <returns>Die Länge des Maximalfilters der Seite, höchstens 16 bei der Luminanz und 8 bei der Chrominanz.</returns>
	public static int Filtergroesse(int txLaenge, int vorigeTxLaenge, int ebene)
	{
		// Negative lengths count as 0. Example: 32 against 8 gives 8 on either plane; 32 against
		// 32 gives 16 on luma and 8 on chroma.
		var minimum = Math.Min(Math.Max(txLaenge, 0), Math.Max(vorigeTxLaenge, 0));

		return ebene == 0 ? Math.Min(16, minimum) : Math.Min(8, minimum);
	}

	/// <summary>
	/// Die Reichweite des regulären Filters je Bildseite.
	/// </summary>
	/// <param name="filterGroesse">Die Länge des Maximalfilters der Seite.</param>
	/// <param name="ebene">Die Farbebene mit 0 der Luminanz, sonst der Chrominanz.</param>
	/// <returns>Die Länge 4, 6, 8 oder 16 des regulären Filters.</returns>
	public static int Filterlaenge(int filterGroesse, int ebene)
	{
		if (filterGroesse == 4)
		{
			return 4;
		}

		// Any size other than 4 gives 6 on chroma; on luma any size other than 4 or 8, including
		// 0, gives 16.
		return ebene != 0 ? 6 : filterGroesse == 8 ? 8 : 16;
	}

	/// <summary>
	/// Sammelt die Flachheitsmaske und die Filteranwahl der senkrecht zur Kante gelesenen Stützstellen.
	/// </summary>
	/// <param name="bild">Das Grauraster in Reihenfolge von links oben nach rechts unten.</param>
	/// <param name="breite">Die Breite des Rasters in Bildpunkten.</param>
	/// <param name="hoehe">Die Höhe des Rasters in Bildpunkten.</param>
	/// <param name="x">Die Spalte des ersten Randpunktes.</param>
	/// <param name="y">Die Zeile des ersten Randpunktes.</param>
	/// <param name="dx">Die Spaltenschrittweite über die Kante je Stützstelle.</param>
	/// <param name="dy">Die Zeilenschrittweite über die Kante je Stützstelle.</param>
	/// <param name="filterGroesse">Die Länge des Maximalfilters der Seite.</param>
	/// <param name="ebene">Die Farbebene mit 0 der Luminanz, sonst der Chrominanz.</param>
	/// <param name="staerke">Die aus Filterpegel und Filterschärfe abgeleitete Filterstärke.</param>
	/// <param name="bitTiefe">Die Farbtiefe des Rasters mit 8, 10 oder 12 Bit.</param>
	/// <returns>Kantenvarianz, Filteranwahl sowie die Flachheiten des breiten und breitesten Filters.</returns>
	public static Av1Filtermasken Masken(ReadOnlySpan<int> bild, int breite, int hoehe, int x, int y, int dx, int dy, int filterGroesse, int ebene, Av1Filterstaerke staerke, int bitTiefe)
	{
		var filterLaenge = Filterlaenge(filterGroesse, ebene);
		// Out-of-reach points yield all-false masks, so FiltereKante leaves them unchanged and
		// reports false.
		if (!Erreichbar(bild, breite, hoehe, x, y, dx, dy, filterGroesse, filterLaenge))
		{
			return new Av1Filtermasken(false, false, false, false);
		}

		// Thresholds are defined at eight bits and shifted up by the extra depth. Example: at 10
		// bits a limit of 4 becomes 16.
		var erhoehung = Klemme(bitTiefe, 8, 12) - 8;
		var p1 = Hole(bild, breite, x, y, dx, dy, -1);
		var p0 = Hole(bild, breite, x, y, dx, dy, -2);
		var q0 = Hole(bild, breite, x, y, dx, dy, 0);
		var q1 = Hole(bild, breite, x, y, dx, dy, 1);
		var schwelle = staerke.Schwelle << erhoehung;

		var hoheKanten = Math.Abs(p0 - p1) > schwelle || Math.Abs(q1 - q0) > schwelle;
		var grenze = staerke.Grenze << erhoehung;
		var blockgrenze = staerke.Blockgrenze << erhoehung;

		var filtern = Math.Abs(p0 - p1) > grenze || Math.Abs(q1 - q0) > grenze || Math.Abs(p1 - q0) * 2 + Math.Abs(p0 - q1) / 2 > blockgrenze;

		// Whenever filterGroesse is at least 8 the length is at least 6, so the flatness test
		// below never compares against these zeros.
		var p2 = 0;
		var q2 = 0;
		if (filterLaenge >= 6)
		{
			p2 = Hole(bild, breite, x, y, dx, dy, -3);
			q2 = Hole(bild, breite, x, y, dx, dy, 2);
			filtern |= Math.Abs(p2 - p0) > grenze || Math.Abs(q2 - q1) > grenze;
		}

		var p3 = 0;
		var q3 = 0;
		if (filterLaenge >= 8)
		{
			p3 = Hole(bild, breite, x, y, dx, dy, -4);
			q3 = Hole(bild, breite, x, y, dx, dy, 3);
			filtern |= Math.Abs(p3 - p2) > grenze || Math.Abs(q3 - q2) > grenze;
		}

		var flach = false;
		var flach2 = false;
		// One step at eight bits, scaled to the depth: 1 at 8 bits, 4 at 10, 16 at 12.
		var eins = 1 << erhoehung;
		if (filterGroesse >= 8)
		{
			var schwankung = Math.Abs(p0 - p1) > eins || Math.Abs(q1 - q0) > eins || Math.Abs(p2 - p1) > eins || Math.Abs(q2 - q0) > eins;
			if (filterLaenge >= 8)
			{
				schwankung |= Math.Abs(p3 - p1) > eins || Math.Abs(q3 - q0) > eins;
			}

			flach = !schwankung;
		}

		if (filterGroesse >= 16)
		{
			var schwankung = false;
			// Reads the samples at offsets -5 to -7 and 4 to 6, the outermost ones Erreichbar
			// allows at size 16.
			for (var schritt = 4; schritt <= 6; schritt++)
			{
				var pN = Hole(bild, breite, x, y, dx, dy, -(schritt + 1));
				var qN = Hole(bild, breite, x, y, dx, dy, schritt);
				schwankung |= Math.Abs(pN - p1) > eins || Math.Abs(qN - q0) > eins;
			}

			flach2 = !schwankung;
		}

		return new Av1Filtermasken(hoheKanten, !filtern, flach, flach2);
	}

	/// <summary>
	/// Filtert einen Randpunkt einer vertikalen oder einer horizontalen Kante.
	/// </summary>
	/// <param name="bild">Das Grauraster in Reihenfolge von links oben nach rechts unten.</param>
	/// <param name="breite">Die Breite des Rasters in Bildpunkten.</param>
	/// <param name="hoehe">Die Höhe des Rasters in Bildpunkten.</param>
	/// <param name="x">Die Spalte des ersten Randpunktes jenseits der Kante.</param>
	/// <param name="y">Die Zeile des ersten Randpunktes jenseits der Kante.</param>
	/// <param name="dx">Die Spaltenschrittweite über die Kante je Stützstelle.</param>
	/// <param name="dy">Die Zeilenschrittweite über die Kante je Stützstelle.</param>
	/// <param name="filterGroesse">Die Länge des Maximalfilters der Seite.</param>
	/// <param name="ebene">Die Farbebene mit 0 der Luminanz, sonst der Chrominanz.</param>
	/// <param name="staerke">Die aus Filterpegel und Filterschärfe abgeleitete Filterstärke.</param>
	/// <param name="bitTiefe">Die Farbtiefe des Rasters mit 8, 10 oder 12 Bit.</param>
	/// <returns>Ob der Randpunkt gefiltert wurde.</returns>
	public static bool FiltereKante(Span<int> bild, int breite, int hoehe, int x, int y, int dx, int dy, int filterGroesse, int ebene, Av1Filterstaerke staerke, int bitTiefe)
	{
		var masken = Masken(bild, breite, hoehe, x, y, dx, dy, filterGroesse, ebene, staerke, bitTiefe);
		if (!masken.Filtern)
		{
			return false;
		}

		// Size 4 or a non-flat neighbourhood takes the narrow filter, size 8 or a lack of 16-wide
		// flatness the 8-tap wide filter, otherwise the 16-tap one.
		if (filterGroesse == 4 || !masken.Flach)
		{
			SchmalerFilter(bild, breite, x, y, dx, dy, masken.HoheKantenvarianz, bitTiefe);
		}
		else if (filterGroesse == 8 || !masken.Flach2)
		{
			BreiterFilter(bild, breite, x, y, dx, dy, 3, ebene);
		}
		else
		{
			BreiterFilter(bild, breite, x, y, dx, dy, 4, ebene);
		}
		return true;
	}

	/// <summary>
	/// Filtert eine senkrechte Kante zwischen Spalte x minus 1 und Spalte x über mehrere Bildzeilen.
	/// </summary>
	/// <param name="bild">Das Grauraster in Reihenfolge von links oben nach rechts unten.</param>
	/// <param name="breite">Die Breite des Rasters in Bildpunkten.</param>
	/// <param name="hoehe">Die Höhe des Rasters in Bildpunkten.</param>
	/// <param name="x">Die Spalte der Kante.</param>
	/// <param name="y">Die erste Bildzeile des Laufs.</param>
	/// <param name="laenge">Die Zahl der Bildzeilen des Laufs.</param>
	/// <param name="filterGroesse">Die Länge des Maximalfilters der Seite.</param>
	/// <param name="ebene">Die Farbebene mit 0 der Luminanz, sonst der Chrominanz.</param>
	/// <param name="staerke">Die aus Filterpegel und Filterschärfe abgeleitete Filterstärke.</param>
	/// <param name="bitTiefe">Die Farbtiefe des Rasters mit 8, 10 oder 12 Bit.</param>
	/// <returns>Die Anzahl der tatsächlich gefilterten Randpunkte.</returns>
	public static int FiltereSenkrechteKante(Span<int> bild, int breite, int hoehe, int x, int y, int laenge, int filterGroesse, int ebene, Av1Filterstaerke staerke, int bitTiefe)
	{
		var gefiltert = 0;
		for (var i = 0; i < laenge; i++)
		{
			if (FiltereKante(bild, breite, hoehe, x, y + i, 1, 0, filterGroesse, ebene, staerke, bitTiefe))
			{
				gefiltert++;
			}
		}
		return gefiltert;
	}

	/// <summary>
	/// Filtert eine waagerechte Kante zwischen Zeile y minus 1 und Zeile y über mehrere Bildspalten.
	/// </summary>
	/// <param name="bild">Das Grauraster in Reihenfolge von links oben nach rechts unten.</param>
	/// <param name="breite">Die Breite des Rasters in Bildpunkten.</param>
	/// <param name="hoehe">Die Höhe des Rasters in Bildpunkten.</param>
	/// <param name="x">Die erste Bildspalte des Laufs.</param>
	/// <param name="y">Die Zeile der Kante.</param>
	/// <param name="laenge">Die Zahl der Bildspalten des Laufs.</param>
	/// <param name="filterGroesse">Die Länge des Maximalfilters der Seite.</param>
	/// <param name="ebene">Die Farbebene mit 0 der Luminanz, sonst der Chrominanz.</param>
	/// <param name="staerke">Die aus Filterpegel und Filterschärfe abgeleitete Filterstärke.</param>
	/// <param name="bitTiefe">Die Farbtiefe des Rasters mit 8, 10 oder 12 Bit.</param>
	/// <returns>Die Anzahl der tatsächlich gefilterten Randpunkte.</returns>
	public static int FiltereWaagerechteKante(Span<int> bild, int breite, int hoehe, int x, int y, int laenge, int filterGroesse, int ebene, Av1Filterstaerke staerke, int bitTiefe)
	{
		var gefiltert = 0;
		for (var i = 0; i < laenge; i++)
		{
			if (FiltereKante(bild, breite, hoehe, x + i, y, 0, 1, filterGroesse, ebene, staerke, bitTiefe))
			{
				gefiltert++;
			}
		}
		return gefiltert;
	}

	private static void SchmalerFilter(Span<int> bild, int breite, int x, int y, int dx, int dy, bool hoheVarianz, int bitTiefe)
	{
		// The narrow filter works on signed values centred on zero: at 8 bits the centre is 128
		// and the range -128 to 127, at 10 bits 512 and -512 to 511.
		var erhoehung = Klemme(bitTiefe, 8, 12);
		var mitte = 128 << (erhoehung - 8);
		var min = -(1 << (erhoehung - 1));
		var max = (1 << (erhoehung - 1)) - 1;

		var p1 = Hole(bild, breite, x, y, dx, dy, -2) - mitte;
		var p0 = Hole(bild, breite, x, y, dx, dy, -1) - mitte;
		var q0 = Hole(bild, breite, x, y, dx, dy, 0) - mitte;
		var q1 = Hole(bild, breite, x, y, dx, dy, 1) - mitte;

		var f = Klemme((hoheVarianz ? Klemme(p1 - q1, min, max) : 0) + 3 * (q0 - p0), min, max);
		// The two offsets round differently before the arithmetic shift. Example: f=12 gives f0=2
		// and f1=1; negative f rounds towards minus infinity.
		var f0 = Klemme(f + 4, min, max) >> 3;
		var f1 = Klemme(f + 3, min, max) >> 3;

		Setze(bild, breite, x, y, dx, dy, 0, Klemme(q0 - f0, min, max) + mitte);
		Setze(bild, breite, x, y, dx, dy, -1, Klemme(p0 + f1, min, max) + mitte);

		// With high variance only the innermost pair changes; otherwise the next pair moves by
		// half of f0, rounded.
		if (!hoheVarianz)
		{
			var f2 = Runde2(f0, 1);
			Setze(bild, breite, x, y, dx, dy, 1, Klemme(q1 - f2, min, max) + mitte);
			Setze(bild, breite, x, y, dx, dy, -2, Klemme(p1 + f2, min, max) + mitte);
		}
	}

	private static void BreiterFilter(Span<int> bild, int breite, int x, int y, int dx, int dy, int log2Groesse, int ebene)
	{
		// Taps per side: 6 for the 16 filter, 3 for the luma 8 filter, 2 for chroma.
		var log2 = log2Groesse == 4 ? 6 : ebene == 0 ? 3 : 2;
		var faltung = log2Groesse == 3 && ebene == 0 ? 0 : 1;

		// All outputs are buffered and written only after every sum is taken, because neighbouring
		// outputs read overlapping inputs that must stay unfiltered. Twelve slots cover the widest
		// case of 2*6.
		Span<int> einzeln = stackalloc int[2 * 6];
		for (var i = -log2; i < log2; i++)
		{
			var summe = 0;
			for (var k = -log2; k <= log2; k++)
			{
				// Reads beyond the tap range repeat the outermost sample; the clamp range matches
				// the reach Erreichbar checked.
				var zeile = Klemme(i + k, -(log2 + 1), log2);
				var gewicht = Math.Abs(k) <= faltung ? 2 : 1;
				summe += Hole(bild, breite, x, y, dx, dy, zeile) * gewicht;
			}
			// The weights sum to a power of two, so a flat input comes back unchanged: 7 taps + 1
			// = 8 for luma 8, 5 + 3 = 8 for chroma, 13 + 3 = 16 for the 16 filter.
			einzeln[i + log2] = Runde2(summe, log2Groesse);
		}

		for (var i = -log2; i < log2; i++)
		{
			Setze(bild, breite, x, y, dx, dy, i, einzeln[i + log2]);
		}
	}

	private static bool Erreichbar(ReadOnlySpan<int> bild, int breite, int hoehe, int x, int y, int dx, int dy, int filterGroesse, int laenge)
	{
		// The product is taken in long so very large rasters cannot overflow int and pass the size
		// check.
		if (breite <= 0 || hoehe <= 0 || (long)breite * hoehe > bild.Length)
		{
			return false;
		}

		// Only the unit steps (1,0) and (0,1) are accepted; negative, diagonal, zero and larger
		// steps are rejected.
		if (dx != 0 && dy != 0 || (dx & ~1) != 0 || (dy & ~1) != 0 || dx == 0 && dy == 0)
		{
			return false;
		}

		if (x < 0 || y < 0 || x >= breite || y >= hoehe)
		{
			return false;
		}

		// The p side reaches one sample further than the q side. Example: size 16 needs offsets -7
		// to 6.
		var untenP = filterGroesse >= 16 ? 6 : laenge >= 8 ? 3 : laenge >= 6 ? 2 : 1;
		var untenQ = untenP + 1;
		var obenP = x - (dx * untenQ);
		var obenQ = x + (dx * untenP);
		var untenPuenk = y - (dy * untenQ);
		var obenQuenk = y + (dy * untenP);

		return obenP >= 0 && obenQ < breite && untenPuenk >= 0 && obenQuenk < hoehe;
	}

	/// <summary>
	/// The span indexer throws on an out-of-range index; callers check reach through Erreichbar
	/// first.
	/// </summary>
	[MethodImpl(MethodImplOptions.AggressiveInlining)]
	private static int Hole(ReadOnlySpan<int> bild, int breite, int x, int y, int dx, int dy, int k)
		=> bild[((y + (dy * k)) * breite) + x + (dx * k)];

	[MethodImpl(MethodImplOptions.AggressiveInlining)]
	private static void Setze(Span<int> bild, int breite, int x, int y, int dx, int dy, int k, int wert)
		=> bild[((y + (dy * k)) * breite) + x + (dx * k)] = wert;

	/// <summary>
	/// Rounds half up before the shift. Example: 13 with 3 places gives (13+4)&gt;&gt;3 = 2; zero
	/// places returns the value unchanged.
	/// </summary>
	[MethodImpl(MethodImplOptions.AggressiveInlining)]
	private static int Runde2(int wert, int stellen)
		=> stellen > 0 ? (wert + (1 << (stellen - 1))) >> stellen : wert;

	[MethodImpl(MethodImplOptions.AggressiveInlining)]
	private static int Klemme(int wert, int unten, int oben)
		=> wert < unten ? unten : wert > oben ? oben : wert;
}
