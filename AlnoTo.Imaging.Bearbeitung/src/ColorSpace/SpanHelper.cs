/*
 * Reinterprets a reference to one type as a read-only span or element reference of another type,
 * over the same memory without copying.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace ColorSpace;

internal sealed class SpanHelper
{
    /// <summary>
    /// The caller must ensure that length TTo elements fit within buffer's memory.
    /// </summary>
    internal static ReadOnlySpan<TTo> AsReadOnlySpan<TFrom, TTo>(in TFrom buffer, int length)
        => MemoryMarshal.CreateReadOnlySpan(ref Unsafe.As<TFrom, TTo>(ref Unsafe.AsRef(in buffer)), length);

    /// <summary>
    /// index counts TTo elements from value's address and is not bounds-checked.
    /// </summary>
    internal static ref TTo GetElementRef<TFrom, TTo>(ref TFrom value, int index)
        => ref Unsafe.Add(ref Unsafe.As<TFrom, TTo>(ref value), index);
}
