namespace AlnoTo.Layout;

/// <summary>
/// What a <see cref="StyledRun"/> list resolves to — its runs plus every
/// <see cref="StyleOverrideReport"/> raised walking the structure. A named,
/// destructurable record in place of a bare tuple.
/// </summary>
/// <param name="Runs">The flattened, merged runs.</param>
/// <param name="Reports">The override reports the walk raised.</param>
public sealed record ResolvedRuns(
    IReadOnlyList<StyledRun> Runs,
    IReadOnlyList<StyleOverrideReport> Reports);
