namespace AlnoTo.Text;

/// <summary>UAX#9-BidiClass; der Kernwert fuer die Rechts-nach-Links-Zeilenbildung (z. B. Hebraeisch, Arabisch).</summary>
public enum BidiClass : byte
{
    /// <summary>
    /// Underlying byte; values follow declaration order from L = 0, so inserting a member renumbers
    /// all later ones.
    /// </summary>
    L = 0, R, AL, EN, ES, ET, AN, CS, NSM, BN, B, S, WS, ON, LRE, LRO, RLE, RLO, PDF, LRI, RLI, FSI, PDI,
}
