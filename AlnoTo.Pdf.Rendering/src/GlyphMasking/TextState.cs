/*
 * Holds text and line settings together as one immutable value compared by value.
 */
using System.Collections.Generic;

namespace GlyphMasking;

/// <summary>
/// Every member except LineWidth is nullable, so each of the others may carry no value.
/// </summary>
readonly record struct TextState(
    double? CharacterSpacing,
    double? WordSpacing,
    string? FontName,
    double? Leading,
    int? RenderMode,
    int? Kerning,
    IReadOnlyList<double>? DashPattern,
    double LineWidth,
    bool? Bold,
    bool? Italic,
    int? Charset
);
