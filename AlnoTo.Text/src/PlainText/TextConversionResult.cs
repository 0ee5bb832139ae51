using System;
using System.Collections.Generic;

namespace AlnoTo.Text.PlainText;

/// <summary>Result of a <see cref="TextEncodingConverter.Convert">conversion</see>.</summary>
public sealed record TextConversionResult(bool Ok, byte[] Data, TextEncodingDetection Source, LineEndingReport SourceLineEndings, IReadOnlyList<char> UnrepresentableCharacters, int ReplacedCount, bool Unchanged, string? Note);
