namespace AlnoTo.Layout;

/// <summary>
/// As records, actions compare by value, so two actions with the same target are equal.
/// </summary>
public abstract record LinkAction;

/// <summary>Externes Ziel (URI).</summary>
public sealed record UriLinkAction(string Url) : LinkAction;

/// <summary>Verweis auf ein benanntes Ziel (Named Destination).</summary>
public sealed record GoToLinkAction(string DestinationName) : LinkAction;
