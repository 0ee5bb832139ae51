namespace AlnoTo.Grafik;

/// <summary>
/// Farbraum der Farbkomponenten einer Farbe oder eines Verlaufs.
/// </summary>
public abstract record Farbraum
{
    /// <summary>Anzahl der Farbkomponenten je Farbe.</summary>
    public abstract int Komponenten { get; }

    /// <summary><see langword="true"/>, wenn die Komponenten Palettenindizes sind.</summary>
    public virtual bool IstPalette => false;

    /// <summary>Der Geraetefarbraum DeviceGray.</summary>
    public static Farbraum Grau { get; } = new GeraeteFarbraum("DeviceGray", 1);

    /// <summary>Der Geraetefarbraum DeviceRGB.</summary>
    public static Farbraum Rgb { get; } = new GeraeteFarbraum("DeviceRGB", 3);

    /// <summary>Der Geraetefarbraum DeviceCMYK.</summary>
    public static Farbraum Cmyk { get; } = new GeraeteFarbraum("DeviceCMYK", 4);
}
