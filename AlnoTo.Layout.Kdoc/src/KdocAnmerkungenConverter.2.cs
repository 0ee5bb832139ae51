namespace AlnoTo.Layout.Kdoc;

/// <summary>
/// Wandelt die Ablage-Darstellung (<see cref="KdocFlowNote"/>, <see cref="KdocFlowComment"/>,
/// <see cref="KdocFlowRevision"/>) in die der Legacy-Anmerkungen-API
/// (<see cref="FlowNote"/>, <see cref="FlowComment"/>, <see cref="FlowRevision"/>).
/// </summary>
/// <remarks>
/// Die Konversion ist eine Umetikettierung ohne Verlust — jedes Datenfeld erscheint
/// im Ergebnis genau einmal.
/// </remarks>
public static class KdocAnmerkungenConverter
{
    /// <summary>
    /// Wandelt einen <see cref="FlowAnnotations"/>-Inhalt (typischerweise der
    /// <c>Annotations</c> des geladenen <see cref="LayoutDocument"/>) in den
    /// ablagefaehigen <see cref="KdocAnnotationsPart"/>.
    /// </summary>
    public static KdocAnnotationsPart ToPart(FlowAnnotations annotations)
    {
        // The part starts empty and each list is filled in source order, so storage order matches
        // runtime order.
        KdocAnnotationsPart part = new KdocAnnotationsPart();

        // Each anchor is rebuilt as a new storage anchor, so the part shares no anchor objects
        // with the runtime annotations.
        foreach (FlowNote note in annotations.Notes)
        {
            part.Notes.Add(new KdocFlowNote(
                note.Id,
                ToAnchor(note.Anchor),
                note.Text,
                note.Marker,
                note.Kind,
                note.Numbering,
                note.Number));
        }

        foreach (FlowComment comment in annotations.Comments)
        {
            part.Comments.Add(new KdocFlowComment(
                comment.Id,
                ToAnchor(comment.Anchor),
                comment.Author,
                comment.Text,
                comment.Timestamp,
                comment.ReplyTo,
                comment.Resolved));
        }

        foreach (FlowRevision revision in annotations.Revisions)
        {
            part.Revisions.Add(new KdocFlowRevision(
                revision.Id,
                ToAnchor(revision.Anchor),
                revision.Kind,
                revision.Text,
                revision.Author,
                revision.Timestamp));
        }

        return part;
    }

    /// <summary>
    /// Uebertraegt einen gelesenen <see cref="KdocAnnotationsPart"/> in einen
    /// (leeren) <see cref="FlowAnnotations"/>-Inhalt — typischerweise den
    /// <see cref="LayoutDocument.Annotations"/>, den das aufrufende Dokument traegt.
    /// </summary>
    public static void Apply(KdocAnnotationsPart part, FlowAnnotations target)
    {
        // Entries are appended, and existing ones in target are kept. Applying the same part twice
        // yields every note, comment and revision twice, so target should be empty.
        foreach (KdocFlowNote note in part.Notes)
        {
            target.Notes.Add(new FlowNote(
                note.Id,
                ToAnchor(note.Anchor),
                note.Text,
                note.Marker,
                note.Kind,
                note.Numbering,
                note.Number));
        }

        foreach (KdocFlowComment comment in part.Comments)
        {
            target.Comments.Add(new FlowComment(
                comment.Id,
                ToAnchor(comment.Anchor),
                comment.Author,
                comment.Text,
                comment.Timestamp,
                comment.ReplyTo,
                comment.Resolved));
        }

        foreach (KdocFlowRevision revision in part.Revisions)
        {
            target.Revisions.Add(new FlowRevision(
                revision.Id,
                ToAnchor(revision.Anchor),
                revision.Kind,
                revision.Text,
                revision.Author,
                revision.Timestamp));
        }
    }

    /// <summary>
    /// Both overloads copy the same four fields. A field added to one anchor type must be added
    /// here in both directions, or it is lost on a save and reload round trip.
    /// </summary>
    private static KdocFlowAnchor ToAnchor(FlowAnchor anchor)
    {
        return new KdocFlowAnchor(anchor.FrameName, anchor.Offset, anchor.Length, anchor.Text);
    }

    private static FlowAnchor ToAnchor(KdocFlowAnchor anchor)
    {
        return new FlowAnchor(anchor.FrameName, anchor.Offset, anchor.Length, anchor.Text);
    }
}
