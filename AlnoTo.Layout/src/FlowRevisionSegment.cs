namespace AlnoTo.Layout;

/// <summary>
/// One contiguous run of the final (as-typed) document text rendered unchanged,
/// as a tracked insertion, or as a tracked deletion. Produced by
/// <see cref="FlowAnnotations.Segments"/>.
/// </summary>
public readonly record struct FlowRevisionSegment(
    string Text,
    FlowRevisionKind? Kind,
    string? RevisionId = null,
    string? Author = null);
