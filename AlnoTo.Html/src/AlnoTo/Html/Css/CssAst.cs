/*
 * Enumerations and an element interface for evaluating CSS selectors and media queries against any
 * tree that can expose element name, id, classes, attributes and neighbours.
 */
namespace AlnoTo.Html.Css;

public enum CssPseudoElement { None, Before, After }

public enum CssCombinator
{
    None,
    Descendant,
    Child,
    AdjacentSibling,
    GeneralSibling,
}

public enum CssAttributeMatch
{
    Exists,
    Equals,
    Prefix,
    Suffix,
    Contains,
    Includes,
    DashMatch,
}

public enum CssMediaResult { Matches, DoesNotMatch, Unsupported }

/// <summary>
/// Parent and sibling links return null at the edges of the tree.
/// </summary>
public interface ICssElement
{
    string LocalName { get; }
    string? Id { get; }
    IReadOnlyList<string> Classes { get; }
    ICssElement? CssParent { get; }
    ICssElement? CssPreviousSibling { get; }
    ICssElement? CssNextSibling { get; }
    string? GetAttribute(string name);
}
