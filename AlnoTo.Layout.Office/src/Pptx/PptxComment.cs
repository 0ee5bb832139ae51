namespace AlnoTo.Layout.Office.Pptx;

/// <summary>
/// Slide-Kommentar.
/// </summary>
/// <param name="Author">Anzeigename des Autors.</param>
/// <param name="Text">Plain-Text-Inhalt des Kommentars.</param>
public sealed record PptxComment(string Author, string Text);
