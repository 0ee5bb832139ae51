/*
 * Plain data types for content tied to a FlowAnchor: footnotes and endnotes, reviewer comments,
 * and tracked revisions. A segment type pairs a run of text with an optional revision kind. The
 * records hold values only and carry no behaviour.
 */
using System.Runtime.CompilerServices;

namespace AlnoTo.Layout;

public enum FlowNoteKind { Footnote, Endnote }
public enum FlowNoteNumbering { Continuous, PerPage, PerSection }

public sealed record FlowNote(
    string Id,
    FlowAnchor Anchor,
    string Text,
    string Marker = "",
    FlowNoteKind Kind = FlowNoteKind.Footnote,
    FlowNoteNumbering Numbering = FlowNoteNumbering.Continuous,
    int Number = 0);

public sealed record FlowComment(
    string Id,
    FlowAnchor Anchor,
    string Author,
    string Text,
    string? Timestamp = null,
    string? ReplyTo = null,
    bool Resolved = false);

public enum FlowRevisionKind { Insertion, Deletion, Format }

public sealed record FlowRevision(
    string Id,
    FlowAnchor Anchor,
    FlowRevisionKind Kind,
    string Text,
    string Author,
    string? Timestamp = null);

/// <summary>
/// Kind is nullable, so a segment can carry text with no revision kind.
/// </summary>
public readonly record struct FlowRevisionSegment(
    string Text,
    FlowRevisionKind? Kind,
    string? RevisionId = null,
    string? Author = null);
