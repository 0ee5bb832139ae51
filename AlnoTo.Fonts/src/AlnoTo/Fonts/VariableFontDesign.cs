namespace AlnoTo.Fonts;

/// <summary>The editable VF design model reverse-engineered from a font.</summary>
public sealed record VariableFontDesign(IReadOnlyList<VariableFontAxis> Axes, IReadOnlyList<VariableFontMaster> Masters,
    IReadOnlyList<VariableFontInstance> Instances, IReadOnlyList<VariableFontAxisMapping> AxisMappings,
    bool IsCff2, IReadOnlyList<string> Notes);
