namespace AlnoTo.Krypto.Noise;

/// <summary>
/// Handshake-Muster aus der Noise-Spezifikation. Der Name geht unverändert in den
/// Protokollnamen ein (Noise_XX_..., Noise_IK_..., Noise_XXpsk3_...).
/// </summary>
public enum NoiseMuster
{
    XX,
    IK,
    XXpsk3,
}

/// <summary>Token einer Handshake-Nachricht (Noise-Spezifikation, Abschnitt 7).</summary>
internal enum NoiseToken
{
    E,
    S,
    EE,
    ES,
    SE,
    SS,
    Psk,
}
