/*
 * Turns the packed bit stream of a mesh shading into a list of coloured triangles. The entry point
 * checks bit widths and decode length, wraps the bytes in one Leser and hands it to the reader for
 * the type: free triangles (4), vertex rows (5) or Coons and tensor patches (6, 7). Patches are
 * cut into 6 by 6 tiles with bilinear corner colours. Each reader appends to the same list and
 * stops at the end of the data, on a flag it cannot use, or once the list holds more than
 * MaxDreiecke entries.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace AlnoTo.Grafik;

/// <summary>
/// Zerlegung von Gitterverläufen (Shadings Typ 4 bis 7) in Dreiecke mit interpolierten Farben.
/// </summary>
public static class GitterZerlegung
{
	/// <summary>Maximale Anzahl der Dreiecke je Gitterverlauf.</summary>
	public const int MaxDreiecke = 400000;

	/// <summary>Anzahl der Kacheln je Richtung, in die jedes Patch zerlegt wird.</summary>
	private const int KachelnJeRichtung = 6;

	public static List<GitterDreieck> Dreiecke(GitterVerlauf verlauf, Func<IReadOnlyList<double>, (byte R, byte G, byte B)> farbe)
	{
		ArgumentNullException.ThrowIfNull(verlauf);
		// Unpacks the shading and copies Daten into an array for the bit reader.
		return Dreiecke(verlauf.Typ, verlauf.Farbraum.Komponenten, verlauf.BitsJeKoordinate, verlauf.BitsJeKomponente,
			verlauf.BitsJeKennung, verlauf.Decode, verlauf.PunkteJeZeile, verlauf.Daten.ToArray(), farbe);
	}

	public static List<GitterDreieck> Dreiecke(
		int typ, int komponenten, int bitsJeKoordinate, int bitsJeKomponente, int bitsJeKennung,
		IReadOnlyList<double> decode, int? punkteJeZeile, byte[] daten,
		Func<IReadOnlyList<double>, (byte R, byte G, byte B)> farbe)
	{
		ArgumentNullException.ThrowIfNull(decode);
		ArgumentNullException.ThrowIfNull(daten);
		ArgumentNullException.ThrowIfNull(farbe);
		List<GitterDreieck> ergebnis = [];
		// Unsupported widths give an empty list, and so does a decode array shorter than x, y and
		// a pair per component (10 values for 3 components).
		if (!new[] { 1, 2, 4, 8, 12, 16, 24, 32 }.Contains(bitsJeKoordinate)
			|| !new[] { 1, 2, 4, 8, 12, 16 }.Contains(bitsJeKomponente)
			|| decode.Count < 4 + 2 * komponenten)
		{
			return ergebnis;
		}
		// One reader, and so one bit position, serves every step below, so values are consumed
		// strictly in stream order.
		Leser reader = new(new BitLeser(daten), bitsJeKoordinate, bitsJeKomponente, komponenten, decode, farbe);
		switch (typ)
		{
			case 5 when punkteJeZeile is >= 2:
				Lattenform(reader, punkteJeZeile.Value, ergebnis);
				break;
			// The when clause covers all three types, so any other flag width yields no triangles.
			// Type 5 without at least two vertices per row also falls through to the empty list.
			case 4 or 6 or 7 when bitsJeKennung is 2 or 4 or 8:
				if (typ == 4)
				{
					FreieDreiecke(reader, bitsJeKennung, ergebnis);
				}
				else
				{
					Patches(reader, bitsJeKennung, typ == 7, ergebnis);
				}
				break;
		}
		return ergebnis;
	}

	private static GitterDreieck Dreieck(Ecke erste, Ecke zweite, Ecke dritte)
	{
		return new GitterDreieck(ZuPunkt(erste), ZuPunkt(zweite), ZuPunkt(dritte));
	}

	private static GitterPunkt ZuPunkt(Ecke ecke)
	{
		return new GitterPunkt(ecke.X, ecke.Y, ecke.Color.Item1, ecke.Color.Item2, ecke.Color.Item3);
	}

	/// <summary>
	/// Freies Dreiecksgitter: jede Ecke trägt eine Kennung, die ein neues Dreieck beginnt oder das vorangehende fortsetzt.
	/// </summary>
	private static void FreieDreiecke(Leser reader, int bitsJeKennung, List<GitterDreieck> ergebnis)
	{
		Ecke? ecke1 = null;
		Ecke? ecke2 = null;
		Ecke? ecke3 = null;
		do
		{
			if (!reader.Bits.Lies(bitsJeKennung, out uint kennung))
			{
				break;
			}
			int flag = (int)kennung;
			if (!reader.LiesEcke(out Ecke ecke))
			{
				break;
			}
			// Flag 0 starts a fresh triangle from this vertex and the next two; the flags of those
			// two are read and ignored.
			if (flag == 0)
			{
				if (!reader.Bits.Lies(bitsJeKennung, out _) || !reader.LiesEcke(out Ecke neu2)
					|| !reader.Bits.Lies(bitsJeKennung, out _) || !reader.LiesEcke(out Ecke neu3))
				{
					break;
				}
				ecke1 = ecke;
				ecke2 = neu2;
				ecke3 = neu3;
			}
			else if (flag == 1)
			{
				// Flag 1 slides along a strip: triangle (a, b, c) plus vertex d gives (b, c, d).
				// Without a prior triangle, reading ends.
				if (ecke1 == null || ecke2 == null || ecke3 == null)
				{
					break;
				}
				ecke1 = ecke2;
				ecke2 = ecke3;
				ecke3 = ecke;
			}
			else
			{
				if (ecke1 == null || ecke2 == null || ecke3 == null)
				{
					break;
				}
				// Higher flags keep the first vertex as a fan centre: (a, b, c) plus d gives (a,
				// c, d).
				ecke2 = ecke3;
				ecke3 = ecke;
			}
			// Each pass adds one triangle, whether it read one vertex or three.
			ergebnis.Add(Dreieck(ecke1.Value, ecke2.Value, ecke3.Value));
		}
		while (ergebnis.Count <= MaxDreiecke);
	}

	/// <summary>Lattenform: die Ecken kommen in Zeilen zu je <paramref name="punkteJeZeile"/> Punkten.</summary>
	private static void Lattenform(Leser reader, int punkteJeZeile, List<GitterDreieck> ergebnis)
	{
		// Only complete rows are kept. Reading stops at a partial row or once rows times row
		// length exceeds MaxDreiecke.
		List<Ecke[]> zeilen = [];
		do
		{
			Ecke[] zeile = new Ecke[punkteJeZeile];
			bool vollstaendig = true;
			for (int i = 0; i < punkteJeZeile; i++)
			{
				if (!reader.LiesEcke(out zeile[i]))
				{
					vollstaendig = false;
					break;
				}
			}
			if (!vollstaendig)
			{
				break;
			}
			zeilen.Add(zeile);
		}
		while ((long)zeilen.Count * punkteJeZeile <= MaxDreiecke);
		// Each quad between neighbouring rows gives two triangles, split along the diagonal from
		// obenRechts to untenLinks. For example, 2 rows of 3 vertices give 4 triangles.
		for (int j = 0; j + 1 < zeilen.Count; j++)
		{
			for (int k = 0; k + 1 < punkteJeZeile; k++)
			{
				Ecke obenLinks = zeilen[j][k];
				Ecke obenRechts = zeilen[j][k + 1];
				Ecke untenLinks = zeilen[j + 1][k];
				Ecke untenRechts = zeilen[j + 1][k + 1];
				ergebnis.Add(Dreieck(obenLinks, obenRechts, untenLinks));
				ergebnis.Add(Dreieck(obenRechts, untenRechts, untenLinks));
				if (ergebnis.Count > MaxDreiecke)
				{
					return;
				}
			}
		}
	}

	/// <summary>
	/// Coons- oder Tensorprodukt-Patches: jedes Patch beginnt neu oder übernimmt eine Kante des vorangehenden.
	/// </summary>
	private static void Patches(Leser reader, int bitsJeKennung, bool tensor, List<GitterDreieck> ergebnis)
	{
		// Tensor patches carry 16 points and Coons patches 12. Only the first 12 are kept, because
		// the tiling uses the boundary alone.
		int anzahl = tensor ? 16 : 12;
		ValueTuple<double, double>[] punkte = null;
		ValueTuple<byte, byte, byte>[] farben = null;
		do
		{
			if (!reader.Bits.Lies(bitsJeKennung, out uint flags))
			{
				break;
			}
			int kennung = (int)flags;
			// New arrays are made for each patch, since the previous ones stay in punkte and
			// farben as the source of the next shared edge.
			ValueTuple<double, double>[] p = new ValueTuple<double, double>[12];
			ValueTuple<byte, byte, byte>[] c = new ValueTuple<byte, byte, byte>[4];
			if (kennung == 0)
			{
				for (int i = 0; i < anzahl; i++)
				{
					if (!reader.LiesPunkt(out ValueTuple<double, double> punkt))
					{
						return;
					}
					if (i < 12)
					{
						p[i] = punkt;
					}
				}
				for (int i = 0; i < 4; i++)
				{
					if (!reader.LiesFarbe(out c[i]))
					{
						return;
					}
				}
			}
			else
			{
				if (punkte == null || farben == null)
				{
					break;
				}
				(int[] E, int F1, int F2)? uebernahme = Uebernahme(kennung);
				if (uebernahme == null)
				{
					break;
				}
				(int[] E, int F1, int F2) u = uebernahme.Value;
				// Four points and two colours come from the previous patch. The stream then
				// supplies 8 or 12 more points, of which the first 8 fill p[4..11], followed by
				// two colours.
				for (int e = 0; e < 4; e++)
				{
					p[e] = punkte[u.E[e]];
				}
				c[0] = farben[u.F1];
				c[1] = farben[u.F2];
				int restlich = anzahl - 4;
				for (int e = 0; e < restlich; e++)
				{
					if (!reader.LiesPunkt(out ValueTuple<double, double> punkt))
					{
						return;
					}
					if (e < 8)
					{
						p[4 + e] = punkt;
					}
				}
				if (!reader.LiesFarbe(out c[2]) || !reader.LiesFarbe(out c[3]))
				{
					return;
				}
			}
			// Only a fully read patch is tiled and becomes the reference for the next one.
			ZerlegePatch(p, c, ergebnis);
			punkte = p;
			farben = c;
		}
		while (ergebnis.Count <= MaxDreiecke);
	}

	/// <summary>
	/// Von der Kennung abhängige Übernahme von Ecken und Farben des vorangehenden Patches an den Anfang des neuen.
	/// </summary>
	private static (int[] E, int F1, int F2)? Uebernahme(int kennung)
	{
		// Flag 1 takes the previous points 3 to 6 with colours 1 and 2. Flag 2 takes points 6 to 9
		// with colours 2 and 3, and flag 3 takes points 9, 10, 11 and 0 with colours 3 and 0. Any
		// other value ends the patch reading.
		switch (kennung)
		{
			case 1: return (new[] { 3, 4, 5, 6 }, 1, 2);
			case 2: return (new[] { 6, 7, 8, 9 }, 2, 3);
			case 3: return (new[] { 9, 10, 11, 0 }, 3, 0);
			default: return null;
		}
	}

	/// <summary>Zerlegt ein Patch in Kacheln und fügt je Kachel zwei Dreiecke an.</summary>
	private static void ZerlegePatch(ValueTuple<double, double>[] p, ValueTuple<byte, byte, byte>[] colors, List<GitterDreieck> ergebnis)
	{
		// Points 0, 3, 6 and 9 are the corners, and colours 0 to 3 belong to them in that order,
		// so c01 sits at p[3] and c10 at p[9].
		ValueTuple<double, double> p00 = p[0];
		ValueTuple<double, double> p10 = p[9];
		ValueTuple<double, double> p01 = p[3];
		ValueTuple<double, double> p11 = p[6];
		// gegenüberliegende Randkurven in u- und v-Richtung
		ValueTuple<double, double>[] randV0 = [p[0], p[11], p[10], p[9]];
		ValueTuple<double, double>[] randV1 = [p[3], p[4], p[5], p[6]];
		// The V edges lie at v = 0 and v = 1 and run with u; the U edges lie at u = 0 and u = 1
		// and run with v. All four start on the p[0] side, so their ends meet at the corners.
		ValueTuple<double, double>[] randU0 = [p[0], p[1], p[2], p[3]];
		ValueTuple<double, double>[] randU1 = [p[9], p[8], p[7], p[6]];
		ValueTuple<byte, byte, byte> c00 = colors[0];
		ValueTuple<byte, byte, byte> c10 = colors[3];
		ValueTuple<byte, byte, byte> c01 = colors[1];
		ValueTuple<byte, byte, byte> c11 = colors[2];
		// The grid holds 7 by 7 samples indexed [spalte, zeile], with u along columns and v along
		// rows. That gives 36 tiles and 72 triangles per patch.
		Ecke[,] raster = new Ecke[KachelnJeRichtung + 1, KachelnJeRichtung + 1];
		for (int zeile = 0; zeile <= KachelnJeRichtung; zeile++)
		{
			double v = zeile / (double)KachelnJeRichtung;
			for (int spalte = 0; spalte <= KachelnJeRichtung; spalte++)
			{
				double u = spalte / (double)KachelnJeRichtung;
				ValueTuple<double, double> aufV0 = Bezier(randV0, u);
				ValueTuple<double, double> aufV1 = Bezier(randV1, u);
				ValueTuple<double, double> aufU0 = Bezier(randU0, v);
				ValueTuple<double, double> aufU1 = Bezier(randU1, v);
				ValueTuple<double, double> entlangV = Linear(aufV0, aufV1, v);
				ValueTuple<double, double> entlangU = Linear(aufU0, aufU1, u);
				// The position is the sum of two ruled surfaces minus the bilinear corner surface.
				// At u = v = 0 this gives p[0] + p[0] - p[0], so the corners are hit exactly.
				ValueTuple<double, double> eckanteil = Bilinear(p00, p10, p01, p11, u, v);
				double x = entlangV.Item1 + entlangU.Item1 - eckanteil.Item1;
				double y = entlangV.Item2 + entlangU.Item2 - eckanteil.Item2;
				// Colour depends only on u and v, not on the curved edges.
				ValueTuple<byte, byte, byte> farbe = BilinearFarbe(c00, c10, c01, c11, u, v);
				raster[spalte, zeile] = new Ecke(x, y, farbe);
			}
		}
		for (int zeile = 0; zeile < KachelnJeRichtung; zeile++)
		{
			for (int spalte = 0; spalte < KachelnJeRichtung; spalte++)
			{
				Ecke e00 = raster[spalte, zeile];
				Ecke e10 = raster[spalte + 1, zeile];
				Ecke e01 = raster[spalte, zeile + 1];
				Ecke e11 = raster[spalte + 1, zeile + 1];
				// The limit check can cut a patch off after any tile.
				ergebnis.Add(Dreieck(e00, e10, e01));
				ergebnis.Add(Dreieck(e10, e11, e01));
				if (ergebnis.Count > MaxDreiecke)
				{
					return;
				}
			}
		}
	}

	/// <summary>Punkt einer kubischen Bézierkurve zum Parameter <paramref name="t"/>.</summary>
	private static ValueTuple<double, double> Bezier(ValueTuple<double, double>[] c, double t)
	{
		// These are the Bernstein weights; at t = 0.5 they are 0.125, 0.375, 0.375 and 0.125.
		double e = 1 - t;
		double f = e * e * e;
		double g = 3 * e * e * t;
		double h = 3 * e * t * t;
		double i = t * t * t;
		return new ValueTuple<double, double>(f * c[0].Item1 + g * c[1].Item1 + h * c[2].Item1 + i * c[3].Item1,
			f * c[0].Item2 + g * c[1].Item2 + h * c[2].Item2 + i * c[3].Item2);
	}

	private static ValueTuple<double, double> Linear(ValueTuple<double, double> p0, ValueTuple<double, double> p1, double t)
	{
		return new ValueTuple<double, double>(p0.Item1 + t * (p1.Item1 - p0.Item1), p0.Item2 + t * (p1.Item2 - p0.Item2));
	}

	private static ValueTuple<double, double> Bilinear(ValueTuple<double, double> p00, ValueTuple<double, double> p10,
		ValueTuple<double, double> p01, ValueTuple<double, double> p11, double u, double v)
	{
		double e = ((1 - u) * (1 - v));
		double f = u * (1 - v);
		double g = (1 - u) * v;
		double h = u * v;
		return new ValueTuple<double, double>(
			e * p00.Item1 + f * p10.Item1 + g * p01.Item1 + h * p11.Item1,
			e * p00.Item2 + f * p10.Item2 + g * p01.Item2 + h * p11.Item2);
	}

	private static ValueTuple<byte, byte, byte> BilinearFarbe(ValueTuple<byte, byte, byte> c00, ValueTuple<byte, byte, byte> c10,
		ValueTuple<byte, byte, byte> c01, ValueTuple<byte, byte, byte> c11, double u, double v)
	{
		Gewichte gewichte = new()
		{
			W00 = (1 - u) * (1 - v),
			W10 = u * (1 - v),
			W01 = (1 - u) * v,
			W11 = u * v
		};
		return new ValueTuple<byte, byte, byte>(
			Mische(c00.Item1, c10.Item1, c01.Item1, c11.Item1, ref gewichte),
			Mische(c00.Item2, c10.Item2, c01.Item2, c11.Item2, ref gewichte),
			Mische(c00.Item3, c10.Item3, c01.Item3, c11.Item3, ref gewichte));
	}

	private static byte Mische(byte w00, byte w10, byte w01, byte w11, ref Gewichte g)
	{
		// For example, at u = v = 0.5 every weight is 0.25, and channel values 0, 0, 255, 255 give
		// 127.5, which Math.Round rounds to the even 128. The clamp bounds the value before the
		// cast to byte.
		return (byte)Math.Clamp(Math.Round(g.W00 * w00 + g.W10 * w10 + g.W01 * w01 + g.W11 * w11), 0.0, 255.0);
	}

	/// <summary>Eine Ecke des Gitters mit ihrer Farbe.</summary>
	private readonly record struct Ecke(double X, double Y, ValueTuple<byte, byte, byte> Color);

	/// <summary>Lesen der Ecken und Farben aus dem Datenstrom.</summary>
	private sealed class Leser
	{
		private readonly int bitsJeKoordinate;

		private readonly int bitsJeKomponente;

		private readonly int komponenten;

		private readonly IReadOnlyList<double> decode;

		private readonly Func<IReadOnlyList<double>, (byte R, byte G, byte B)> farbe;

		private readonly double maxKoordinate;

		private readonly double maxKomponente;

		private readonly BitLeser bits;

		public Leser(BitLeser bits, int bitsJeKoordinate, int bitsJeKomponente, int komponenten, IReadOnlyList<double> decode, Func<IReadOnlyList<double>, (byte R, byte G, byte B)> farbe)
		{
			this.bitsJeKoordinate = bitsJeKoordinate;
			this.bitsJeKomponente = bitsJeKomponente;
			this.komponenten = komponenten;
			this.decode = decode;
			this.farbe = farbe;
			// This is the largest raw value for the width, for example 255 for 8 bits. For 32 bits
			// it is 4294967295, which still fits the uint from BitLeser.
			maxKoordinate = Math.Pow(2.0, bitsJeKoordinate) - 1.0;
			maxKomponente = Math.Pow(2.0, bitsJeKomponente) - 1.0;
			this.bits = bits;
		}

		public BitLeser Bits => bits;

		public bool LiesPunkt(out ValueTuple<double, double> point)
		{
			point = default;
			if (!Bits.Lies(bitsJeKoordinate, out uint x) || !Bits.Lies(bitsJeKoordinate, out uint y))
			{
				return false;
			}
			point = (Abbilden(x, maxKoordinate, decode[0], decode[1]), Abbilden(y, maxKoordinate, decode[2], decode[3]));
			return true;
		}

		public bool LiesFarbe(out ValueTuple<byte, byte, byte> rgb)
		{
			rgb = default;
			double[] werte = new double[komponenten];
			for (int i = 0; i < komponenten; i++)
			{
				if (!Bits.Lies(bitsJeKomponente, out uint wert))
				{
					return false;
				}
				// Component i uses decode entries 4 + 2i and 5 + 2i, which the length check in
				// Dreiecke keeps in range.
				werte[i] = Abbilden(wert, maxKomponente, decode[4 + 2 * i], decode[5 + 2 * i]);
			}
			rgb = farbe(werte);
			return true;
		}

		public bool LiesEcke(out Ecke ecke)
		{
			ecke = default;
			if (!LiesPunkt(out ValueTuple<double, double> punkt) || !LiesFarbe(out ValueTuple<byte, byte, byte> rgb))
			{
				return false;
			}
			ecke = new Ecke(punkt.Item1, punkt.Item2, rgb);
			return true;
		}

		private static double Abbilden(uint wert, double maximum, double min, double max)
		{
			// A zero or NaN divisor yields the lower bound.
			if (!(maximum > 0.0))
			{
				return min;
			}
			// Maps 0..maximum linearly onto min..max; for example, raw 128 of 255 with decode 0
			// and 100 gives about 50.2.
			return min + wert / maximum * (max - min);
		}
	}

	/// <summary>Lesen einzelner Bits aus dem Datenstrom.</summary>
	private sealed class BitLeser(byte[] daten)
	{
		private readonly byte[] bytes = daten;

		private long position;

		public bool Lies(int anzahl, out uint wert)
		{
			wert = 0U;
			if (anzahl <= 0)
			{
				return true;
			}
			// A read past the last bit fails and leaves the position where it was.
			long ende = position + anzahl;
			if (ende > bytes.Length * 8L)
			{
				return false;
			}
			uint ergebnis = 0U;
			for (int i = 0; i < anzahl; i++)
			{
				long bit = position + i;
				// Reads the most significant bit first, and the position carries across calls, so
				// values are packed without padding. For example, byte 0xA0 read as 3 bits gives
				// 101, which is 5.
				int b = bytes[(int)(bit >> 3)] >> 7 - (int)(bit & 7L) & 1;
				ergebnis = ergebnis << 1 | (uint)b;
			}
			position = ende;
			wert = ergebnis;
			return true;
		}
	}

	/// <summary>Gewichte der vier Ecken für die bilineare Farbmischung.</summary>
	[System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Auto)]
	private struct Gewichte
	{
		public double W00;

		public double W10;

		public double W01;

		public double W11;
	}
}
