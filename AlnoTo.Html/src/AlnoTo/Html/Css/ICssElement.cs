using System.Collections.Generic;

namespace AlnoTo.Html.Css;

/// <summary>Exposes only the local tree relations needed for static match testing.</summary>
public interface ICssElement
{
    /// <summary>Gets the exact element name copied from source using ASCII lower-case folding.</summary>
    string LocalName { get; }

    /// <summary>Gets the exact nonblank identifier taken from the id attribute, or null when absent.</summary>
    string? Id { get; }

    /// <summary>Gets deterministic nonblank class tokens in first-seen order.</summary>
    IReadOnlyList<string> Classes { get; }

    /// <summary>Gets the immediate element parent, or null at the root element.</summary>
    ICssElement? CssParent { get; }

    /// <summary>Gets the nearest preceding element sibling, or null for the first element child.</summary>
    ICssElement? CssPreviousSibling { get; }

    /// <summary>Gets the nearest following element sibling, or null for the final element child.</summary>
    ICssElement? CssNextSibling { get; }

    /// <summary>Returns one exact attribute value, or null for a missing name or valueless presence marker.</summary>
    /// <param name="name">Specifies an ASCII lower-case expected attribute name.</param>
    /// <returns>The exact value; an empty value represents explicit authored empty text.</returns>
    string? GetAttribute(string name);
}
