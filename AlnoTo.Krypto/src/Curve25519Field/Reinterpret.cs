/*
 * Offers generic helpers that view a reference as a span, or as an element, of another type
 * without copying. Each casts the reference with Unsafe.As and then builds a span or offsets it
 * through MemoryMarshal and Unsafe.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace Curve25519Field {
	/// <summary>
	/// Enthält Methoden, um Speicher als <see cref="Span{T}"/> eines anderen Elementtyps zu betrachten.
	/// </summary>
	internal sealed class Reinterpret {
		/// <inheritdoc cref="System.Runtime.InteropServices.MemoryMarshal.CreateReadOnlySpan{T}"/>		
		internal static ReadOnlySpan<TTarget> AsReadOnlySpan<TSource, TTarget>(in TSource buffer, int length) {
			// length counts TTarget elements, not TSource elements, and it is not checked against
			// the size of the memory behind buffer.
			return System.Runtime.InteropServices.MemoryMarshal.CreateReadOnlySpan(
				length: length,
				reference: ref Unsafe.As<TSource, TTarget>(ref Unsafe.AsRef(in buffer)));
		}

		/// <inheritdoc cref="System.Runtime.InteropServices.MemoryMarshal.CreateSpan{T}"/>
		internal static Span<TTarget> AsSpan<TSource, TTarget>(ref TSource reference, int length) {
			return System.Runtime.InteropServices.MemoryMarshal.CreateSpan(
				length: length,
				reference: ref Unsafe.As<TSource, TTarget>(ref reference));
		}

		/// <summary>
		/// Liefert eine Referenz auf das Element am angegebenen Versatz, als <typeparamref name="TTarget"/> betrachtet.
		/// </summary>
		internal static ref TTarget RefAt<TSource, TTarget>(ref TSource span, int offset) {
			// offset counts TTarget-sized steps, so with TSource byte and TTarget ulong, an offset
			// of 2 moves 16 bytes.
			return ref Unsafe.Add(
				source: ref Unsafe.As<TSource, TTarget>(ref span),
				elementOffset: offset);
		}
	}
}
