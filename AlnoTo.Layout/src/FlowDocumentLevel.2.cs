using System.Collections.Generic;
using System.Linq;

namespace AlnoTo.Layout;

/// <summary>
/// Verdrahtung der Dokument-Ebene mit dem Fließsatz: die Kommentare und die Fassung eines Blocks, die Fuß-/Endnoten-Nummern
/// über die ganze Lesereihenfolge und das Einfügen der Notenmarken in die Blocktexte.
/// </summary>
public static class FlowDocumentLevel
{
  /// <summary>Hinweis, dass eine Fuß-/Endnote der Dokument-Ebene im reinen Text nicht gesetzt wird.</summary>
  public const string NoteHinweis = "Eine Fuss- oder Endnote der Dokument-Ebene wurde nicht gesetzt: reiner Text hat keinen Seitenfuss. Den Notentext anzuhaengen wuerde dem Ergebnis Text hinzufuegen, der im Dokument nicht steht, und die blosse Markerziffer ohne ihren Text saehe wie ein Teil des Satzes aus.";

  /// <summary>Hinweis, dass Felder (Seitenzahl, Datum, Querverweis) im Text nur ihren zuletzt berechneten Wert behalten.</summary>
  public const string FeldHinweis =
    "Das Feld-Verzeichnis (Seitenzahl, Datum, Querverweis) geht verloren: im Text steht der zuletzt berechnete Wert, und wo der Platzhalter stand, sagt die Export-Sicht nicht.";

  /// <summary>Die Kommentare an einem Block in Reihenfolge.</summary>
  /// <param name="annotations">Die Annotationen des Dokuments; fehlen sie, gibt es keine Kommentare.</param>
  /// <param name="item">Der Block.</param>
  public static IReadOnlyList<FlowComment> CommentsFor(FlowAnnotations? annotations, FlowContentItem item) =>
    CommentsFor(annotations, item.FrameName);

  /// <summary>Die Kommentare an einem Rahmen in Reihenfolge.</summary>
  /// <param name="annotations">Die Annotationen des Dokuments; fehlen sie, gibt es keine Kommentare.</param>
  /// <param name="frameName">Der Name des Rahmens; ein leerer Name verankert nichts.</param>
  public static IReadOnlyList<FlowComment> CommentsFor(FlowAnnotations? annotations, string? frameName)
  {
    // A missing or empty frame name anchors no comment.
    if (annotations is null || frameName is null || frameName.Length == 0) return [];

    var frame = frameName;
    // Frame names match ordinally, and the comments keep their document order.
    var eigene = annotations.Comments.Where(c => string.Equals(c.Anchor.FrameName, frame, StringComparison.Ordinal)).ToList();
    return [.. eigene];
  }

  /// <summary>
  /// Die Kommentare der obersten Ebene: ein Kommentar ohne Bezug oder eine Antwort, deren Bezug auf keinen Kommentar des
  /// Dokuments zeigt, ist ein Stamm.
  /// </summary>
  public static IReadOnlyList<FlowComment> CommentRoots(FlowAnnotations? annotations)
  {
    if (annotations is null) return [];

    var known = annotations.Comments.Select(c => c.Id).ToHashSet(StringComparer.Ordinal);
    // A reply whose target is empty or not among the document's comments counts as a root, so
    // orphaned replies still appear at the top level.
    return [.. annotations.Comments.Where(c => c.ReplyTo is not { Length: > 0 } parent || !known.Contains(parent))];
  }

  /// <summary>
  /// Die Fassung eines Blocks als Änderungssegmente. <c>null</c>, sobald der Block keine Änderung trägt oder sich keine
  /// Segmente ergeben.
  /// </summary>
  /// <param name="annotations">Die Annotationen des Dokuments.</param>
  /// <param name="item">Der Block.</param>
  /// <param name="runs">Die Läufe des Blocks.</param>
  public static IReadOnlyList<FlowRevisionSegment>? SegmentsFor(FlowAnnotations? annotations, FlowContentItem item, IReadOnlyList<FlowContentRun> runs)
  {
    if (annotations is null || item.FrameName is not { Length: > 0 } frame) return null;

    // Segments are only computed when some revision is anchored to this frame.
    if (!annotations.Revisions.Any(r => string.Equals(r.Anchor.FrameName, frame, StringComparison.Ordinal))) return null;

    // Segment offsets refer to the concatenated text of all runs of the block.
    var segments = annotations.Segments(frame, string.Concat(runs.Select(r => r.Text)));
    // An empty result is reported as null, the same as a block without revisions.
    return segments.Count == 0 ? null : segments;
  }

  /// <summary>Ob die Annotationen überhaupt Änderungsmarken tragen.</summary>
  /// <param name="annotations">Die Annotationen des Dokuments; fehlen sie, trägt das Dokument keine Änderungsmarke.</param>
  public static bool HasRevisions(FlowAnnotations? annotations) => (annotations?.Revisions?.Count ?? 0) > 0;

  /// <summary>Ob die Annotationen Kommentare tragen.</summary>
  /// <param name="annotations">Die Annotationen des Dokuments; fehlen sie, trägt das Dokument keinen Kommentar.</param>
  public static bool HasComments(FlowAnnotations? annotations) => (annotations?.Comments?.Count ?? 0) > 0;

  /// <summary>Ob die Annotationen Fuß-/Endnoten tragen.</summary>
  /// <param name="annotations">Die Annotationen des Dokuments; fehlen sie, trägt das Dokument keine Fuß-/Endnote.</param>
  public static bool HasNotes(FlowAnnotations? annotations) => (annotations?.Notes?.Count ?? 0) > 0;

  /// <summary>Der Warnsatz für Fuß-/Endnoten, deren Anker einen Rahmen nennt, den die Blockliste nicht kennt.</summary>
  /// <param name="anzahl">Zahl der nicht gesetzten Fuß-/Endnoten.</param>
  public static string VerwaisteNoteHinweis(int anzahl) =>
    $"{anzahl} Fuss-/Endnote(n) der Dokument-Ebene wurden nicht gesetzt: ihr Anker nennt einen " +
    "Rahmen, den die Blockliste nicht kennt. Den Anker zu verschieben waere geraten.";

  /// <summary>
  /// Fuß-/Endnoten der Dokument-Ebene fortlaufend in Lesereihenfolge nummerieren. Die Zählung setzt die höchste bereits an
  /// einem Absatz vergebene Fußnotennummer fort; steht keine vor, beginnt sie bei 1.
  /// </summary>
  /// <param name="items">Die Lesereihenfolge der Dokument-Ebene.</param>
  /// <param name="annotations">Die Annotationen des Dokuments; ohne sie fehlt jede Marke.</param>
  public static IReadOnlyDictionary<string, int> NumberNotes(IReadOnlyList<FlowContentItem> items, FlowAnnotations? annotations)
  {
    ArgumentNullException.ThrowIfNull(items);

    // No notes means an empty map, so InsertNoteMarks then adds no marks.
    if (annotations is not { Notes: { Count: > 0 } }) return new Dictionary<string, int>(StringComparer.Ordinal);

    // Numbering continues after the highest footnote number already on a paragraph. For example,
    // paragraph footnotes 1 and 3 make the next notes 4, 5 and so on.
    var letzte = 0;
    foreach (var item in items)
    {
      if (item is FlowParagraphItem { Footnotes: { Count: > 0 } fixd })
        foreach (var (nummer, _) in fixd) letzte = Math.Max(letzte, nummer);
    }

    var numbers = new Dictionary<string, int>(StringComparer.Ordinal);
    foreach (var item in items)
      foreach (var note in NotesFor(annotations, item))
        if (note.Id is { Length: > 0 } id && !numbers.ContainsKey(id)) numbers[id] = ++letzte;

    return numbers;
  }

  /// <summary>Die Fuß-/Endnoten an einem Block in ihrer Reihenfolge.</summary>
  /// <param name="annotations">Die Annotationen des Dokuments; fehlen sie, gibt es keine Fuß-/Endnote.</param>
  /// <param name="item">Der Block.</param>
  public static IReadOnlyList<FlowNote> NotesFor(FlowAnnotations? annotations, FlowContentItem item) =>
    NotesFor(annotations, item.FrameName);

  /// <summary>Die Fuß-/Endnoten eines Rahmens in ihrer Reihenfolge.</summary>
  /// <param name="annotations">Die Annotationen des Dokuments; fehlen sie, gibt es keine Fuß-/Endnote.</param>
  /// <param name="frameName">Der Name des Rahmens; ein leerer Name verankert nichts.</param>
  public static IReadOnlyList<FlowNote> NotesFor(FlowAnnotations? annotations, string? frameName) =>
    annotations is not null && frameName is { Length: > 0 } frame ? annotations.NotesFor(frame) : [];

  /// <summary>
  /// Textstücke je Lauf für rundlaufgetreuen Export: die Läufe werden an den Ankern geteilt, und an jedem Anker steht ein
  /// Stück, das nur die Markierung trägt.
  /// </summary>
  /// <param name="runs">Die Läufe der Dokument-Ebene in Reihenfolge.</param>
  /// <param name="offsets">Anker als Zeichenlage im gesamten Text der Läufe.</param>
  public static IReadOnlyList<FlowTextPiece> PlaceMarks(IReadOnlyList<FlowContentRun> runs, IReadOnlyList<int> offsets)
  {
    ArgumentNullException.ThrowIfNull(runs);
    ArgumentNullException.ThrowIfNull(offsets);

    var total = 0;
    foreach (var run in runs) total += run.Text.Length;

    var ordered = new List<(int Offset, int MarkIndex)>(offsets.Count);
    // Offsets outside the text are clamped to its start or end rather than rejected.
    for (var index = 0; index < offsets.Count; index++) ordered.Add((Math.Clamp(offsets[index], 0, total), index));

    // Equal offsets keep their input order through the MarkIndex tie-break, so several notes at
    // one spot get their marks in list order. Example: runs "ab","cd" with offsets [2,0] give mark
    // 1, "ab", mark 0, "cd".
    ordered.Sort((a, b) => a.Offset != b.Offset ? a.Offset.CompareTo(b.Offset) : a.MarkIndex.CompareTo(b.MarkIndex));

    var pieces = new List<FlowTextPiece>(runs.Count + ordered.Count + 1);
    var position = 0;
    var next = 0;
    foreach (var run in runs)
    {
      var text = run.Text;
      var cut = 0;
      // An offset equal to the end of a run is placed after that run and not before the next one,
      // so a mark at a run boundary follows the text before it. Offsets were clamped to the total
      // length, so every mark either lands in some run or falls through to the trailing loop.
      while (next < ordered.Count && ordered[next].Offset <= position + text.Length)
      {
        var local = ordered[next].Offset - position;
        if (local > text.Length) break;

        // Only non-empty slices become pieces. Consecutive marks at one offset come out back to
        // back, and a run with empty text yields no piece.
        if (local > cut)
        {
          pieces.Add(new FlowTextPiece(run, text[cut..local], -1));
          cut = local;
        }

        pieces.Add(new FlowTextPiece(null, string.Empty, ordered[next].MarkIndex));
        next++;
      }

      if (cut < text.Length) pieces.Add(new FlowTextPiece(run, text[cut..], -1));
      position += text.Length;
    }

    while (next < ordered.Count) pieces.Add(new FlowTextPiece(null, string.Empty, ordered[next++].MarkIndex));
    return pieces;
  }

  /// <summary>
  /// Markierungsläufe für Fuß-/Endnoten an ihren Ankern einfügen. Geteilte Läufe verlieren ihre eigene Fußnotennummer;
  /// eine Fuß-/Endnote ohne Nummer bekommt keine Marke.
  /// </summary>
  /// <param name="runs">Die unveränderten Läufe des Blocks.</param>
  /// <param name="anchoredNotes">Die Fuß-/Endnoten des Blocks.</param>
  /// <param name="noteNumbers">Die Nummern der Dokument-Ebene; eine Fuß-/Endnote ohne Nummer bekommt keine Marke.</param>
  public static IReadOnlyList<FlowContentRun> InsertNoteMarks(
    IReadOnlyList<FlowContentRun> runs,
    IReadOnlyList<FlowNote> anchoredNotes,
    IReadOnlyDictionary<string, int> noteNumbers)
  {
    ArgumentNullException.ThrowIfNull(runs);
    ArgumentNullException.ThrowIfNull(anchoredNotes);
    ArgumentNullException.ThrowIfNull(noteNumbers);

    var offsets = anchoredNotes.Select(n => n.Anchor.Offset).ToList();
    var result = new List<FlowContentRun>();
    foreach (var piece in PlaceMarks(runs, offsets))
    {
      if (piece.MarkIndex < 0)
      {
        var run = piece.Run!;
        // An unsplit run is kept as the same instance with its footnote number. A split part drops
        // the number so it is not repeated on each half.
        result.Add(string.Equals(run.Text, piece.Text, StringComparison.Ordinal)
          ? run
          : run with { Text = piece.Text, FootnoteNumber = null });
        continue;
      }

      // MarkIndex is the position in offsets, which was built from anchoredNotes in the same
      // order.
      var note = anchoredNotes[piece.MarkIndex];
      // A note missing from noteNumbers gets no mark run. The text around its anchor is still
      // split there.
      if (note.Id is { } noteId && noteNumbers.TryGetValue(noteId, out var number)) result.Add(new FlowContentRun(string.Empty, false) { FootnoteNumber = number });
    }

    return result;
  }
}
