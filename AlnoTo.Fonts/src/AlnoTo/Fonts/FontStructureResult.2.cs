namespace AlnoTo.Fonts;

/// <summary>Severity of a structural finding.</summary>
public enum FontStructureSeverity { Info, Warnung, Fehler }

/// <summary>
/// Result of the structural integrity analysis (see <see cref="FontStructureChecker"/>). For an
/// unreadable font (<c>Ok = false</c>) no tables are checked, <c>Severity</c> is
/// <see cref="FontStructureSeverity.Fehler"/> and <c>Error</c> carries the reason.
/// </summary>
public sealed record FontStructureResult(
    bool Ok,
    IReadOnlyList<FontStructureFinding> Findings,
    FontStructureSeverity Severity,
    string? Error);

/// <summary>One structural finding with a machine-readable code and a human description.</summary>
public sealed record FontStructureFinding(FontStructureSeverity Severity, string Code, string Message);
