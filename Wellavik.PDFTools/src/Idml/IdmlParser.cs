/*
 * Declares immutable positional records that only carry values; each gets compiler-generated,
 * property-by-property equality.
 */
using System.Collections.Generic;
using System.IO.Compression;

namespace Wellavik.PDFTools.Idml;

/// <summary>
/// Record equality compares the Values list by reference, so two swatches holding equal numbers in
/// separate lists are not equal.
/// </summary>
public sealed record IdmlSwatch(string Self, string Name, string Space, string Model, IReadOnlyList<double> Values);

/// <summary>
/// Attributes is likewise compared by dictionary reference, not by its entries.
/// </summary>
public sealed record IdmlStyle(string Self, string Name, string BasedOn, string NextStyle,
    IReadOnlyDictionary<string, string> Attributes);

public sealed record IdmlCondition(string Self, string Name, bool Visible);

public sealed record IdmlLayer(string Self, string Name, bool Visible, bool Locked, bool Printable);

public sealed record IdmlTextWrap(string Mode, string Side, double Top, double Left, double Bottom, double Right);
