namespace AlnoTo.Layout;

/// <summary>
/// Richtungsbezogenes Verhalten einer Gruppenneugröße: horizontale und
/// vertikale Wachstumsrichtung können unabhängig gewählt werden.
/// </summary>
public readonly record struct GroupResizeBehavior(GroupResizeMode Horizontal, GroupResizeMode Vertical)
{
    /// <summary>Herkömmliches, proportionales Verhalten beider Achsen.</summary>
    public static GroupResizeBehavior Proportional => default;

    /// <summary>True, wenn beide Achsen unverändert proportional bleiben.</summary>
    public bool IsDefault => Horizontal == GroupResizeMode.Proportional
        && Vertical == GroupResizeMode.Proportional;
}
