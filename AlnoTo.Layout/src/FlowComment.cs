namespace AlnoTo.Layout;

/// <summary>
/// One comment thread entry anchored to a character range. <see cref="ReplyTo"/>
/// links a reply to the comment (by <see cref="Id"/>) it answers — <c>null</c>
/// for a top-level comment.
/// </summary>
public sealed record FlowComment(
    string Id,
    FlowAnchor Anchor,
    string Author,
    string Text,
    string? Timestamp = null,
    string? ReplyTo = null,
    bool Resolved = false);
