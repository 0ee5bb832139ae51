using System;
using System.Collections.Generic;
using System.Text;
using CharsetSupport;

namespace AlnoTo.Barcode;

/// <summary>
/// Encodes and lays out a QR Code, exposing the symbol as a module matrix.
/// Supports selecting the error-correction level, version, mask and mode.
/// </summary>
/// <remarks>
/// Only the numeric, alphanumeric, and byte modes are available; Kanji and ECI are not supported.
/// </remarks>
public static class QrCodeEncoder
{
	/// <summary>
	/// Encodes <paramref name="text"/> into a QR Code module matrix using the default options.
	/// </summary>
	/// <param name="text">The text to encode. It must be non-empty.</param>
	/// <returns>
	/// A <see cref="QrModuleMatrix"/> of the encoded <paramref name="text"/>.
	/// </returns>
	public static QrModuleMatrix Encode(string text)
		=> Encode(text, new QrEncodeOptions());

	/// <summary>
	/// Encodes <paramref name="text"/> into a QR Code module matrix.
	/// </summary>
	/// <param name="text">The text to encode. It must be non-empty.</param>
	/// <param name="level">The error-correction level applied to the symbol.</param>
	/// <exception cref="ArgumentNullException">
	/// The exception that is thrown when a required value is <see langword="null"/>.
	/// </exception>
	/// <exception cref="ArgumentOutOfRangeException">
	/// The exception that is thrown when a provided value is outside of the inclusive range.
	/// </exception>
	/// <returns>
	/// A <see cref="QrModuleMatrix"/> of the encoded <paramref name="text"/>.
	/// </returns>
	public static QrModuleMatrix Encode(string text, QrErrorCorrectionLevel level)
		=> Encode(text, new QrEncodeOptions { ErrorCorrectionLevel = level });

	/// <inheritdoc cref="Encode(string, QrErrorCorrectionLevel)"/>
	/// <param name="options">
	/// The options controlling Version, Mask, and Mode selection.
	/// </param>
	public static QrModuleMatrix Encode(string text, QrEncodeOptions options)
	{
		ArgumentNullException.ThrowIfNull(text);
		ArgumentNullException.ThrowIfNull(options);

		if (text.Length == 0)
		{
			throw new QrEncodingException("Text to encode must not be empty.");
		}

		_Validate(options);

		// Only a caller-chosen mode is checked against the text; a detected mode is taken to fit.
		var mode = options.Mode ?? SegmentEncoder.DetectMode(text);
		if (options.Mode is not null && !SegmentEncoder.IsValidFor(text, mode))
		{
			throw new QrEncodingException($"The text cannot be encoded in the requested mode ({mode}).");
		}

		var level = options.ErrorCorrectionLevel;
		// Without a fixed version, the smallest version that fits at this level is chosen; a fixed
		// version is passed on as given.
		var version = options.Version ?? _ChooseVersion(text, mode, level);

		var data = SegmentEncoder.EncodeSegment(text, mode, version, level, null);
		var codewords = SegmentEncoder.InterleaveWithErrorCorrection(data, version, level);
		// A null mask lets the builder choose; the mask it used is returned and stored in the
		// result.
		var (modules, mask) = MatrixBuilder.BuildMatrix(codewords, version, level, options.Mask);
		return new(modules, version, level, mode, mask);
	}

	private static void _Validate(QrEncodeOptions options)
	{
		// Only values that are set are range-checked; null means automatic selection.
		if (options.Version is { } version and not (>= 1 and <= 40))
		{
			throw new ArgumentOutOfRangeException(nameof(options), version, "Version must be from 1 through 40.");
		}

		if (options.Mask is { } mask and not (>= 0 and <= 7))
		{
			throw new ArgumentOutOfRangeException(nameof(options), mask, "Mask must be from 0 through 7.");
		}

		if (options.ErrorCorrectionLevel is not (QrErrorCorrectionLevel.Low or QrErrorCorrectionLevel.Medium or QrErrorCorrectionLevel.Quartile or QrErrorCorrectionLevel.High))
		{
			throw new ArgumentOutOfRangeException(nameof(options), options.ErrorCorrectionLevel, "Unsupported error-correction level.");
		}

		// Null is accepted here and means the mode is detected from the text.
		if (options.Mode is not (QrEncodingMode.Numeric or QrEncodingMode.Alphanumeric or QrEncodingMode.Byte or null))
		{
			throw new ArgumentOutOfRangeException(nameof(options), options.Mode, "Unsupported encoding mode.");
		}
	}

	/// <summary>
	/// Encodes <paramref name="text"/> as a Structured Append sequence of QR Code symbols.
	/// The text is split evenly; every symbol receives the same parity byte.
	/// </summary>
	/// <param name="text">The original content to split. It must be non-empty.</param>
	/// <param name="symbolCount">The number of symbols, from 2 through 16.</param>
	/// <param name="options">
	/// Optional encoding options (including ECC, Mask, and Mode selection) applied to every part.
	/// <see langword="null"/> uses the default encoding options.
	/// </param>
	/// <returns>
	/// Modules of the encoded <paramref name="text"/>. The returned symbols are readable/scannable
	/// in any order.
	/// </returns>
	/// <exception cref="ArgumentNullException">
	/// The exception that is thrown when a required value is <see langword="null"/>.
	/// </exception>
	/// <exception cref="ArgumentOutOfRangeException">
	/// The exception that is thrown when a provided value is outside of the required range.
	/// </exception>
	/// <exception cref="QrEncodingException">
	/// The exception that is thrown when the encoding requested fails.
	/// </exception>
	public static IReadOnlyList<QrModuleMatrix> EncodeStructuredAppend(string text, int symbolCount, QrEncodeOptions? options = null)
	{
		ArgumentNullException.ThrowIfNull(text);

		if (symbolCount is < 2 or > 16)
		{
			throw new ArgumentOutOfRangeException(nameof(symbolCount), symbolCount, "Structured Append supports 2 through 16 symbols.");
		}

		if (text.Length == 0)
		{
			throw new QrEncodingException("Text to encode must not be empty.");
		}

		// Every symbol needs at least one UTF-16 character, so the count cannot exceed the text
		// length.
		if (symbolCount > text.Length)
		{
			throw new ArgumentOutOfRangeException(nameof(symbolCount), symbolCount, $"Structured Append symbol count {symbolCount} exceeds the text length ({text.Length}).");
		}

		options ??= new();
		_Validate(options);

		// Computed over the whole text before splitting, so every symbol in the sequence carries
		// the same parity.
		var parity = XorChecksum(text);
		var segments = _SplitText(text, symbolCount);
		var level = options.ErrorCorrectionLevel;
		var matrices = new List<QrModuleMatrix>(symbolCount);

		for (var index = 0; index < segments.Count; index++)
		{
			var segment = segments[index];
			// Mode and version are chosen per segment, so symbols in one sequence may differ in
			// mode and size.
			var mode = options.Mode ?? SegmentEncoder.DetectMode(segment);
			var header = new StructuredAppendInfo(index, symbolCount, parity);
			// The header flag makes the version choice count the Structured Append header bits.
			var version = options.Version ?? _ChooseVersion(segment, mode, level, header);
			var data = SegmentEncoder.EncodeSegment(segment, mode, version, level, header);
			var codewords = SegmentEncoder.InterleaveWithErrorCorrection(data, version, level);
			var (modules, mask) = MatrixBuilder.BuildMatrix(codewords, version, level, options.Mask);
			matrices.Add(new(modules, version, level, mode, mask));
		}

		return matrices;
	}

	/// <summary>
	/// Computes the Structured Append parity: the bitwise exclusive-OR of the UTF-8 bytes of the text.
	/// </summary>
	/// <param name="text">The original content to be used.</param>
	/// <returns>The byte parity, 0-255.</returns>
	internal static byte XorChecksum(string text)
	{
		var parity = default(byte);
		foreach (var datum in Encoding.UTF8.GetBytes(text))
		{
			// "AB" gives 0x41 ^ 0x42 = 0x03; the empty string would give 0.
			parity ^= datum;
		}

		return parity;
	}

	private static IReadOnlyList<string> _SplitText(string text, int symbolCount)
	{
		var parts = new List<string>(symbolCount);
		var (quotient, remainder) = int.DivRem(text.Length, symbolCount);
		var position = default(int);
		for (var index = 0; index < symbolCount; index++)
		{
			// The first remainder parts each get one extra character: 10 characters over 3 symbols
			// gives 4, 3 and 3.
			var length = quotient + (index < remainder ? 1 : 0);
			parts.Add(text.Substring(position, length));
			position += length;
		}

		return parts;
	}

	private static int _ChooseVersion(string text, QrEncodingMode mode, QrErrorCorrectionLevel level, StructuredAppendInfo? structuredAppend = null)
	{
		for (var version = 1; version <= 40; version++)
		{
			// Versions are tried in ascending order, so the first whose data capacity in bits fits
			// is the smallest.
			if (SegmentEncoder.CalculateBitLength(text, mode, version, structuredAppend.HasValue) <= QrCapacityTable.TotalDataCodewords(version, level) * 8)
			{
				return version;
			}
		}

		throw new QrEncodingException($"The text exceeds the capacity of a version 40 symbol at {level} error-correction level in {mode} mode (length {text.Length}).");
	}
}
