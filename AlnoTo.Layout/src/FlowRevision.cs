namespace AlnoTo.Layout;

/// <summary>
/// One tracked insertion or deletion anchored to a character range.
/// The materialised text itself is the authoritative final text; a
/// <see cref="FlowRevision"/> is annotation metadata about how that change
/// entered the document (Word-style) — an <see cref="FlowRevisionKind.Inserted"/>
/// revision is shown in the change colour, a <see cref="FlowRevisionKind.Deleted"/>
/// one reinserts its removed <see cref="Text"/> struck-through and should be
/// rejected (or deleted) to fully purge the removal.
/// </summary>
public sealed record FlowRevision(
    string Id,
    FlowAnchor Anchor,
    FlowRevisionKind Kind,
    string Text,
    string? Author,
    string? Timestamp = null);
