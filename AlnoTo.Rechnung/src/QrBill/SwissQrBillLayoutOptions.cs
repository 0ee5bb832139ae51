namespace AlnoTo.Rechnung.QrBill;

/// <summary>Configures optional presentation choices for a Swiss-QR bill frame.</summary>
public sealed class SwissQrBillLayoutOptions
{
    /// <summary>Gets or sets the language for fixed Swiss-QR labels; supported values are German, French, Italian and English.</summary>
    public SwissQrBillLanguage Language { get; set; } = SwissQrBillLanguage.German;

    /// <summary>Gets or sets whether the vertical Receipt and horizontal payment-part separators are drawn.</summary>
    public bool DrawSeparationLines { get; set; } = true;

    /// <summary>Gets or sets whether the scissors symbols on the separation lines are drawn.</summary>
    public bool DrawScissors { get; set; } = true;

    /// <summary>Creates an independent copy so later caller changes cannot affect an existing frame.</summary>
    public SwissQrBillLayoutOptions Clone() => new()
    {
        Language = Language,
        DrawSeparationLines = DrawSeparationLines,
        DrawScissors = DrawScissors
    };
}
