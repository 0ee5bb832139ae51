namespace AlnoTo.Layout;

/// <summary>
/// One comment posted on a slide. Author is the display name; Text is
/// the comment body.
/// </summary>
public sealed record PptxSlideComment(string Author, string Text);
