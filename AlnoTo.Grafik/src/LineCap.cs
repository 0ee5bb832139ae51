namespace AlnoTo.Grafik;

/// <summary>Form der Linienenden.</summary>
public enum LineCap
{
    /// <summary>
    /// The numeric values equal the PDF line cap style codes 0 to 2.
    /// </summary>
    Butt = 0,
    Round = 1,
    Square = 2
}
