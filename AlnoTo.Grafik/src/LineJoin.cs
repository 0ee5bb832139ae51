namespace AlnoTo.Grafik;

/// <summary>Form der Linienverbindungen.</summary>
public enum LineJoin
{
    /// <summary>
    /// The numeric values equal the PDF line join style codes 0 to 2.
    /// </summary>
    Miter = 0,
    Round = 1,
    Bevel = 2
}
