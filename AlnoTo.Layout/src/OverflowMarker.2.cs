using System.Collections.Generic;

namespace AlnoTo.Layout;

/// <summary>Kennzeichnung für Objekte, deren Inhalt im zugewiesenen Bereich nicht komplett untergebracht wurde.</summary>
/// <remarks>
/// <see cref="Show"/> lässt die Kennzeichnung für dieses Objekt deaktivieren.
/// </remarks>
public sealed class OverflowMarker
{
    /// <summary>
    /// On by default; a style's OverflowShow can change it per object.
    /// </summary>
    public bool Show { get; set; } = true;
    /// <summary>RGB-Komponenten 0-1.</summary>
    public IReadOnlyList<double> Color { get; set; } = new[] { 1.0, 0.0, 0.0 }; // Rot
    /// <summary>Größe der Kennzeichnung.</summary>
    public double Size { get; set; } = 6;
}
