namespace AlnoTo.Html;

/// <summary>Identifies the exact retained block kind from the original source order.</summary>
public enum HtmlFragmentBlockKind
{
    /// <summary>Identifies an ordinary paragraph.</summary>
    Paragraph,
    /// <summary>Identifies an ordinary heading.</summary>
    Heading1,
    /// <summary>Identifies an ordinary heading.</summary>
    Heading2,
    /// <summary>Identifies an ordinary heading.</summary>
    Heading3,
    /// <summary>Identifies an unordered list item.</summary>
    BulletItem,
    /// <summary>Identifies an ordered list item.</summary>
    NumberedItem,
}
