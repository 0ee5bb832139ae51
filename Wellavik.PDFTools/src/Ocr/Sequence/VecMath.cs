/*
 * Provides double kernels for dot products and scaled adds. Each method runs a Vector<double> loop
 * over whole vector-sized chunks when hardware acceleration is on and the span holds at least one
 * vector. A scalar loop then handles the remaining elements. The first span's length decides how
 * many elements are processed. Because the vector path adds values lane by lane, its rounding can
 * differ slightly from a purely scalar sum.
 */
namespace Wellavik.PDFTools.Ocr.Sequence
{
    using System;
    using System.Numerics;
    using System.Runtime.InteropServices;

    /// <summary>
    /// Vektorisierte double-Primitive &#252;ber <see cref="Vector{T}"/>
    /// (SIMD, falls hardwarebeschleunigt), mit skalarer Restschleife.
    /// </summary>
    internal static class VecMath
    {
        /// <summary>
        /// Skalarprodukt zweier gleich langer Spannen.
        /// </summary>
        internal static double Dot(ReadOnlySpan<double> a, ReadOnlySpan<double> b)
        {
            int Count = a.Length;
            int Index = 0;
            double Sum = 0;
            if (Vector.IsHardwareAccelerated && Count >= Vector<double>.Count)
            {
                Vector<double> Accumulator = Vector<double>.Zero;
                // MemoryMarshal.Cast covers only whole vectors. With 10 elements and 4 lanes it
                // yields 2 vectors covering 8 elements, and the scalar loop handles indices 8 and
                // 9.
                ReadOnlySpan<Vector<double>> VA = MemoryMarshal.Cast<double, Vector<double>>(a);
                // Slicing b to Count gives both casts the same number of vectors; the slice throws
                // if b is shorter than a.
                ReadOnlySpan<Vector<double>> VB = MemoryMarshal.Cast<double, Vector<double>>(b[..Count]);
                for (int VectorIndex = 0; VectorIndex < VA.Length; VectorIndex++)
                { Accumulator += VA[VectorIndex] * VB[VectorIndex]; }
                // Lanes are combined into one sum only once, after the vector loop.
                Sum = Vector.Sum(Accumulator);
                Index = VA.Length * Vector<double>.Count;
            }
            for (; Index < Count; Index++)
            { Sum += a[Index] * b[Index]; }
            return Sum;
        }

        /// <summary>
        /// <paramref name="y"/>[i] += <paramref name="a"/> * <paramref name="x"/>[i] f&#252;r die
        /// L&#228;nge von <paramref name="x"/> (SAXPY).
        /// </summary>
        internal static void AddScaled(double a, ReadOnlySpan<double> x, Span<double> y)
        {
            int Count = x.Length;
            int Index = 0;
            if (Vector.IsHardwareAccelerated && Count >= Vector<double>.Count)
            {
                Vector<double> Scale = new(a);
                ReadOnlySpan<Vector<double>> VX = MemoryMarshal.Cast<double, Vector<double>>(x);
                // y is sliced to the length of x, so any elements of y beyond that length are left
                // unchanged.
                Span<Vector<double>> VY = MemoryMarshal.Cast<double, Vector<double>>(y[..Count]);
                for (int VectorIndex = 0; VectorIndex < VX.Length; VectorIndex++)
                { VY[VectorIndex] += Scale * VX[VectorIndex]; }
                Index = VX.Length * Vector<double>.Count;
            }
            for (; Index < Count; Index++)
            { y[Index] += a * x[Index]; }
        }
    }
}
