/*
 * Copies the notes, comments and revisions of a flow text between the FlowAnnotations model and
 * the KDOC part record, field by field, in both directions. ToPart builds a new part, and Apply
 * writes a part's entries into an existing target. Each entry's anchor goes through one of the two
 * ConvertAnchor overloads, chosen by the anchor's static type.
 */
namespace AlnoTo.Layout.Kdoc;

/// <summary>Uebersetzt <see cref="FlowAnnotations"/> in den KDOC-Teil-Datensatz und zurueck, ohne Verluste.</summary>
public static class KdocAnmerkungenConverter {

    /// <summary>Wandelt die Anmerkungen eines Fliesstextes in den KDOC-Teil-Datensatz.</summary>
    public static KdocAnnotationsPart ToPart(FlowAnnotations annotations) {
        KdocAnnotationsPart part = new KdocAnnotationsPart();
        foreach (FlowNote note in annotations.Notes) {
            // Arguments are passed by position, so each field must sit at the same place here and
            // in Apply for a round trip to keep it.
            part.Notes.Add(new KdocFlowNote(note.Id, ConvertAnchor(note.Anchor), note.Text, note.Marker, note.Kind, note.Numbering, note.Number));
        }
        foreach (FlowComment comment in annotations.Comments) {
            part.Comments.Add(new KdocFlowComment(comment.Id, ConvertAnchor(comment.Anchor), comment.Author, comment.Text, comment.Timestamp, comment.ReplyTo, comment.Resolved));
        }
        foreach (FlowRevision revision in annotations.Revisions) {
            part.Revisions.Add(new KdocFlowRevision(revision.Id, ConvertAnchor(revision.Anchor), revision.Kind, revision.Text, revision.Author, revision.Timestamp));
        }
        return part;
    }

    /// <summary>Traegt den KDOC-Teil-Datensatz in die Anmerkungen eines Fliesstextes ein.</summary>
    public static void Apply(KdocAnnotationsPart part, FlowAnnotations target) {
        // Entries already in target are kept; nothing is cleared before the new ones are added.
        foreach (KdocFlowNote note in part.Notes) {
            target.Notes.Add(new FlowNote(note.Id, ConvertAnchor(note.Anchor), note.Text, note.Marker, note.Kind, note.Numbering, note.Number));
        }
        foreach (KdocFlowComment comment in part.Comments) {
            target.Comments.Add(new FlowComment(comment.Id, ConvertAnchor(comment.Anchor), comment.Author, comment.Text, comment.Timestamp, comment.ReplyTo, comment.Resolved));
        }
        foreach (KdocFlowRevision revision in part.Revisions) {
            target.Revisions.Add(new FlowRevision(revision.Id, ConvertAnchor(revision.Anchor), revision.Kind, revision.Text, revision.Author, revision.Timestamp));
        }
    }

    /// <summary>
    /// Builds a new anchor from FrameName, Offset, Length and Text, so the two annotation models
    /// never share an anchor object.
    /// </summary>
    private static KdocFlowAnchor ConvertAnchor(FlowAnchor anchor) => new KdocFlowAnchor(anchor.FrameName, anchor.Offset, anchor.Length, anchor.Text);

    private static FlowAnchor ConvertAnchor(KdocFlowAnchor anchor) => new FlowAnchor(anchor.FrameName, anchor.Offset, anchor.Length, anchor.Text);
}
