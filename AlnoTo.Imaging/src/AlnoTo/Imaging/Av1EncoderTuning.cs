namespace AlnoTo.Imaging;

/// <summary>Vorgaben fuer die Kodierung eines Bildes durch den Rekonstruierer.</summary>
internal sealed class Av1EncoderTuning
{
    /// <summary>Quellebenen Y, U, V in Rahmengroesse.</summary>
    public Av1FramePlane[] Source { get; init; } = [];

    /// <summary>Gewicht der Bits gegen die Verzerrung.</summary>
    public double Lambda { get; init; }

    /// <summary>Rundung der AC-Quantisierung.</summary>
    public double AcRounding { get; init; }

    /// <summary>Rundung der DC-Quantisierung.</summary>
    public double DcRounding { get; init; }

    /// <summary>Kleinste Blockgroesse, die noch geteilt werden darf.</summary>
    public Av1BlockSize MinBlock { get; init; }
}
