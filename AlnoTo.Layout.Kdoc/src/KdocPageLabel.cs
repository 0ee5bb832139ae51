namespace AlnoTo.Layout.Kdoc;

/// <summary>A page-label range: the numbering style, optional prefix, and start number for one contiguous run of logical pages.</summary>
/// <param name="Page">The first logical page the label applies to.</param>
/// <param name="Style">How the page number is formatted.</param>
/// <param name="Prefix">Optional literal prefix before the number.</param>
/// <param name="StartNumber">The starting number of the range.</param>
public sealed record KdocPageLabel(int Page, PageLabelStyle Style, string Prefix, int StartNumber);
