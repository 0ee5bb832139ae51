namespace AlnoTo.Fonts;

/// <summary>One continuous design-space axis: the OpenType variation tag, its display name,
/// and the [Minimum, Maximum] bounds with the Default value.</summary>
public sealed record DesignSpaceAxis(string Tag, string Name, double Minimum, double Default, double Maximum);
