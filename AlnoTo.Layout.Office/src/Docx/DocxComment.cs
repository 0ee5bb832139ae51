namespace AlnoTo.Layout.Office.Docx;

/// <summary>
/// Ein aus der DOCX-Quelle gelesener Kommentar.
/// </summary>
/// <param name="Author">Der Verfasser.</param>
/// <param name="Text">Der reine Kommentartext.</param>
/// <example>Kommentar zerlegen:
/// <code>
/// var (author, text) = comment;
/// </code>
/// </example>
public sealed record DocxComment(
	string Author,
	string Text);
