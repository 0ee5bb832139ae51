using System;
using System.Collections.Generic;
using AlnoTo.Pdf.Colors;

namespace AlnoTo.Pdf.Appearances;

/// <summary>
/// Farbe in einem Erscheinungsbild, entweder eine rohe Liste von Farbkomponenten oder ein Farbraum mit seinen
/// Farbmitteln.
/// </summary>
/// <param name="Components">
/// Die Komponenten, deren Anzahl zum Farbraum passen muss, oder <see langword="null"/> fuer keine Farbe.
/// </param>
/// <param name="Space">Der Farbraum, zu dem die Komponenten gehoeren, oder <see langword="null"/> fuer rohe Farben.</param>
[System.Runtime.CompilerServices.CollectionBuilder(typeof(AppearanceColor), nameof(Create))]
public readonly record struct AppearanceColor(IReadOnlyList<double>? Components, PdfColorSpace? Space)
{
    /// <summary>Zaehlt die Komponenten auf; ohne Komponenten ist die Aufzaehlung leer.</summary>
    public IEnumerator<double> GetEnumerator() => (this.Components ?? []).GetEnumerator();

    /// <summary>Erbaut den Inhalt aus den Werten der Beleg-Stelle; ein leerer Beleg gibt eine leere Farbe.</summary>
    public static AppearanceColor Create(ReadOnlySpan<double> components) =>
        new(components.IsEmpty ? [] : components.ToArray(), null);

    /// <summary>Die leere Farbe, kein Farbauftrag.</summary>
    public static AppearanceColor None => default;

    /// <summary>Anzahl der Komponenten.</summary>
    public int ComponentCount => this.Components?.Count ?? 0;

    /// <summary>Ob keine Komponenten vorhanden sind.</summary>
    public bool IsEmpty => this.ComponentCount == 0;

    /// <summary>Raw-Farbe in DeviceGray (1), DeviceRGB (3) oder DeviceCMYK (4).</summary>
    public static AppearanceColor Device(params double[] components)
    {
        // The count is not checked here. In AppearanceColors, any count other than 3 or 4 is drawn
        // as gray from the first component.
        ArgumentNullException.ThrowIfNull(components);
        return new AppearanceColor(components, null);
    }

    /// <summary>
    /// Farbraum-Farbe. <paramref name="tints"/> sind die Farbmittel des Raums, genau so viele Werte, wie der Raum
    /// Komponenten hat.
    /// </summary>
    public static AppearanceColor Spot(PdfColorSpace space, params double[] tints)
    {
        ArgumentNullException.ThrowIfNull(space);
        ArgumentNullException.ThrowIfNull(tints);
        // A space needs exactly one tint per component. The tints are stored as given and are only
        // prepared when PreparedComponents is read.
        if (tints.Length != space.ComponentCount)
        {
            throw new ArgumentException(
                $"Der Farbraum hat {space.ComponentCount} Farbmittel, es wurden aber {tints.Length} "
                + "Tint-Werte uebergeben.",
                nameof(tints));
        }

        return new AppearanceColor(tints, space);
    }

    /// <summary>
    /// Rohe Farbe aus einer Komponentenliste wie <c>Device(components)</c>, jedoch ohne Null-Pruefung.
    /// </summary>
    public static implicit operator AppearanceColor(double[] components) => new(components, null);

    /// <summary>
    /// Die Tint-Werte, wie sie ins PDF geschrieben werden; bei einem Farbraum geht jeder Wert durch
    /// <see cref="PdfColorSpace.PrepareComponent"/>.
    /// </summary>
    public IReadOnlyList<double> PreparedComponents
    {
        get
        {
            var components = this.Components;
            var space = this.Space;
            // With no space or no components, the list is passed through unprepared. Null becomes
            // an empty list, so None and an empty collection expression look the same here.
            if (components is null || components.Count == 0 || space is null)
            {
                return this.Components ?? [];
            }

            // A new array is built on every read, and the stored tints are never changed.
            var prepared = new double[components.Count];
            for (var i = 0; i < components.Count; i++)
            {
                prepared[i] = space.PrepareComponent(components[i]);
            }

            return prepared;
        }
    }

}
