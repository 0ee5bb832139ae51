namespace AlnoTo.Layout;

/// <summary>What a tracked-change <see cref="FlowRevision"/> records (issue #1212).</summary>
public enum FlowRevisionKind
{
  /// <summary>Text typed in as a tracked insertion (shown in the change colour, should be accepted to persist).</summary>
  Inserted,

  /// <summary>Text marked as tracked-deleted (shown struck-through, should be rejected/deleted to persist).</summary>
  Deleted
}

/// <summary>
/// One tracked insertion or deletion anchored to a character range (issue
/// #1212). The materialised text itself is the authoritative final text; a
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
