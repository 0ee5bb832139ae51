namespace AlnoTo.Barcode;

/// <summary>
/// Encoderparameter für MSI Plessey.
/// </summary>
public sealed class MsiOptions
{
    /// <summary>Die angehaengten Pruefziffern; eine Modulo-10-Ziffer als Standard.</summary>
    public MsiCheckDigit CheckDigit { get; set; } = MsiCheckDigit.Mod10;
}
