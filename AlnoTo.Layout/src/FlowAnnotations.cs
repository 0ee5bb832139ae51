using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace AlnoTo.Layout;

/// <summary>
/// The flow-wide annotation set: <see cref="FlowNote"/>s, the threaded <see cref="FlowComment"/>s, and the
/// <see cref="FlowRevision"/> table, together with the segment and resolution helpers that turn a final flow
/// text plus its revisions into the original, edited, or partly resolved form.
/// </summary>
public sealed class FlowAnnotations
{
    private readonly List<FlowNote> notes = [];

    private readonly List<FlowComment> comments = [];

    private readonly List<FlowRevision> revisions = [];

    /// <summary>The notes, in the order they were added.</summary>
    public List<FlowNote> Notes => notes;

    /// <summary>The comments and replies, in the order they were added.</summary>
    public List<FlowComment> Comments => comments;

    /// <summary>The revisions, in the order they were added.</summary>
    public List<FlowRevision> Revisions => revisions;

    /// <summary>True when there are no notes, comments, or revisions.</summary>
    public bool IsEmpty => Notes.Count == 0 && Comments.Count == 0 && Revisions.Count == 0;

    /// <summary>The notes of the named frame, ordered by anchor offset.</summary>
    public IReadOnlyList<FlowNote> NotesFor(string frameName) =>
        [.. Notes
            .Where(note => string.Equals(note.Anchor.FrameName, frameName, StringComparison.Ordinal))
            .OrderBy(note => note.Anchor.Offset)];

    /// <summary>The direct replies to <paramref name="commentId"/>, in their stored order — possibly none.</summary>
    public IReadOnlyList<FlowComment> Replies(string commentId) =>
        [.. Comments.Where(comment => string.Equals(comment.ReplyTo, commentId, StringComparison.Ordinal))];

    /// <summary>
    /// The comment thread reachable from <paramref name="rootId"/>: the root itself, then its replies
    /// depth-first in stored order, each id visited once so a malformed self-reference cannot loop.
    /// </summary>
    public IReadOnlyList<FlowComment> Thread(string rootId)
    {
        // Only the first comment with this id is taken as the root; an unknown id yields an empty
        // thread.
        FlowComment? root = Comments.FirstOrDefault(comment => string.Equals(comment.Id, rootId, StringComparison.Ordinal));

        if (root is null)
        {
            return [];
        }

        List<FlowComment> thread = [];

        HashSet<string> visited = new(StringComparer.Ordinal);

        Stack<FlowComment> pending = new();

        pending.Push(root);

        while (pending.Count > 0)
        {
            FlowComment current = pending.Pop();

            // A reply cycle or a repeated id is reached again here and skipped, which guarantees
            // the walk ends and lists each id once.
            if (!visited.Add(current.Id))
            {
                continue;
            }

            thread.Add(current);

            IReadOnlyList<FlowComment> replies = Replies(current.Id);

            // Replies are pushed last to first, so the first stored reply pops first and the
            // thread keeps stored order.
            for (int index = replies.Count - 1; index >= 0; index--)
            {
                pending.Push(replies[index]);
            }
        }

        return thread;
    }

    /// <summary>
    /// The final text of <paramref name="frameName"/> as an ordered run partition — plain runs plus the
    /// inserted and deleted segments of the frame's revisions, in anchor order. An inserted segment covers
    /// its anchor window of the final text; a deleted segment carries the removed text and covers no final
    /// text. A revision anchor past the text's end collapses onto it.
    /// </summary>
    public IReadOnlyList<FlowRevisionSegment> Segments(string frameName, string finalText)
    {
        ArgumentNullException.ThrowIfNull(finalText);

        // Sorting on the clamped offset puts anchors past the end at the end. OrderBy is stable,
        // so revisions at the same offset keep the order they were added.
        List<FlowRevision> ordered = Revisions
            .Where(revision => string.Equals(revision.Anchor.FrameName, frameName, StringComparison.Ordinal))
            .OrderBy(revision => Math.Min(revision.Anchor.Offset, finalText.Length))
            .ToList();

        List<FlowRevisionSegment> segments = [];

        int position = 0;

        foreach (FlowRevision revision in ordered)
        {
            int start = Math.Clamp(revision.Anchor.Offset, 0, finalText.Length);

            // Revisions may overlap: one that starts inside an earlier inserted window begins at
            // that window's end, so no final text is emitted twice and runs stay in order.
            if (start < position)
            {
                start = position;
            }

            if (start > position)
            {
                segments.Add(new FlowRevisionSegment(finalText[position..start], null));

                position = start;
            }

            // A deleted segment covers no final text, so position stays put and the next revision
            // or plain run continues from the same offset.
            if (revision.Kind == FlowRevisionKind.Deleted)
            {
                segments.Add(new FlowRevisionSegment(revision.Text, FlowRevisionKind.Deleted, revision.Id, revision.Author));

                continue;
            }

            // The window is clamped to the text, so a negative length gives an empty window. For
            // "abcdef", offset 4 and length 5 give "ef", and position becomes 6.
            int end = Math.Clamp(start + revision.Anchor.Length, start, finalText.Length);

            segments.Add(new FlowRevisionSegment(finalText[start..end], FlowRevisionKind.Inserted, revision.Id, revision.Author));

            position = end;
        }

        // Text after the last revision window becomes one trailing plain run; empty text gives no
        // segments.
        if (position < finalText.Length)
        {
            segments.Add(new FlowRevisionSegment(finalText[position..], null));
        }

        return segments;
    }

    /// <summary>Final text with every revision accepted — an inserted window kept, a deleted window erased.</summary>
    public string FinalText(string frameName, string finalText) =>
        ResolvedText(frameName, finalText, new HashSet<string>(StringComparer.Ordinal));

    /// <summary>
    /// Original text, before any change — every revision of the frame rejected, an inserted window erased and
    /// deleted text put back.
    /// </summary>
    public string OriginalText(string frameName, string finalText) =>
        ResolvedText(frameName, finalText, Revisions
            .Where(revision => string.Equals(revision.Anchor.FrameName, frameName, StringComparison.Ordinal))
            .Select(revision => revision.Id)
            .ToHashSet(StringComparer.Ordinal));

    /// <summary>
    /// The final text rendered with each revision applied or rejected — <paramref name="rejectedIds"/> holds
    /// the ids left rejected, every other revision accepted. An inserted window appears when accepted and is
    /// erased when rejected; a deleted window is erased when accepted and put back when rejected.
    /// </summary>
    public string ResolvedText(string frameName, string finalText, IReadOnlySet<string> rejectedIds)
    {
        ArgumentNullException.ThrowIfNull(rejectedIds);

        StringBuilder builder = new();

        foreach (FlowRevisionSegment segment in Segments(frameName, finalText))
        {
            // Plain runs carry no id, so they are never treated as rejected.
            bool rejected = segment.RevisionId is not null && rejectedIds.Contains(segment.RevisionId);

            bool keep = segment.Kind switch
            {
                FlowRevisionKind.Inserted => !rejected,
                FlowRevisionKind.Deleted => rejected,
                _ => true
            };

            if (keep)
            {
                builder.Append(segment.Text);
            }
        }

        return builder.ToString();
    }
}
