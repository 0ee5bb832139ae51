namespace AlnoTo.Rechtschreibung;

/// <summary>
/// Ein falsch geschriebenes Wort im geprüften Text: wo es
/// anfängt, wie lang es ist und wie es dasteht.
/// </summary>
public sealed record Rechtschreibfehler(int Anfang, int Laenge, string Wort);
