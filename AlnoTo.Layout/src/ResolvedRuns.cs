namespace AlnoTo.Layout;

/// <summary>
/// The styled runs together with their per-run style override reports.
/// </summary>
public sealed record ResolvedRuns(
    IReadOnlyList<StyledRun> Runs,
    IReadOnlyList<StyleOverrideReport> Reports);
