/*
 * Holds one font's bytes together with a set of named coordinate values.
 */
#nullable enable
using System;
using System.Collections.Generic;

namespace AlnoTo.Fonts;

public sealed record Cff2VariableMaster(ReadOnlyMemory<byte> Font, IReadOnlyDictionary<string, double> Coordinates);
