namespace Wellavik.PDFTools.Html;

/// <summary>How an embedded resource was handled.</summary>
internal enum HtmlResourceStatus
{
    /// <summary>
    /// Ok is value zero, so a default status reads as Ok.
    /// </summary>
    Ok,
    Remote,
    Outside,
    Missing,
    TooLarge,
}
