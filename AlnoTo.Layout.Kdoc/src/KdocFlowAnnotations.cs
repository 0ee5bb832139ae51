/*
 * Plain data model for annotations on flowing text: notes, comments and revisions, with notes and
 * comments tied to a span located by frame name, offset and length.
 */
using System.Collections.Generic;

namespace AlnoTo.Layout.Kdoc;

public sealed class KdocAnnotationsPart
{
	/// <summary>
	/// True only when all three lists are empty; the lists are get-only, so they are filled in
	/// place rather than replaced.
	/// </summary>
	public bool IsEmpty => Notes.Count == 0 && Comments.Count == 0 && Revisions.Count == 0;
	public List<KdocFlowNote> Notes { get; } = new();
	public List<KdocFlowComment> Comments { get; } = new();
	public List<KdocFlowRevision> Revisions { get; } = new();
}

public sealed record KdocFlowAnchor(
	string FrameName,
	int Offset,
	int Length,
	string Text);

public sealed record KdocFlowNote(
	string Id,
	KdocFlowAnchor Anchor,
	string Text,
	string Marker,
	FlowNoteKind Kind,
	FlowNoteNumbering Numbering,
	int Number);

public sealed record KdocFlowComment(
	string Id,
	KdocFlowAnchor Anchor,
	string Author,
	string Text,
	string Timestamp,
	string ReplyTo,
	bool Resolved);
