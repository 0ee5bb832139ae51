using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace Memory.Reinterpret;

internal sealed class SpanReinterpreter
{
    /// <summary>
    /// Create a read-only Span instance over a buffer, read as elements of S.
    /// </summary>
    internal static ReadOnlySpan<S> AsReadOnlySpan<B, S>(in B buffer, int length)
    {
        // length counts S elements, not bytes, and nothing checks it against the storage behind
        // buffer.
        return MemoryMarshal.CreateReadOnlySpan(
            ref Unsafe.As<B, S>(ref Unsafe.AsRef(in buffer)),
            length);
    }

    /// <summary>
    /// Create a mutable Span instance over a buffer, read as elements of S.
    /// </summary>
    internal static Span<S> AsSpan<B, S>(ref B buffer, int length)
    {
        return MemoryMarshal.CreateSpan(
            ref Unsafe.As<B, S>(ref buffer),
            length);
    }

    internal static ref S ElementRef<B, S>(ref B buffer, int indx)
    {
        // indx counts S elements and is never bounds-checked.
        return ref Unsafe.Add(ref Unsafe.As<B, S>(ref buffer), indx);
    }
}
