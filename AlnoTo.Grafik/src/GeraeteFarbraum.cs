namespace AlnoTo.Grafik;

/// <summary>
/// Ein Geraetefarbraum (<c>DeviceGray</c>, <c>DeviceRGB</c>, <c>DeviceCMYK</c>).
/// </summary>
/// <remarks>
/// Erreichbar ueber <see cref="Farbraum.Grau"/>, <see cref="Farbraum.Rgb"/> und <see cref="Farbraum.Cmyk"/>.
/// </remarks>
public sealed record GeraeteFarbraum : Farbraum
{
    internal GeraeteFarbraum(string name, int komponenten)
    {
        Name = name;
        Komponenten = komponenten;
    }

    /// <summary>PDF-Name des Raums.</summary>
    public string Name { get; }

    public override int Komponenten { get; }
}
