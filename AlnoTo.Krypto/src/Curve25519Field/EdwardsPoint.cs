/*
 * Points on the twisted Edwards curve −x² + y² = 1 + d·x²·y² with d = −121665/121666, held in
 * extended coordinates (X:Y:Z:T) where x = X/Z, y = Y/Z and T = X·Y/Z. Decode turns 32 bytes (y
 * plus the sign of x in the top bit) into a point with Z = 1. Add and DoublePoint combine points
 * without inversions, Multiply runs a fixed-length ladder over them, and Encode divides by Z once
 * at the end. The static constructor computes d and 2d, then obtains the base point with y = 4/5
 * through Decode.
 */
using System;
using StringTables;

namespace Curve25519Field;

internal readonly struct EdwardsPoint
{
	private static readonly FieldElement EdwardsD;

	private static readonly FieldElement EdwardsD2;

	private static readonly FieldElement SqrtMinusOne;

	/// <summary>
	/// Every point built in this struct keeps T·Z = X·Y.
	/// </summary>
	private readonly FieldElement x;

	private readonly FieldElement y;

	private readonly FieldElement z;

	private readonly FieldElement t;

	private static readonly EdwardsPoint GeneratorPoint;

	private EdwardsPoint(FieldElement X, FieldElement Y, FieldElement Z, FieldElement T)
	{
		x = X;
		y = Y;
		z = Z;
		t = T;
	}

	public static EdwardsPoint Identity()
	{
		return new EdwardsPoint(FieldElement.Zero(), FieldElement.One(), FieldElement.One(), FieldElement.Zero());
	}

	public static EdwardsPoint Generator()
	{
		return GeneratorPoint;
	}

	public static bool Decode(ReadOnlySpan<byte> ergebnis, out EdwardsPoint r)
	{
		r = default(EdwardsPoint);
		// Bit 7 of byte 31 is the sign of x, and the other bits hold y.
		int sign = ergebnis[31] >> 7;
		FieldElement py = FieldElement.FromBytes(ergebnis);
		Span<byte> span = stackalloc byte[32];
		py.ToBytes(span);
		ref byte reference = ref span[31];
		reference |= (byte)(sign << 7);
		// Re-encoding y with the sign restored must reproduce the input, which rejects
		// non-canonical y.
		if (!span.SequenceEqual(ergebnis))
		{
			return false;
		}
		FieldElement ySquared = FieldElement.Square(in py);
		FieldElement temp = FieldElement.One();
		FieldElement u = FieldElement.Subtract(in ySquared, in temp);
		temp = FieldElement.Multiply(in EdwardsD, in ySquared);
		FieldElement temp2 = FieldElement.One();
		FieldElement v = FieldElement.Add(in temp, in temp2);
		temp = FieldElement.Square(in v);
		FieldElement v3 = FieldElement.Multiply(in temp, in v);
		temp = FieldElement.Square(in v3);
		FieldElement v7 = FieldElement.Multiply(in temp, in v);
		temp = FieldElement.Multiply(in u, in v3);
		temp2 = FieldElement.Multiply(in u, in v7);
		// Since x² = u/v, the candidate root u·v³·(u·v⁷)^k, with k from PowSqrtExponent, needs no
		// separate inversion.
		FieldElement power = FieldElement.PowSqrtExponent(in temp2);
		FieldElement px = FieldElement.Multiply(in temp, in power);
		temp = FieldElement.Square(in px);
		FieldElement check = FieldElement.Multiply(in v, in temp);
		// If v·x² is −u, multiplying by SqrtMinusOne fixes the root; matching neither means no
		// point has this y.
		if (!FieldElement.IsEqual(in check, in u))
		{
			temp = FieldElement.Negate(in u);
			if (!FieldElement.IsEqual(in check, in temp))
			{
				return false;
			}
			px = FieldElement.Multiply(in px, in SqrtMinusOne);
		}
		int isNegative = px.IsNegative();
		temp = FieldElement.Zero();
		// Zero has no negative form, so x = 0 with the sign bit set is refused.
		if (FieldElement.IsEqual(in px, in temp) && sign == 1)
		{
			return false;
		}
		if (isNegative != sign)
		{
			px = FieldElement.Negate(in px);
		}
		r = new EdwardsPoint(px, py, FieldElement.One(), FieldElement.Multiply(in px, in py));
		return true;
	}

	public void Encode(Span<byte> em)
	{
		// One inversion normalizes Z; y is written, and the sign of x goes into bit 7 of byte 31.
		FieldElement r = FieldElement.Invert(in z);
		FieldElement r2 = FieldElement.Multiply(in x, in r);
		FieldElement.Multiply(in y, in r).ToBytes(em);
		ref byte reference = ref em[31];
		reference |= (byte)(r2.IsNegative() << 7);
	}

	public EdwardsPoint Negate()
	{
		return new EdwardsPoint(FieldElement.Negate(in x), y, z, FieldElement.Negate(in t));
	}

	/// <summary>
	/// A = (Y1−X1)(Y2−X2), B = (Y1+X1)(Y2+X2), C = 2d·T1·T2 and D = 2·Z1·Z2, then E = B−A, F = D−C,
	/// G = D+C and H = B+A give (EF, GH, FG, EH).
	/// </summary>
	public static EdwardsPoint Add(in EdwardsPoint p, in EdwardsPoint q)
	{
		FieldElement s = FieldElement.Subtract(in p.y, in p.x);
		FieldElement s2 = FieldElement.Subtract(in q.y, in q.x);
		FieldElement a = FieldElement.Multiply(in s, in s2);
		s = FieldElement.Add(in p.y, in p.x);
		s2 = FieldElement.Add(in q.y, in q.x);
		FieldElement b = FieldElement.Multiply(in s, in s2);
		s = FieldElement.Multiply(in p.t, in EdwardsD2);
		FieldElement c = FieldElement.Multiply(in s, in q.t);
		FieldElement zz = FieldElement.Multiply(in p.z, in q.z);
		FieldElement d = FieldElement.Add(in zz, in zz);
		FieldElement e = FieldElement.Subtract(in b, in a);
		FieldElement f = FieldElement.Subtract(in d, in c);
		FieldElement g = FieldElement.Add(in d, in c);
		FieldElement h = FieldElement.Add(in b, in a);
		return new EdwardsPoint(FieldElement.Multiply(in e, in f), FieldElement.Multiply(in g, in h), FieldElement.Multiply(in f, in g), FieldElement.Multiply(in e, in h));
	}

	/// <summary>
	/// e, g, f and sum are each the negation of the usual E, G, F and H doubling terms, so the four
	/// products keep their signs.
	/// </summary>
	public static EdwardsPoint DoublePoint(in EdwardsPoint p)
	{
		FieldElement xx = FieldElement.Square(in p.x);
		FieldElement yy = FieldElement.Square(in p.y);
		FieldElement zz = FieldElement.Square(in p.z);
		FieldElement zz2 = FieldElement.Add(in zz, in zz);
		FieldElement sum = FieldElement.Add(in xx, in yy);
		FieldElement xy = FieldElement.Add(in p.x, in p.y);
		FieldElement xySquared = FieldElement.Square(in xy);
		FieldElement e = FieldElement.Subtract(in sum, in xySquared);
		FieldElement g = FieldElement.Subtract(in xx, in yy);
		FieldElement f = FieldElement.Add(in zz2, in g);
		return new EdwardsPoint(FieldElement.Multiply(in e, in f), FieldElement.Multiply(in g, in sum), FieldElement.Multiply(in f, in g), FieldElement.Multiply(in e, in sum));
	}

	/// <summary>
	/// A Montgomery ladder over bits 255 down to 0 of the little-endian scalar q, which needs at
	/// least 32 bytes, keeping other = result + p. A set bit swaps the pair before the add and
	/// double and swaps it back after, so every bit costs the same operations.
	/// </summary>
	public static EdwardsPoint Multiply(in EdwardsPoint p, ReadOnlySpan<byte> q)
	{
		EdwardsPoint result = Identity();
		EdwardsPoint other = p;
		for (int bit = 255; bit >= 0; bit--)
		{
			ulong swap = (ulong)((q[bit >> 3] >> (bit & 7)) & 1);
			ConditionalSwap(ref result, ref other, swap);
			other = Add(in result, in other);
			result = DoublePoint(in result);
			ConditionalSwap(ref result, ref other, swap);
		}
		return result;
	}

	private static void ConditionalSwap(ref EdwardsPoint first, ref EdwardsPoint second, ulong swap)
	{
		// All four coordinates swap with one flag, so the points are exchanged whole or not at
		// all.
		FieldElement r = first.x;
		FieldElement s = first.y;
		FieldElement s2 = first.z;
		FieldElement s3 = first.t;
		FieldElement r2 = second.x;
		FieldElement s4 = second.y;
		FieldElement s5 = second.z;
		FieldElement s6 = second.t;
		FieldElement.ConditionalSwap(ref r, ref r2, swap);
		FieldElement.ConditionalSwap(ref s, ref s4, swap);
		FieldElement.ConditionalSwap(ref s2, ref s5, swap);
		FieldElement.ConditionalSwap(ref s3, ref s6, swap);
		first = new EdwardsPoint(r, s, s2, s3);
		second = new EdwardsPoint(r2, s4, s5, s6);
	}

	private static EdwardsPoint ComputeGenerator()
	{
		Span<byte> span = stackalloc byte[32];
		FieldElement four = FieldElement.FromUInt64(4uL);
		FieldElement five = FieldElement.FromUInt64(5uL);
		FieldElement inverse = FieldElement.Invert(in five);
		FieldElement.Multiply(in four, in inverse).ToBytes(span);
		if (!Decode(span, out var result))
		{
			throw new InvalidOperationException(StringTable.GetString51());
		}
		return result;
	}

	static EdwardsPoint()
	{
		FieldElement numerator = FieldElement.FromUInt64(121665uL);
		FieldElement negated = FieldElement.Negate(in numerator);
		FieldElement denominator = FieldElement.FromUInt64(121666uL);
		FieldElement inverse = FieldElement.Invert(in denominator);
		EdwardsD = FieldElement.Multiply(in negated, in inverse);
		EdwardsD2 = FieldElement.Add(in EdwardsD, in EdwardsD);
		SqrtMinusOne = FieldElement.ExponentConstant;
		// This runs last because Decode reads EdwardsD and SqrtMinusOne.
		GeneratorPoint = ComputeGenerator();
	}
}
