/*
 * Writes a document's annotations part to JSON and bounds how many items are read from JSON
 * sequences. Notes, comments and revisions each become an array, written only when non-empty, with
 * property names taken from KdocStringTable. Notes and comments leave out fields that hold their
 * default value. Each item walk lazily passes items through from a source sequence, and stops with
 * an error on its owner once a per-format or fixed cap is passed.
 */
using System.Globalization;
using System.Text.Json;

namespace AlnoTo.Layout.Kdoc;

/// <summary>annotations serialization and bounded item walks</summary>
public static partial class KdocPartJson
{
    /// <summary>serialize annotations part</summary>
    private static void SerializeAnnotations(KdocAnnotationsPart p, Utf8JsonWriter w)
    {
        // An empty collection writes no property at all, so a reader must treat a missing array as
        // empty.
        if (p.Notes.Count > 0)
        {
            w.WriteStartArray(KdocStringTable.eL());
            foreach (KdocFlowNote n in p.Notes)
            {
                w.WriteStartObject();
                w.WriteString(KdocStringTable.el(), n.Id);
                WriteAnchor(w, n.Anchor);
                w.WriteString(KdocStringTable.B(), n.Text);
                // An empty marker is left out, so a reader should treat a missing marker as empty.
                if (n.Marker.Length > 0)
                {
                    w.WriteString(KdocStringTable.O(), n.Marker);
                }

                // Kind is omitted when it is Footnote, numbering when it is Lokal, and the number
                // when it is 0. A reader must restore these defaults when the fields are absent.
                // Enum values are written by their member names, so renaming a member changes the
                // output.
                if (n.Kind != FlowNoteKind.Footnote)
                {
                    w.WriteString(KdocStringTable.M(), n.Kind.ToString());
                }

                if (n.Numbering != FlowNoteNumbering.Lokal)
                {
                    w.WriteString(KdocStringTable.eM(), n.Numbering.ToString());
                }

                if (n.Number != 0)
                {
                    w.WriteNumber(KdocStringTable.em(), n.Number);
                }

                w.WriteEndObject();
            }

            w.WriteEndArray();
        }

        if (p.Comments.Count > 0)
        {
            w.WriteStartArray(KdocStringTable.Eu());
            foreach (KdocFlowComment c in p.Comments)
            {
                w.WriteStartObject();
                w.WriteString(KdocStringTable.el(), c.Id);
                WriteAnchor(w, c.Anchor);
                w.WriteString(KdocStringTable.eN(), c.Author);
                w.WriteString(KdocStringTable.B(), c.Text);
                WriteOptionalString(w, KdocStringTable.en(), c.Timestamp);
                WriteOptionalString(w, KdocStringTable.eO(), c.ReplyTo);
                // Only true is written; a missing flag means unresolved.
                if (c.Resolved)
                {
                    w.WriteBoolean(KdocStringTable.eo(), true);
                }

                w.WriteEndObject();
            }

            w.WriteEndArray();
        }

        if (p.Revisions.Count > 0)
        {
            w.WriteStartArray(KdocStringTable.eP());
            foreach (KdocFlowRevision r in p.Revisions)
            {
                w.WriteStartObject();
                w.WriteString(KdocStringTable.el(), r.Id);
                WriteAnchor(w, r.Anchor);
                // Revisions always write their kind, because unlike notes they have no default
                // kind that can be left out.
                w.WriteString(KdocStringTable.M(), r.Kind.ToString());
                w.WriteString(KdocStringTable.B(), r.Text);
                w.WriteString(KdocStringTable.eN(), r.Author);
                WriteOptionalString(w, KdocStringTable.en(), r.Timestamp);
                w.WriteEndObject();
            }

            w.WriteEndArray();
        }
    }

    /// <summary>visio bounded</summary>
    private static IEnumerable<KdocJson> VisioItems(KdocJson root, string iid)
    {
        // The count is raised before the check, so with a cap of 3 items one to three are yielded
        // and the fourth raises the error and ends the walk. Exactly 3 items pass with no error.
        int count = 0;
        foreach (KdocJson item in root.Items(iid))
        {
            if (++count > MaxVisioItems)
            {
                // The error is recorded only when the caller enumerates far enough, because this
                // is a lazy iterator. A caller that stops early never triggers it.
                root.Error(iid, $"{KdocStringTable.na()}{iid}{KdocStringTable.nB()}{MaxVisioItems}{KdocStringTable.nb()}");
                yield break;
            }

            yield return item;
        }
    }

    /// <summary>idml bounded</summary>
    private static IEnumerable<KdocJson> IdmlItems(KdocJson root, string iid)
    {
        int count = 0;
        foreach (KdocJson item in root.Items(iid))
        {
            if (++count > MaxIdmlItems)
            {
                // This message formats the cap with the invariant culture and ends with two table
                // strings, unlike the Visio and Xlsx messages.
                root.Error(iid, $"{KdocStringTable.na()}{iid}{KdocStringTable.nB()}{MaxIdmlItems.ToString(CultureInfo.InvariantCulture)}{KdocStringTable.Nd()}" + KdocStringTable.nC());
                yield break;
            }

            yield return item;
        }
    }

    /// <summary>xlsx bounded</summary>
    private static IEnumerable<KdocJson> XlsxItems(KdocJson root, string iid)
    {
        int count = 0;
        foreach (KdocJson item in root.Items(iid))
        {
            if (++count > MaxXlsxItems)
            {
                root.Error(iid, $"{KdocStringTable.na()}{iid}{KdocStringTable.nB()}{MaxXlsxItems}{KdocStringTable.nb()}");
                yield break;
            }

            yield return item;
        }
    }

    /// <summary>generic iterative item walk with a hard item cap (no recursion)</summary>
    private static IEnumerable<KdocJson> CappedItems(IEnumerable<KdocJson> items, KdocJson owner, string path)
    {
        // The cap here is fixed at 10000, so the 10001st item raises the error on the owner at the
        // given path.
        int count = 0;
        foreach (KdocJson item in items)
        {
            if (++count > 10000)
            {
                owner.Error(path, KdocStringTable.Nz() + 10000.ToString(CultureInfo.InvariantCulture) + KdocStringTable.nA());
                yield break;
            }

            yield return item;
        }
    }
}
