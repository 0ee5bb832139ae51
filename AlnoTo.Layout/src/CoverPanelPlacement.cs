namespace AlnoTo.Layout;

/// <summary>Position and size (in points) of one cover panel on an output page.</summary>
public sealed record CoverPanelPlacement(CoverPanel Panel, int PageIndex, double X, double Y, double Width, double Height);
