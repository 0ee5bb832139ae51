namespace AlnoTo.Pdf.Rendering;

/// <summary>Liefert die Farbe einer Schattierung an einem Punkt.</summary>
internal interface IShadingSampler
{
    /// <summary>
    /// Read rgb only when the call returns true.
    /// </summary>
    bool TryColorAt(double x, double y, out (byte R, byte G, byte B) rgb);
}
