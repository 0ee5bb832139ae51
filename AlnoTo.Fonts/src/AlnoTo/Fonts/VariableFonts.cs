/*
 * Immutable records carrying variable-font data: named coordinate sets, per-tag point mappings,
 * and font bytes with notes; they hold no logic.
 */
using System.Collections.Generic;

namespace AlnoTo.Fonts;

/// <summary>
/// Record equality compares Coordinates by reference, not by its entries.
/// </summary>
public sealed record class VariableFontInstance(
    string Name,
    IReadOnlyDictionary<string, double> Coordinates);

public readonly record struct VariableFontAxisMapPoint(
    double From,
    double To);

public sealed record class VariableFontAxisMapping(
    string Tag,
    IReadOnlyList<VariableFontAxisMapPoint> Points);

public sealed record class VariableFontBuildResult(
    byte[] Font,
    IReadOnlyList<string> Notes);
