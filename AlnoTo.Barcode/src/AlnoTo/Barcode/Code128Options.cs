namespace AlnoTo.Barcode;

/// <summary>Kodierungsoptionen für <see cref="Code128"/>.</summary>
public sealed class Code128Options
{
    /// <summary>Die zu verwendende Zeichensatz-Variante.</summary>
    public Code128Subset Subset { get; set; }
}
