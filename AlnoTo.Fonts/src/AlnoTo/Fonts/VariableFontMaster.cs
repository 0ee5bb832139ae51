/*
 * An immutable record pairing font bytes with string-keyed coordinate values.
 */
using System;
using System.Collections.Generic;

namespace AlnoTo.Fonts;

public sealed record VariableFontMaster(ReadOnlyMemory<byte> Font, IReadOnlyDictionary<string, double> Coordinates);
