using System.Text;

namespace AlnoTo.Layout;

/// <summary>
/// Editorial annotation data — footnotes, comments and tracked revisions
/// — carried alongside the layout and rendered/serialized
/// beside the document.
/// </summary>
public sealed class FlowAnnotations
{
  /// <summary>Footnotes, in the order they were added.</summary>
  public List<FlowNote> Notes { get; } = new();

  /// <summary>Comment entries, in the order they were added.</summary>
  public List<FlowComment> Comments { get; } = new();

  /// <summary>Tracked revisions, in the order they were added.</summary>
  public List<FlowRevision> Revisions { get; } = new();

  /// <summary>True when no annotation of any kind is present.</summary>
  public bool IsEmpty => Notes.Count == 0 && Comments.Count == 0 && Revisions.Count == 0;

  /// <summary>The footnotes anchored within <paramref name="frameName"/>, ordered by anchor offset.</summary>
  public IReadOnlyList<FlowNote> NotesFor(string frameName) =>
    [.. Notes.Where(n => string.Equals(n.Anchor.FrameName, frameName, StringComparison.Ordinal))
             .OrderBy(n => n.Anchor.Offset)];

  /// <summary>The direct replies to <paramref name="commentId"/> (one level, insertion order).</summary>
  public IReadOnlyList<FlowComment> Replies(string commentId) =>
    [.. Comments.Where(c => string.Equals(c.ReplyTo, commentId, StringComparison.Ordinal))];

  /// <summary>
  /// The full reply tree rooted at the comment with id <paramref name="rootId"/>
  /// (the root first, then every descendant, depth-first, in insertion order) —
  /// empty when that comment does not exist. Scoping to a root's tree is how UIs
  /// refresh a thread without disturbing other threads in the same frame
  /// (comment threading). A comment appearing under more than one parent
  /// (malformed data) is reported once.
  /// </summary>
  public IReadOnlyList<FlowComment> Thread(string rootId)
  {
    var root = Comments.FirstOrDefault(c => string.Equals(c.Id, rootId, StringComparison.Ordinal));
    if (root is null) return Array.Empty<FlowComment>();

    var result = new List<FlowComment>();
    var seen = new HashSet<string>(StringComparer.Ordinal);
    var stack = new Stack<FlowComment>();
    stack.Push(root);
    while (stack.Count > 0)
    {
      var comment = stack.Pop();
      // Deduplicating by Id also means that when two comments share an id, only the first one
      // popped is reported, and its replies are walked once.
      if (!seen.Add(comment.Id)) continue; // cycle / duplicate parent guard
      result.Add(comment);
      var replies = Replies(comment.Id);
      // Replies are pushed in reverse so the first-added reply is popped first, which keeps
      // depth-first output in insertion order.
      for (var i = replies.Count - 1; i >= 0; i--) stack.Push(replies[i]);
    }
    return result;
  }

  /// <summary>
  /// Splits <paramref name="finalText"/> (the frame's as-typed final text — the
  /// authoritative document content) into the tracked-change segments the
  /// annotations describe (Word-style). Revisions of the frame are
  /// applied in anchor-offset order; every offset is clamped into the text's
  /// bounds, so revision metadata saved against a longer earlier state can never
  /// index out of range (malformed input degrades to rendering as-is).
  /// </summary>
  public IReadOnlyList<FlowRevisionSegment> Segments(string frameName, string finalText)
  {
    ArgumentNullException.ThrowIfNull(finalText);

    var list = Revisions
      .Where(r => string.Equals(r.Anchor.FrameName, frameName, StringComparison.Ordinal))
      .OrderBy(r => Math.Min(r.Anchor.Offset, finalText.Length))
      .ToList();

    var segments = new List<FlowRevisionSegment>();
    var position = 0;
    foreach (var revision in list)
    {
      var start = Math.Clamp(revision.Anchor.Offset, 0, finalText.Length);
      // A revision anchored inside an earlier insertion starts at that insertion's end, so no
      // character of finalText is ever emitted twice.
      if (start < position) start = position; // overlapping anchors never rewind

      if (start > position)
      {
        segments.Add(new FlowRevisionSegment(finalText[position..start], null));
        position = start;
      }

      // A deletion's text is not part of finalText, so it takes up no characters and leaves
      // position unchanged. Its anchor length is ignored.
      if (revision.Kind == FlowRevisionKind.Deleted)
      {
        segments.Add(new FlowRevisionSegment(revision.Text, FlowRevisionKind.Deleted, revision.Id, revision.Author));
      }
      else
      {
        // A negative length gives an empty insertion. An overlong one is cut at the end of the
        // text. For example, with "abcdef", offset 4 and length 5 give end 6, so the segment is
        // "ef".
        var end = Math.Clamp(start + revision.Anchor.Length, start, finalText.Length);
        segments.Add(new FlowRevisionSegment(finalText[start..end], revision.Kind, revision.Id, revision.Author));
        position = end;
      }
    }

    // This picks up the unchanged text after the last revision. An empty finalText with no
    // revisions gives an empty list.
    if (position < finalText.Length)
      segments.Add(new FlowRevisionSegment(finalText[position..], null));

    return segments;
  }

  /// <summary>
  /// The text with every tracked change accepted — each <see cref="FlowRevisionKind.Inserted"/>
  /// revision kept as typed, each <see cref="FlowRevisionKind.Deleted"/> one removed.
  /// </summary>
  public string FinalText(string frameName, string finalText) =>
    ResolvedText(frameName, finalText, new HashSet<string>(StringComparer.Ordinal));

  /// <summary>
  /// The text with every tracked change rejected — each <see cref="FlowRevisionKind.Inserted"/>
  /// revision removed, each <see cref="FlowRevisionKind.Deleted"/> one restored —
  /// i.e. the text as it stood before the tracked changes.
  /// </summary>
  public string OriginalText(string frameName, string finalText) =>
    ResolvedText(frameName, finalText, Revisions
      .Where(r => string.Equals(r.Anchor.FrameName, frameName, StringComparison.Ordinal))
      .Select(r => r.Id)
      .ToHashSet(StringComparer.Ordinal));

  /// <summary>
  /// Per-change fold: <paramref name="finalText"/> with exactly
  /// the tracked changes whose id is in <paramref name="rejectedIds"/> folded the
  /// way a Word reviewer resolves them — a rejected <see cref="FlowRevisionKind.Inserted"/>
  /// run is dropped, a rejected <see cref="FlowRevisionKind.Deleted"/> run is kept,
  /// and every other change keeps its accepted materialised state. Unchanged text
  /// is always kept. <see cref="FinalText"/> is this at the empty set,
  /// <see cref="OriginalText"/> returns this applied to every revision id of the frame.
  /// </summary>
  public string ResolvedText(string frameName, string finalText, IReadOnlySet<string> rejectedIds)
  {
    ArgumentNullException.ThrowIfNull(rejectedIds);

    var builder = new StringBuilder();
    foreach (var segment in Segments(frameName, finalText))
    {
      var rejected = segment.RevisionId is not null && rejectedIds.Contains(segment.RevisionId);
      // Unchanged segments have no Kind and are always kept. For example, given "Hi all" with a
      // deletion " big" at 2, accepting gives "Hi all" and rejecting gives "Hi big all".
      var keep = segment.Kind switch
      {
        FlowRevisionKind.Inserted => !rejected,
        FlowRevisionKind.Deleted => rejected,
        _ => true
      };
      if (keep) builder.Append(segment.Text);
    }

    return builder.ToString();
  }
}
