namespace AlnoTo.Imaging.Bearbeitung;

/// <summary>Wie eine Maske mit den Masken darunter verknüpft wird.</summary>
public enum MaskMode
{
    Add,
    Subtract,
    Intersect,
}
