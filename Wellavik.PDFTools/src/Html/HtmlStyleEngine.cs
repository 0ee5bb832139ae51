/*
 * Enums for paragraph alignment and CSS text-transform case changes.
 */
namespace Wellavik.PDFTools.Html;

/// <summary>Absatzausrichtung.</summary>
internal enum HtmlTextAlign
{
    /// <summary>
    /// Unset keeps a missing alignment apart from an explicit Left.
    /// </summary>
    Unset,
    Left,
    Center,
    Right,
    Justify,
}

/// <summary>Groß-/Kleinschreibungs-Umwandlung (CSS <c>text-transform</c>).</summary>
internal enum HtmlTextTransform
{
    None,
    Uppercase,
    Lowercase,
    Capitalize,
}
