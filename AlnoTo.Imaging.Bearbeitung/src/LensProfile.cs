namespace AlnoTo.Imaging.Bearbeitung;

/// <summary>
/// Ein fester Objektiv-Korrekturpreset: ein Koeffizientensatz für <see cref="LensCorrection.Apply"/>.
/// Standardwerte bilden ein neutrales Profil (keine Verzeichnung, kein Farbfehler, keine Vignettierung).
/// </summary>
/// <param name="K1">Radialer Verzeichnungskoeffizient erster Ordnung (<c>r²</c>); <c>0</c> lässt die Verzeichnung unverändert.</param>
/// <param name="K2">Verzeichnungskoeffizient zweiter Ordnung (<c>r⁴</c>).</param>
/// <param name="K3">Verzeichnungskoeffizient dritter Ordnung (<c>r⁶</c>).</param>
/// <param name="RedScale">Skalierungsfaktor des Rotkanals (<c>1</c> → unverändert).</param>
/// <param name="BlueScale">Skalierungsfaktor des Blaukanals (<c>1</c> → unverändert).</param>
/// <param name="VignetteAmount">Vignetten-Stärke in <c>[-100;100]</c> (<c>0</c> → keine Änderung).</param>
/// <param name="VignetteMidpoint">Anteil (in <c>[0;100]</c>) des Radius, der von der Vignettierung unberührt bleibt.</param>
public sealed record LensProfile(double K1 = 0, double K2 = 0, double K3 = 0,
                                 double RedScale = 1, double BlueScale = 1,
                                 double VignetteAmount = 0, double VignetteMidpoint = 50)
{
    /// <summary>Ob das gesamte Profil eine reine Neutralisierung ist (<see cref="LensCorrection.Apply"/> gibt dann die Eingabe unverändert zurück).</summary>
    public bool IsNeutral => this.K1 == 0 && this.K2 == 0 && this.K3 == 0 && this.RedScale == 1 && this.BlueScale == 1 && this.VignetteAmount == 0;
}
