/*
 * Reduces little-endian byte scalars modulo the order held in OrderLimb0–OrderLimb3, whose top
 * limb 2^60 puts its highest bit at 2^252. Reduce accepts up to 64 bytes, and MultiplyAdd forms
 * e·f + g as an eight-limb product. Both hand eight limbs to ReduceLimbs, which writes a 32-byte
 * remainder. IsLessThanOrder tests whether 32 bytes are already below the order.
 */
using System;
using System.Buffers.Binary;

namespace Curve25519Field;

internal static class Scalar
{
	private const ulong OrderLimb0 = 6346243789798364141uL;

	private const ulong OrderLimb1 = 1503914060200516822uL;

	private const ulong OrderLimb2 = 0uL;

	private const ulong OrderLimb3 = 1152921504606846976uL;

	public static void Reduce(ReadOnlySpan<byte> e, Span<byte> r)
	{
		Span<ulong> span = stackalloc ulong[8];
		span.Clear();
		for (int i = 0; i < e.Length; i++)
		{
			ref ulong reference = ref span[i >> 3];
			// Byte i lands in limb i/8 at bit 8·(i mod 8), so e may hold at most 64 bytes.
			reference |= (ulong)e[i] << (i & 7) * 8;
		}
		ReduceLimbs(span, r);
	}

	public static void MultiplyAdd(ReadOnlySpan<byte> e, ReadOnlySpan<byte> f, ReadOnlySpan<byte> g, Span<byte> h)
	{
		Span<ulong> left = stackalloc ulong[4];
		Span<ulong> right = stackalloc ulong[4];
		Span<ulong> product = stackalloc ulong[8];
		for (int i = 0; i < 4; i++)
		{
			left[i] = BinaryPrimitives.ReadUInt64LittleEndian(e.Slice(i * 8));
			right[i] = BinaryPrimitives.ReadUInt64LittleEndian(f.Slice(i * 8));
			product[i] = BinaryPrimitives.ReadUInt64LittleEndian(g.Slice(i * 8));
		}
		// g preloaded into the low limbs makes the accumulated result e·f + g.
		product.Slice(4).Clear();
		for (int j = 0; j < 4; j++)
		{
			ulong carry = 0uL;
			for (int k = 0; k < 4; k++)
			{
				ulong low;
				ulong high = Math.BigMul(left[j], right[k], out low);
				UInt128 sum = (UInt128)product[j + k] + (UInt128)low + (UInt128)carry;
				product[j + k] = (ulong)sum;
				carry = high + (ulong)(sum >> 64);
			}
			for (int l = j + 4; l < 8; l++)
			{
				UInt128 sum2 = (UInt128)product[l] + (UInt128)carry;
				product[l] = (ulong)sum2;
				carry = (ulong)(sum2 >> 64);
			}
		}
		ReduceLimbs(product, h);
		product.Clear();
		left.Clear();
		right.Clear();
	}

	/// <summary>
	/// Limbs are compared from the top and the first differing limb decides; a value equal to the
	/// order returns false.
	/// </summary>
	public static bool IsLessThanOrder(ReadOnlySpan<byte> e)
	{
		Span<ulong> order = [OrderLimb0, OrderLimb1, OrderLimb2, OrderLimb3];
		for (int limb = 3; limb >= 0; limb--)
		{
			ulong value = BinaryPrimitives.ReadUInt64LittleEndian(e.Slice(limb * 8));
			if (value != order[limb])
			{
				return value < order[limb];
			}
		}
		return false;
	}

	private static void ReduceLimbs(ReadOnlySpan<ulong> e, Span<byte> r)
	{
		ulong r0 = 0uL;
		ulong r1 = 0uL;
		ulong r2 = 0uL;
		ulong r3 = 0uL;
		// Bit-serial long division over all 512 bits: shift the remainder left, bring in the next
		// bit, then subtract the order unless that borrows. The remainder stays below the order,
		// under 2^253, so the shift loses no bits.
		for (int index = 511; index >= 0; index--)
		{
			// The shift by index uses index mod 64, since C# masks ulong shift counts to six bits.
			ulong bit = (e[index >> 6] >> index) & 1;
			r3 = (r3 << 1) | (r2 >> 63);
			r2 = (r2 << 1) | (r1 >> 63);
			r1 = (r1 << 1) | (r0 >> 63);
			r0 = (r0 << 1) | bit;
			ulong d0 = SubtractWithBorrow(r0, 6346243789798364141uL, 0uL, out var borrow);
			ulong d1 = SubtractWithBorrow(r1, 1503914060200516822uL, borrow, out borrow);
			ulong d2 = SubtractWithBorrow(r2, 0uL, borrow, out borrow);
			ulong d3 = SubtractWithBorrow(r3, 1152921504606846976uL, borrow, out borrow);
			ulong mask = 0 - borrow;
			r0 = (r0 & mask) | (d0 & ~mask);
			r1 = (r1 & mask) | (d1 & ~mask);
			r2 = (r2 & mask) | (d2 & ~mask);
			r3 = (r3 & mask) | (d3 & ~mask);
		}
		BinaryPrimitives.WriteUInt64LittleEndian(r, r0);
		BinaryPrimitives.WriteUInt64LittleEndian(r.Slice(8), r1);
		BinaryPrimitives.WriteUInt64LittleEndian(r.Slice(16), r2);
		BinaryPrimitives.WriteUInt64LittleEndian(r.Slice(24), r3);
	}

	private static ulong SubtractWithBorrow(ulong u, ulong v, ulong w, out ulong x)
	{
		ulong num = u - v - w;
		// The top bit of this expression is set exactly when u − v − w went below zero, which
		// gives the borrow out.
		x = (~u & v | ~(u ^ v) & num) >> 63;
		return num;
	}
}
