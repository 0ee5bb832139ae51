namespace AlnoTo.Imaging.Bearbeitung;

/// <summary>
/// Gemeinsamer Lauf, in dem ein Maskenstapel gerechnet wird: Ausdehnung der Ebenen,
/// optional das Bild (Farbkriterium, Schwellen in Bildpunkten) und ein Cache, damit
/// eine CIELab-Umwandlung des ganzen Bildes nur einmal je Stapel anfaellt.
/// </summary>
internal sealed class MaskRenderContext
{
    private double[]? _lab;
    /// <summary>
    /// Keys are compared by reference, so two stack objects that compare equal by value still get
    /// separate results.
    /// </summary>
    private readonly Dictionary<object, object?> _cache =
        new(ReferenceEqualityComparer.Instance);

    internal MaskRenderContext(int width, int height, RgbaImage? image)
    {
        Width = width;
        Height = height;
        Aspect = (double)width / height;
        Image = image;
    }

    internal int Width { get; }

    internal int Height { get; }

    internal double Aspect { get; }

    internal RgbaImage? Image { get; }

    /// <summary>CIELab-Ebene des Bildes, nur mit Bild und einmalig je Lauf.</summary>
    internal double[] Lab(string who) =>
        Image is null
            ? throw new InvalidOperationException(
                who + " haengt vom Bildinhalt ab und laesst sich nur mit dem Bild rechnen (PhotoMasks.Render(masks, image)).")
            : _lab ??= PhotoColor.LabImage(Image);

    /// <summary>Einmaliges Ergebnis zu einem Objekt des Stapels (Verlauf, Flaechenebene).</summary>
    internal T Cached<T>(object owner, Func<T> factory)
    {
        // A factory result of null is stored and found again, so each owner's factory runs at most
        // once per run.
        if (!_cache.TryGetValue(owner, out var value))
        {
            value = factory();
            _cache[owner] = value;
        }

        return (T)value!;
    }
}
