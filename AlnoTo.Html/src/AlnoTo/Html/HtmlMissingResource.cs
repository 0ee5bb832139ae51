/*
 * Describes a resource reported missing: its kind, optional reference and reason.
 */
namespace AlnoTo.Html;

public sealed record HtmlMissingResource(
    HtmlResourceKind Kind,
    string? Reference,
    HtmlMissingReason Reason);
