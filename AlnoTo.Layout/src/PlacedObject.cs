using System.Globalization;

namespace AlnoTo.Layout;

/// <summary>
/// Position und Größe eines platzierten Layout-Objekts innerhalb eines Layout-Dokuments.
/// Die Geometrie ist unveränderlich; benannte Sonderfelder wie <see cref="PageIndex"/>
/// definieren die Rollen der Zahlen.
/// </summary>
public readonly record struct PlacedObject(
    string? Name,
    PlacedObjectKind Kind,
    double X,
    double Y,
    double Width,
    double Height,
    int PageIndex,
    LengthUnit Unit = LengthUnit.Points)
{
    /// <summary>Rechter Rand in Punkten.</summary>
    public double Right   => X + Width;

    /// <summary>Oberer Rand in Punkten.</summary>
    public double Top     => Y + Height;

    /// <summary>
    /// Position und Größe in der Einheit, in der dieses Objekt registriert wurde.
    /// Für Punkt-Objekte werden die Werte unverändert übernommen.
    /// </summary>
    public PlacedRect InUnit => Unit == LengthUnit.Points
        ? new PlacedRect(X, Y, Width, Height)
        : new PlacedRect(
            UnitConverter.Convert(X, LengthUnit.Points, Unit),
            UnitConverter.Convert(Y, LengthUnit.Points, Unit),
            UnitConverter.Convert(Width, LengthUnit.Points, Unit),
            UnitConverter.Convert(Height, LengthUnit.Points, Unit));

    /// <summary>
    /// Erstellt einen kulturunabhängigen Text für Ausgabe und Fehlermeldungen.
    /// </summary>
    /// <returns>
    /// Ein Text des Datenwerts.
    /// </returns>
    public override string ToString()
    {
        // Invariant culture keeps the decimal point fixed, so X 12.5 always prints as "12.5" and
        // never "12,5", whatever the machine's locale.
        IFormatProvider culture = CultureInfo.InvariantCulture;
        // PageIndex is zero-based, so index 0 reads "Seite 1". The numbers are rounded to two
        // decimals and always labelled pt, because the stored geometry is in points whatever Unit
        // says. A null Name leaves out the quoted part.
        return string.Create(
            culture,
            $"{Kind}{(Name == null ? string.Empty : " '" + Name + "'")} auf Seite {PageIndex + 1}: {X:0.##},{Y:0.##} {Width:0.##}×{Height:0.##} pt");
    }
}
