/*
 * Provides arithmetic modulo p = 2^255 − 19 and, on top of it, a map from 32 input bytes to a
 * Curve25519 x-coordinate. FieldElement stores a value in five 51-bit limbs and folds overflow
 * past 2^255 back into the lowest limb as a multiple of 19. Only ToBytes produces canonical bytes,
 * and equality and sign tests go through it. X25519Ladder.Multiply reads the input as u, forms a
 * candidate x from it, and tests whether the curve equation's right side has a square root there.
 * It then picks one of two candidates. Exponentiation by fixed byte-table exponents supplies
 * inversion and the square root.
 */
using System;
using System.Numerics;
using System.Security.Cryptography;

namespace Curve25519Field;

static class X25519Ladder
{
    /// <summary>
    /// Curve25519's Montgomery coefficient A; the method below writes the same value as literals.
    /// </summary>
    const ulong MontgomeryA = 486662;

    public static void Multiply(ReadOnlySpan<byte> eingabe, Span<byte> ziel)
    {
        if (eingabe.Length != 32 || ziel.Length != 32)
            throw new ArgumentException(StringTables.StringTable.GetString39());

        // FromBytes drops bit 255, so inputs that differ only in that bit give the same output.
        FieldElement u = FieldElement.FromBytes(eingabe);
        FieldElement twoUSquared = FieldElement.Square(in u);
        twoUSquared = FieldElement.Add(in twoUSquared, in twoUSquared);
        FieldElement denominator, x1Numerator, scratch, denominatorCubed, rhs, ratioBase, root;
        ulong isSquare;
        FieldElement candidate;
        ulong useFirst;
        FieldElement xNumerator;

        FieldElement temp = FieldElement.One();
        // d = 1 + 2u² is the shared denominator. The first candidate is x1 = −A/d, kept as the
        // numerator −A over d.
        denominator = FieldElement.Add(in twoUSquared, in temp);
        temp = FieldElement.FromUInt64(486662UL);
        x1Numerator = FieldElement.Negate(in temp);
        scratch = FieldElement.Square(in denominator);
        denominatorCubed = FieldElement.Multiply(in scratch, in denominator);
        temp = FieldElement.FromUInt64(486662UL);
        // These steps build rhs = −A·(d² − 2A²u²), which is the numerator of x1³ + A·x1² + x1 when
        // that expression is written over d³.
        rhs = FieldElement.Multiply(in temp, in twoUSquared);
        rhs = FieldElement.Multiply(in rhs, in x1Numerator);
        rhs = FieldElement.Add(in rhs, in scratch);
        rhs = FieldElement.Multiply(in rhs, in x1Numerator);
        // With v = d³, ratioBase becomes rhs·d⁹ = rhs·v³ and scratch becomes rhs·d²¹ = rhs·v⁷.
        // These are the inputs to a square root of rhs/v taken with one exponentiation and no
        // inversion.
        ratioBase = FieldElement.Square(in denominatorCubed);
        scratch = FieldElement.Square(in ratioBase);
        ratioBase = FieldElement.Multiply(in ratioBase, in denominatorCubed);
        ratioBase = FieldElement.Multiply(in ratioBase, in rhs);
        scratch = FieldElement.Multiply(in scratch, in ratioBase);

        root = FieldElement.PowSqrtExponent(in scratch);
        root = FieldElement.Multiply(in root, in ratioBase);
        // The second root candidate is root times ExponentConstant; it is used when root alone
        // fails the check below.
        var rootTimesSqrtMinusOne = FieldElement.Multiply(in root, in FieldElement.ExponentConstant);
        scratch = FieldElement.Square(in root);
        scratch = FieldElement.Multiply(in scratch, in denominatorCubed);
        // isSquare is 1 when root²·d³ = rhs, that is, when root is a square root of rhs/d³.
        isSquare = ToUInt64(FieldElement.IsEqual(in scratch, in rhs));
        candidate = rootTimesSqrtMinusOne;
        // If isSquare is 1, the swap moves root into candidate; otherwise candidate keeps the
        // multiplied root. The choice is made with masks, not branches.
        FieldElement.ConditionalSwap(ref candidate, ref root, isSquare);
        var x2Numerator = FieldElement.Multiply(in x1Numerator, in twoUSquared);
        scratch = FieldElement.Square(in candidate);
        scratch = FieldElement.Multiply(in scratch, in denominatorCubed);
        // useFirst is 1 when candidate squares to rhs/d³, meaning x1 lies on the curve. In that
        // case x = x1; otherwise x = x2 = x1·2u².
        useFirst = ToUInt64(FieldElement.IsEqual(in scratch, in rhs));
        xNumerator = x2Numerator;
        FieldElement.ConditionalSwap(ref xNumerator, ref x1Numerator, useFirst);
        temp = FieldElement.Invert(in denominator);
        // Returns xNumerator / d, reduced and written as 32 little-endian bytes.
        FieldElement.Multiply(in xNumerator, in temp).ToBytes(ziel);
    }

    static ulong ToUInt64(bool wert) => wert ? 1UL : 0UL;
}

/// <summary>
/// A field element modulo 2^255 − 19, with value limb0 + limb1·2^51 + limb2·2^102 + limb3·2^153 +
/// limb4·2^204. Between operations a limb may run slightly above 51 bits, and the value need not be
/// below p. Only ToBytes yields the canonical form.
/// </summary>
readonly struct FieldElement
{
    const ulong Mask51 = (1UL << 51) - 1;

    readonly ulong limb0;
    readonly ulong limb1;
    readonly ulong limb2;
    readonly ulong limb3;
    readonly ulong limb4;

    /// <summary>
    /// Holds 2 raised to the exponent in the static constructor's table; X25519Ladder.Multiply uses
    /// it for its second root candidate.
    /// </summary>
    public static readonly FieldElement ExponentConstant;

    FieldElement(ulong l0, ulong l1, ulong l2, ulong l3, ulong l4)
    {
        limb0 = l0;
        limb1 = l1;
        limb2 = l2;
        limb3 = l3;
        limb4 = l4;
    }

    public static FieldElement Zero() => default;
    public static FieldElement One() => new(1, 0, 0, 0, 0);

    /// <summary>
    /// Keeps only the low 51 bits: 486662 fits, while any value of 2^51 or more loses its high
    /// bits.
    /// </summary>
    public static FieldElement FromUInt64(ulong value)
        => new(value & Mask51, 0, 0, 0, 0);

    public static FieldElement FromBytes(ReadOnlySpan<byte> bytes)
    {
        var w0 = System.Buffers.Binary.BinaryPrimitives.ReadUInt64LittleEndian(bytes);
        var w1 = System.Buffers.Binary.BinaryPrimitives.ReadUInt64LittleEndian(bytes[8..]);
        var w2 = System.Buffers.Binary.BinaryPrimitives.ReadUInt64LittleEndian(bytes[16..]);
        var w3 = System.Buffers.Binary.BinaryPrimitives.ReadUInt64LittleEndian(bytes[24..]);
        // Splits four little-endian 64-bit words at bit offsets 0, 51, 102, 153 and 204, and the
        // last mask drops bit 255. The value is not reduced below p, and a span shorter than 32
        // bytes makes the reads throw.
        return new FieldElement(
            w0 & Mask51,
            ((w0 >> 51) | (w1 << 13)) & Mask51,
            ((w1 >> 38) | (w2 << 26)) & Mask51,
            ((w2 >> 25) | (w3 << 39)) & Mask51,
            (w3 >> 12) & Mask51);
    }

    public void ToBytes(Span<byte> ziel)
    {
        // Two carry passes bring each limb to 51 bits, with the second pass settling what the
        // first pass's ×19 fold left over. The value may still be p or more.
        var (r0, r1, r2, r3, r4) = Carry(limb0, limb1, limb2, limb3, limb4);
        (r0, r1, r2, r3, r4) = Carry(r0, r1, r2, r3, r4);
        // q ends as 1 exactly when value + 19 reaches 2^255, meaning value ≥ p. For value = p, r0
        // + 19 = 2^51, and each later limb, 2^51 − 1, gains a carry of 1, so q = 1.
        var q = ((r0 + 19UL) >> 51);
        q = ((r1 + q) >> 51);
        q = ((r2 + q) >> 51);
        q = ((r3 + q) >> 51);
        q = ((r4 + q) >> 51);
        // Adding 19·q and dropping bit 255 subtracts p once; for value = p, every limb becomes 0.
        r0 += 19UL * q;
        r1 += r0 >> 51;
        r0 &= Mask51;
        r2 += r1 >> 51;
        r1 &= Mask51;
        r3 += r2 >> 51;
        r2 &= Mask51;
        r4 += r3 >> 51;
        r3 &= Mask51;
        r4 &= Mask51;
        // Packs the limbs back into four little-endian words, the inverse of FromBytes' split.
        System.Buffers.Binary.BinaryPrimitives.WriteUInt64LittleEndian(ziel, r0 | (r1 << 51));
        System.Buffers.Binary.BinaryPrimitives.WriteUInt64LittleEndian(ziel[8..], (r1 >> 13) | (r2 << 38));
        System.Buffers.Binary.BinaryPrimitives.WriteUInt64LittleEndian(ziel[16..], (r2 >> 26) | (r3 << 25));
        System.Buffers.Binary.BinaryPrimitives.WriteUInt64LittleEndian(ziel[24..], (r3 >> 39) | (r4 << 12));
    }

    public static FieldElement Add(in FieldElement left, in FieldElement right)
    {
        // Limbwise sums stay far below 2^64, so one carry pass restores 51-bit limbs.
        var (r0, r1, r2, r3, r4) = Carry(
            left.limb0 + right.limb0,
            left.limb1 + right.limb1,
            left.limb2 + right.limb2,
            left.limb3 + right.limb3,
            left.limb4 + right.limb4);
        return new FieldElement(r0, r1, r2, r3, r4);
    }

    public static FieldElement Subtract(in FieldElement left, in FieldElement right)
    {
        // Each of right's limbs is taken from left's limb plus a large constant, so no limb wraps
        // below zero while right's limbs stay under those constants.
        var (r0, r1, r2, r3, r4) = Carry(
            left.limb0 + 0xFFFFFFFFFFFDAUL - right.limb0,
            left.limb1 + 0xFFFFFFFFFFFFEUL - right.limb1,
            left.limb2 + 0xFFFFFFFFFFFFEUL - right.limb2,
            left.limb3 + 0xFFFFFFFFFFFFEUL - right.limb3,
            left.limb4 + 0xFFFFFFFFFFFFEUL - right.limb4);
        return new FieldElement(r0, r1, r2, r3, r4);
    }

    public static FieldElement Negate(in FieldElement value)
    {
        var zero = Zero();
        // Computed as 0 − value, so it has the same limb bound as Subtract.
        return Subtract(in zero, in value);
    }

    public static FieldElement Multiply(in FieldElement left, in FieldElement right)
    {
        // Partial products that land at 2^255 or higher wrap to the low limbs times 19, since
        // 2^255 ≡ 19 mod p. Pre-multiplying right's upper limbs by 19 folds that in. Each p_i sums
        // five 128-bit products.
        var right1x19 = right.limb1 * 19UL;
        var right2x19 = right.limb2 * 19UL;
        var right3x19 = right.limb3 * 19UL;
        var right4x19 = right.limb4 * 19UL;

        var p0 = MultiplyWide(left.limb0, right.limb0) + MultiplyWide(left.limb1, right4x19) + MultiplyWide(left.limb2, right3x19) + MultiplyWide(left.limb3, right2x19) + MultiplyWide(left.limb4, right1x19);
        var p1 = MultiplyWide(left.limb0, right.limb1) + MultiplyWide(left.limb1, right.limb0) + MultiplyWide(left.limb2, right4x19) + MultiplyWide(left.limb3, right3x19) + MultiplyWide(left.limb4, right2x19);
        var p2 = MultiplyWide(left.limb0, right.limb2) + MultiplyWide(left.limb1, right.limb1) + MultiplyWide(left.limb2, right.limb0) + MultiplyWide(left.limb3, right4x19) + MultiplyWide(left.limb4, right3x19);
        var p3 = MultiplyWide(left.limb0, right.limb3) + MultiplyWide(left.limb1, right.limb2) + MultiplyWide(left.limb2, right.limb1) + MultiplyWide(left.limb3, right.limb0) + MultiplyWide(left.limb4, right4x19);
        var p4 = MultiplyWide(left.limb0, right.limb4) + MultiplyWide(left.limb1, right.limb3) + MultiplyWide(left.limb2, right.limb2) + MultiplyWide(left.limb3, right.limb1) + MultiplyWide(left.limb4, right.limb0);
        return ReduceWide(p0, p1, p2, p3, p4);
    }

    public static FieldElement Square(in FieldElement value)
    {
        // Uses the symmetry of squaring: each cross term appears twice, so one factor is doubled
        // (twice0, twice1, limb4x38). This drops each column from five products to three.
        var twice0 = value.limb0 * 2UL;
        var twice1 = value.limb1 * 2UL;
        var limb3x19 = value.limb3 * 19UL;
        var limb4x19 = value.limb4 * 19UL;
        var limb4x38 = limb4x19 * 2UL;

        var p0 = MultiplyWide(value.limb0, value.limb0) + MultiplyWide(twice1, limb4x19) + MultiplyWide(value.limb2 * 2UL, limb3x19);
        var p1 = MultiplyWide(twice0, value.limb1) + MultiplyWide(value.limb2, limb4x38) + MultiplyWide(value.limb3, limb3x19);
        var p2 = MultiplyWide(twice0, value.limb2) + MultiplyWide(value.limb1, value.limb1) + MultiplyWide(value.limb3, limb4x38);
        var p3 = MultiplyWide(twice0, value.limb3) + MultiplyWide(twice1, value.limb2) + MultiplyWide(value.limb4, limb4x19);
        var p4 = MultiplyWide(twice0, value.limb4) + MultiplyWide(twice1, value.limb3) + MultiplyWide(value.limb2, value.limb2);
        return ReduceWide(p0, p1, p2, p3, p4);
    }

    public static FieldElement Invert(in FieldElement value) => Pow(in value, InverseExponent());
    public static FieldElement PowSqrtExponent(in FieldElement value) => Pow(in value, SqrtExponent());

    public static FieldElement Pow(in FieldElement value, ReadOnlySpan<byte> exponent)
    {
        // Left-to-right square-and-multiply over 256 bits read little-endian, where bit 0 is the
        // low bit of exponent[0]. For exponent 5 (byte 0 = 0x05), the last three rounds give v,
        // then v², then v⁴·v = v⁵. The exponent must be at least 32 bytes.
        var result = One();
        for (var bit = 255; bit >= 0; bit--)
        {
            result = Square(in result);
            if ((exponent[bit >> 3] >> (bit & 7) & 1) != 0)
                result = Multiply(in result, in value);
        }
        return result;
    }

    public static void ConditionalSwap(ref FieldElement first, ref FieldElement second, ulong swap)
    {
        // swap must be 0 or 1. With 1, 0 − 1 wraps to all ones and each limb is exchanged through
        // its XOR difference; with 0, both stay unchanged.
        var mask = 0UL - swap;
        var t0 = mask & (first.limb0 ^ second.limb0);
        var t1 = mask & (first.limb1 ^ second.limb1);
        var t2 = mask & (first.limb2 ^ second.limb2);
        var t3 = mask & (first.limb3 ^ second.limb3);
        var t4 = mask & (first.limb4 ^ second.limb4);
        first = new FieldElement(first.limb0 ^ t0, first.limb1 ^ t1, first.limb2 ^ t2, first.limb3 ^ t3, first.limb4 ^ t4);
        second = new FieldElement(second.limb0 ^ t0, second.limb1 ^ t1, second.limb2 ^ t2, second.limb3 ^ t3, second.limb4 ^ t4);
    }

    public int IsNegative()
    {
        Span<byte> bytes = stackalloc byte[32];
        ToBytes(bytes);
        // Reads the low bit of the canonical encoding, so different limb forms of the same value
        // give the same answer.
        return bytes[0] & 1;
    }

    public static bool IsEqual(in FieldElement left, in FieldElement right)
    {
        Span<byte> leftBytes = stackalloc byte[32];
        Span<byte> rightBytes = stackalloc byte[32];
        left.ToBytes(leftBytes);
        right.ToBytes(rightBytes);
        // Compares canonical encodings, so equal values in different limb forms compare equal;
        // FixedTimeEquals takes time independent of where the bytes differ.
        return CryptographicOperations.FixedTimeEquals(leftBytes, rightBytes);
    }

    static ReadOnlySpan<byte> InverseExponent() =>
    [
        0xEB, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF,
        0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0x7F
    ];

    static ReadOnlySpan<byte> SqrtExponent() =>
    [
        0xFD, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF,
        0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0x0F
    ];

    static System.UInt128 MultiplyWide(ulong left, ulong right)
    {
        // Math.BigMul returns the high 64 bits and outputs the low 64, together forming the full
        // 128-bit product.
        var high = Math.BigMul(left, right, out var low);
        return new System.UInt128(high, low);
    }

    static FieldElement ReduceWide(
        System.UInt128 p0,
        System.UInt128 p1,
        System.UInt128 p2,
        System.UInt128 p3,
        System.UInt128 p4)
    {
        // Carries each 128-bit column into the next and keeps 51 bits per limb. The carry out of
        // p4 wraps into r0 times 19, and a final step moves r0's overflow into r1, which may then
        // sit slightly above 51 bits.
        p1 += (ulong)(p0 >> 51);
        var r0 = (ulong)p0 & Mask51;
        p2 += (ulong)(p1 >> 51);
        var r1 = (ulong)p1 & Mask51;
        p3 += (ulong)(p2 >> 51);
        var r2 = (ulong)p2 & Mask51;
        p4 += (ulong)(p3 >> 51);
        var r3 = (ulong)p3 & Mask51;
        var carry = (ulong)(p4 >> 51);
        var r4 = (ulong)p4 & Mask51;

        r0 += carry * 19UL;
        r1 += r0 >> 51;
        r0 &= Mask51;
        return new FieldElement(r0, r1, r2, r3, r4);
    }

    static (ulong, ulong, ulong, ulong, ulong) Carry(
        ulong r0,
        ulong r1,
        ulong r2,
        ulong r3,
        ulong r4)
    {
        // One carry chain runs from limb0 to limb4. The overflow above limb4 then folds back ×19
        // into limb0, whose own carry goes to limb1.
        r1 += r0 >> 51;
        r0 &= Mask51;
        r2 += r1 >> 51;
        r1 &= Mask51;
        r3 += r2 >> 51;
        r2 &= Mask51;
        r4 += r3 >> 51;
        r3 &= Mask51;
        r0 += (r4 >> 51) * 19UL;
        r4 &= Mask51;
        r1 += r0 >> 51;
        r0 &= Mask51;
        return (r0, r1, r2, r3, r4);
    }

    static FieldElement()
    {
        // ExponentConstant is computed once, at type initialization, by raising 2 to the table's
        // exponent.
        var two = FromUInt64(2);
        ExponentConstant = Pow(in two, [
            0xFB, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF,
            0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0x1F
        ]);
    }
}
