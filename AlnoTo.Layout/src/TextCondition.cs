namespace AlnoTo.Layout;

/// <summary>
/// A named visibility flag that a layout can conditionally render.
/// </summary>
public sealed record TextCondition(string Name, bool Visible = true);
