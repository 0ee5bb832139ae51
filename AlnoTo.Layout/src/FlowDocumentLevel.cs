using System;
using System.Collections.Generic;
using System.Linq;

namespace AlnoTo.Layout
{
    public sealed record ResolvedCrossReference(string Name, int? PageNumber);

    public sealed record FootnoteReport(int Count);

    public static class FlowDocumentLevel
    {
        /// <summary>
        /// Der Hinweis für Fuss- und Endnoten auf Dokument-Ebene in reinen Text-Ausgaben, die keinen Seitenfuss tragen.
        /// </summary>
        public const string NoteHinweis =
            "Eine Fuss- oder Endnote der Dokument-Ebene wurde nicht gesetzt: reiner Text hat keinen Seitenfuss. Den Notentext anzuhaengen wuerde dem Ergebnis Text hinzufuegen, der im Dokument nicht steht, und die blosse Markerziffer ohne ihren Text saehe wie ein Teil des Satzes aus.";

        /// <summary>
        /// Der Hinweis für eingebettete Felder (Seitenzahl, Datum, Querverweis): im Text steht der zuletzt berechnete Wert.
        /// </summary>
        public const string FeldHinweis =
            "Das Feld-Verzeichnis (Seitenzahl, Datum, Querverweis) geht verloren: im Text steht der zuletzt berechnete Wert, und wo der Platzhalter stand, sagt die Export-Sicht nicht.";
        /// <summary>
        /// Die Kommentare, die an einem Inhaltsstück hängen.
        /// </summary>
        public static IReadOnlyList<FlowComment> CommentsFor(FlowAnnotations? annotations, FlowContentItem item) =>
            CommentsFor(annotations, item.FrameName);

        /// <summary>
        /// Die Kommentare, die an einem Inhaltsstück oder einem seiner Vertonungs-Abschnitte hängen.
        /// </summary>
        public static IReadOnlyList<FlowComment> CommentsFor(FlowAnnotations? annotations, string? frameName)
        {
            // Without a frame name nothing can match, so comments whose anchor also has no frame
            // name are never returned for such an item.
            if (annotations is null || frameName is not { Length: > 0 })
            {
                return [];
            }

            return [.. annotations.Comments.Where(c => string.Equals(c.Anchor.FrameName, frameName, StringComparison.Ordinal))];
        }

        /// <summary>
        /// Die Wurzeln der Kommentare: Einträge ohne Antwort-Bezug oder mit einem Bezug, der auf keinen vorhandenen Eintrag zeigt.
        /// </summary>
        public static IReadOnlyList<FlowComment> CommentRoots(FlowAnnotations? annotations)
        {
            if (annotations is null)
            {
                return [];
            }

            // Ids are compared ordinally, matching the anchor comparisons elsewhere in this class.
            var ids = annotations.Comments.Select(c => c.Id).ToHashSet(StringComparer.Ordinal);
            // A reply whose parent id is not present counts as a root, so it is still reachable
            // from the roots.
            return [.. annotations.Comments.Where(c => c.ReplyTo is not { Length: > 0 } parent || !ids.Contains(parent))];
        }
        /// <summary>
        /// Die Änderungs-Abschnitte eines Inhaltsstücks, am Text seiner Läufe aufgefädelt; null, wenn keine Änderung an dem Stück hängt.
        /// Dasselbe Verfahren über <see cref="FlowAnnotations.Segments"/>.
        /// </summary>
        public static IReadOnlyList<FlowRevisionSegment>? SegmentsFor(FlowAnnotations? annotations, FlowContentItem item, IReadOnlyList<FlowContentRun> runs)
        {
            if (annotations is null || item.FrameName is not { Length: > 0 })
            {
                return null;
            }

            // Ohne Änderung an diesem Stück kein Auffädeln.
            if (!annotations.Revisions.Any(entry => string.Equals(entry.Anchor.FrameName, item.FrameName, StringComparison.Ordinal)))
            {
                return null;
            }

            // The run texts are joined without separators, so segment offsets count characters
            // across the whole item.
            var segments = annotations.Segments(item.FrameName, string.Concat(runs.Select(run => run.Text)));
            // An empty result is reported as null, the same as having no revisions, so callers
            // test only for null.
            return segments.Count is > 0 ? segments : null;
        }
        /// <summary>
        /// Der Einschaltknopf der Rückläufer-Gestaltung in einer Ausgabe: ob überhaupt Änderungen geführt sind.
        /// </summary>
        public static bool HasRevisions(FlowAnnotations? annotations) =>
            annotations?.Revisions is { Count: > 0 };
        /// <summary>
        /// Der Einschaltknopf der Kommentars-Gestaltung: ob überhaupt Kommentare geführt sind.
        /// </summary>
        public static bool HasComments(FlowAnnotations? annotations) =>
            annotations?.Comments is { Count: > 0 };
        /// <summary>
        /// Der Einschaltknopf der Notengestaltung: ob überhaupt Noten geführt sind.
        /// </summary>
        public static bool HasNotes(FlowAnnotations? annotations) =>
            annotations?.Notes is { Count: > 0 };
        /// <summary>
        /// Der Hinweis, dass Noten-Einträge am Bestand keine Anknüpfung gefunden haben: der Notentext erreicht den Leser am derzeitigen Bestand nicht.
        /// </summary>
        public static string VerwaisteNoteHinweis(int anzahl) =>
            $"{anzahl} Noten am Bestand nicht gefunden: der Notentext erreicht den Leser derzeit nicht."
            + " Handlungsvorschlag: FotoWellavik post aus dem Verbund-Speicher des Bestands.";
        /// <summary>
        /// Die durchlaufenden Notenzeichen über die Inhaltsstücke: die Noten der Dokument-Ebene, in Eingabe-Folge nummeriert im Anschluss
        /// an die höchste Fussnoten-Ziffer der Absätze; dieselbe Note an zwei Stellen bekommt dieselbe Zahl. Ohne Noten keine Einträge.
        /// </summary>
        public static IReadOnlyDictionary<string, int> NumberNotes(IReadOnlyList<FlowContentItem> items, FlowAnnotations? annotations)
        {
            ArgumentNullException.ThrowIfNull(items);
            if (annotations?.Notes is not { Count: > 0 })
            {
                // Returns an empty map with the same ordinal comparer as the filled one, so
                // lookups behave the same.
                return new Dictionary<string, int>(0, StringComparer.Ordinal);
            }

            // Numbering starts after the highest paragraph footnote number. With paragraph
            // footnotes up to 3 and two document notes, the notes get 4 and 5. With no paragraph
            // footnotes they start at 1.
            int count = 0;
            foreach (var item in items)
            {
                if (item is FlowParagraphItem { Footnotes: { Count: > 0 } marks })
                {
                    foreach (var (number, _) in marks)
                    {
                        count = Math.Max(count, number);
                    }
                }
            }

            var numbers = new Dictionary<string, int>(StringComparer.Ordinal);
            foreach (var item in items)
            {
                foreach (var entry in NotesFor(annotations, item))
                {
                    // The first occurrence of an id fixes its number, and later occurrences reuse
                    // it. Notes with a null or empty id get no number.
                    if (entry.Id is { Length: > 0 } id && !numbers.ContainsKey(id))
                    {
                        numbers[id] = ++count;
                    }
                }
            }

            return numbers;
        }
        /// <summary>
        /// Die Notizen, die an einem Inhaltsstück hängen.
        /// </summary>
        public static IReadOnlyList<FlowNote> NotesFor(FlowAnnotations? annotations, FlowContentItem item) =>
            NotesFor(annotations, item.FrameName);

        /// <summary>
        /// Die Notizen, die an einem Inhaltsstück oder einem seiner Vertonungs-Abschnitte hängen.
        /// </summary>
        public static IReadOnlyList<FlowNote> NotesFor(FlowAnnotations? annotations, string? frameName) =>
            annotations is not null && frameName is { Length: > 0 }
                ? annotations.NotesFor(frameName)
                : [];
        /// <summary>
        /// Die Zerlegung eines Textlaufs an den Einfüge-Stellen: Teilstücke des Texts und je Einfüge-Stelle ein leeres Marken-Stück
        /// (<see cref="FlowTextPiece.MarkIndex"/> ist der Index in <c>offsets</c>, bei Textstücken -1). Die Offsets zählen Zeichen ab dem Anfang
        /// des Textstücks und werden in seine Grenzen geklemmt; eine Stelle an einer Lauf-Grenze folgt dem vorderen Lauf, offset-gleiche Stellen
        /// folgen der Eingabe-Folge. Leere Läufe ergeben kein Stück.
        /// </summary>
        public static IReadOnlyList<FlowTextPiece> PlaceMarks(IReadOnlyList<FlowContentRun> runs, IReadOnlyList<int> offsets)
        {
            ArgumentNullException.ThrowIfNull(runs);
            ArgumentNullException.ThrowIfNull(offsets);

            int length = 0;
            foreach (var run in runs)
            {
                length += run.Text.Length;
            }

            // Die Einfüge-Stellen nach ihrem Offset, Eingabe-Folge je Offset gehalten.
            var marks = new List<(int Offset, int Index)>(offsets.Count);
            for (int i = 0; i < offsets.Count; i++)
            {
                // Offsets outside the text are clamped. For runs "ab","cd" and offsets [2,0,9],
                // the length is 4 and 9 becomes 4, giving the pieces: mark 1, "ab", mark 0, "cd",
                // mark 2.
                marks.Add((Math.Clamp(offsets[i], 0, length), i));
            }

            // List.Sort is not stable, so the index tie-break keeps marks with equal offsets in
            // input order.
            marks.Sort(static (a, b) => a.Offset != b.Offset ? a.Offset.CompareTo(b.Offset) : a.Index.CompareTo(b.Index));

            var pieces = new List<FlowTextPiece>(runs.Count + marks.Count + 1);
            int markNext = 0;
            int pos = 0;
            foreach (var run in runs)
            {
                string text = run.Text;
                int last = 0;
                // A mark whose offset equals the end of this run is placed here, before the next
                // run's text, so a boundary mark stays with the earlier run. Marks at the same
                // offset as an empty run are also emitted here, even though the empty run adds no
                // text piece.
                while (markNext < marks.Count && marks[markNext].Offset <= pos + text.Length)
                {
                    int local = marks[markNext].Offset - pos;
                    if (local > text.Length)
                    {
                        break;
                    }

                    if (local > last)
                    {
                        pieces.Add(new FlowTextPiece(run, text[last..local], -1));
                        last = local;
                    }

                    pieces.Add(new FlowTextPiece(null, string.Empty, marks[markNext].Index));
                    markNext++;
                }

                if (last < text.Length)
                {
                    pieces.Add(new FlowTextPiece(run, text[last..]));
                }

                pos += text.Length;
            }

            // Marks are only left over here when runs is empty. Then every offset was clamped to 0
            // and all marks are emitted in order.
            while (markNext < marks.Count)
            {
                pieces.Add(new FlowTextPiece(null, string.Empty, marks[markNext].Index));
                markNext++;
            }

            return pieces;
        }
        /// <summary>
        /// Die Notenzeichen im Markup einer Text-Ausgabe: je Note mit geführter Nummer ein leerer Lauf mit der Notenzahl an der Stelle
        /// ihres Offsets (<see cref="PlaceMarks"/>); geteilte Läufe kommen als Kopie ohne eigene Notenzahl, Noten ohne Nummer entfallen.
        /// </summary>
        public static IReadOnlyList<FlowContentRun> InsertNoteMarks(IReadOnlyList<FlowContentRun> runs, IReadOnlyList<FlowNote> anchoredNotes, IReadOnlyDictionary<string, int> noteNumbers)
        {
            ArgumentNullException.ThrowIfNull(runs);
            ArgumentNullException.ThrowIfNull(anchoredNotes);
            ArgumentNullException.ThrowIfNull(noteNumbers);

            var numbers = new List<int>(noteNumbers.Count);
            foreach (var note in anchoredNotes)
            {
                // The offsets are added in the order of anchoredNotes, so a piece's MarkIndex
                // indexes anchoredNotes directly.
                numbers.Add(note.Anchor.Offset);
            }

            var markedRuns = new List<FlowContentRun>();
            foreach (var piece in PlaceMarks(runs, numbers))
            {
                if (piece.MarkIndex < 0)
                {
                    // Ein ungeteilter Lauf bleibt unverändert; ein geteilter kommt als Kopie mit seinem Teiltext.
                    var run = piece.Run!;
                    // A run whose text is whole keeps its own FootnoteNumber. A split part drops
                    // it, so the number is not repeated on every part.
                    markedRuns.Add(string.Equals(run.Text, piece.Text, StringComparison.Ordinal)
                        ? run
                        : run with { Text = piece.Text, FootnoteNumber = null });
                }
                else if (anchoredNotes[piece.MarkIndex].Id is { } noteId && noteNumbers.TryGetValue(noteId, out int number))
                {
                    markedRuns.Add(new FlowContentRun(string.Empty) { FootnoteNumber = number });
                }
            }

            return markedRuns;
        }
    }
    public sealed class TableOfContentsOptions
    {

        /// <summary>
        /// Die Überschrift des Inhältangabe-Abschnitts.
        /// </summary>
        public string Title { get; init; } = "Inhältangabe";
        /// <summary>Format der Überschrift.</summary>
        public required TextStyle TitleStyle { get; init; }
        /// <summary>Format der Eintragzeilen.</summary>
        public required TextStyle EntryStyle { get; init; }

        /// <summary>
        /// Das Füllzeichen zwischen Titel und Ziffer.
        /// </summary>
        public char Leader { get; init; } = '\u002E';

        /// <summary>
        /// Der Einzug je Gliederungs-Ebene.
        /// </summary>
        public double LevelIndent { get; init; } = 12d;
    }
    /// <param name="PageNumber">Die fortlaufende Seitenziffer; null, wenn die Seite ohne Anzeige bleibt.</param>
    public sealed record TableOfContentsEntry(string Title, int Level, int? PageNumber);

    public sealed record TableOfContentsResult(IReadOnlyList<TableOfContentsEntry> Entries);
}
