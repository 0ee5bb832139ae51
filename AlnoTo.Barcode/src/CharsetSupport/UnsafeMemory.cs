/*
 * Reinterprets a reference to a TFromT value as a span or element reference of TToT over the same
 * memory, without copying, using Unsafe.As and MemoryMarshal. Lengths and indexes count TToT
 * elements and are not checked, so the caller must make sure that much memory exists.
 */
namespace CharsetSupport;

internal sealed class UnsafeMemory
{
    internal static System.ReadOnlySpan<TToT> CastReadOnlySpan<TFromT, TToT>(in TFromT buffer, int length) => System.Runtime.InteropServices.MemoryMarshal.CreateReadOnlySpan (in System.Runtime.CompilerServices.Unsafe.As<TFromT, TToT> (ref System.Runtime.CompilerServices.Unsafe.AsRef (in buffer)), length);

    internal static System.Span<TToT> CastSpan<TFromT, TToT>(ref TFromT reference, int length) => System.Runtime.InteropServices.MemoryMarshal.CreateSpan (ref System.Runtime.CompilerServices.Unsafe.As<TFromT, TToT> (ref reference), length);

    internal static ref TToT ElementRef<TFromT, TToT>(ref TFromT reference, int index) => ref System.Runtime.CompilerServices.Unsafe.Add (ref System.Runtime.CompilerServices.Unsafe.As<TFromT, TToT> (ref reference), index);
}
