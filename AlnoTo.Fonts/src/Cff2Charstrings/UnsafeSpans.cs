/*
 * Reinterprets a reference to one type as a span or element reference of another type, without
 * copying; callers must keep length and offset inside the referenced memory.
 */
using System.Buffers.Binary;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace Cff2Charstrings;

internal sealed class UnsafeSpans
{
    internal static ReadOnlySpan<TTo> AsReadOnlySpan<TFrom, TTo>(in TFrom buffer, int length)
        => MemoryMarshal.CreateReadOnlySpan(ref Unsafe.As<TFrom, TTo>(ref Unsafe.AsRef(in buffer)), length);

    internal static ref TTo RefAs<TFrom, TTo>(ref TFrom buffer, int elementOffset)
        => ref Unsafe.Add(ref Unsafe.As<TFrom, TTo>(ref buffer), elementOffset);
}
