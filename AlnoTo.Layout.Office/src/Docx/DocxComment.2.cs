namespace AlnoTo.Layout.Office.Docx;

/// <summary>
/// Word-Kommentar: Autor + Text.
/// </summary>
public sealed record DocxComment(string Author, string Text);
