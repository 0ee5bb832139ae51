namespace AlnoTo.Layout.Kdoc;

/// <summary>One revision-tracking change.</summary>
/// <param name="Id">Stable revision name.</param>
/// <param name="Anchor">Anchor the revision is recorded against.</param>
/// <param name="Kind">Kind of revision.</param>
/// <param name="Text">Revised/inserted text (empty for deletions/redactions).</param>
/// <param name="Author">Author name.</param>
/// <param name="Timestamp">ISO-8601 timestamp.</param>
public sealed record KdocFlowRevision(
    string Id,
    KdocFlowAnchor Anchor,
    FlowRevisionKind Kind,
    string Text,
    string Author,
    string Timestamp);
