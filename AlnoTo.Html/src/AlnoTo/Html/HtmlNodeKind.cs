namespace AlnoTo.Html;

/// <summary>Identifies the retained public Document Object Model node categories.</summary>
public enum HtmlNodeKind
{
    /// <summary>Identifies the single document root.</summary>
    Document,

    /// <summary>Identifies an element node.</summary>
    Element,

    /// <summary>Identifies a text node.</summary>
    Text,

    /// <summary>Identifies a comment node.</summary>
    Comment,
}
