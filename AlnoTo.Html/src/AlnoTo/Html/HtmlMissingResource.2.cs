namespace AlnoTo.Html;

/// <summary>One external resource referenced by a document but not available to it.</summary>
public sealed record HtmlMissingResource(HtmlResourceKind Kind, string Reference, HtmlMissingReason Reason);
