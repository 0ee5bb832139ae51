namespace AlnoTo.Barcode;

/// <summary>
/// Code-128-Subset-Auswahl.
/// </summary>
public enum Code128Subset
{
    /// <summary>
    /// Automatische Auswahl nach Inhalt (numerische Läufe nach C, ASCII-Druck nach B, sonst A).
    /// </summary>
    Automatic,
    /// <summary>Subset A: Großbuchstaben, Ziffern, Steuerzeichen.</summary>
    A,
    /// <summary>Subset B: Mixed-Case ASCII 32-127.</summary>
    B,
    /// <summary>Subset C: Doppelziffern (00-99) komprimiert.</summary>
    C,
}
