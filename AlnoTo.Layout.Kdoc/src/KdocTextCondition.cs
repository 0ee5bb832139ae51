namespace AlnoTo.Layout.Kdoc;

/// <summary>Builder-side style text conditions and visibility decisions for conditional content.</summary>
/// <param name="Name">Condition name referenced by segments and attributes.</param>
/// <param name="Visible">Whether content conditioned on the style is visible.</param>
public sealed record KdocTextCondition(string Name, bool Visible);
