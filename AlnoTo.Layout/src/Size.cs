namespace AlnoTo.Layout;

/// <summary>A width and height pair.</summary>
/// <param name="Width">The width.</param>
/// <param name="Height">The height.</param>
public readonly record struct Size(double Width, double Height);
