/*
 * Check outcome. Ok is false only together with an Error message and no findings.
 */
using System.Buffers.Binary;

namespace AlnoTo.Fonts;

public sealed record FontStructureResult(
    bool Ok,
    IReadOnlyList<FontStructureFinding> Findings,
    FontStructureSeverity Severity,
    string? Error);
