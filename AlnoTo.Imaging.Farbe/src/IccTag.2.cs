namespace AlnoTo.Imaging.Farbe;

/// <summary>
/// Ein Tafeleintrag des ICC-Profils — Signatur, Anfang vom Profilanfang aus,
/// Datenlänge und die Typ-Signatur der Daten.
/// </summary>
public readonly record struct IccTag(string Signature, int Offset, int Length, string TypeSignature);
