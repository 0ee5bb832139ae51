namespace AlnoTo.Layout.Kdoc;

/// <summary>
/// Index topic with optional main / sub-topic and cross-reference targets.
/// </summary>
public sealed record KdocIndexMarker(
    String  Term,
    String? SubTerm,
    String? SortKey,
    String? SubSortKey,
    String? See,
    IReadOnlyList<String> SeeAlso);
