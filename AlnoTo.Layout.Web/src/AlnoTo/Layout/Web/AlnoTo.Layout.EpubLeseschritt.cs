/*
 * One reading-order entry: a page path with an optional spread property.
 */
namespace AlnoTo.Layout.Web;

public sealed record EpubLeseschritt(
    string Pfad,
    string? Eigenschaften = null);
