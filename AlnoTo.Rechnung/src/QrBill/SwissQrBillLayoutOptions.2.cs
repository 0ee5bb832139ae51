namespace AlnoTo.Rechnung.QrBill;

/// <summary>
/// Wo das System nicht vorschreibt, was gedruckt wird, waehlt sie: die Sprache der
/// vorgedruckten Ueberschriften sowie Trennlinien und Scherensymbol.
///
/// Alles andere an der QR-Rechnung ist ein festes Papiermass (<see cref="SwissQrBillMetrics"/>).
/// </summary>
public sealed class SwissQrBillLayoutOptions
{
    /// <summary>Welche der vier vorgedruckten Sprachen der Beleg traegt (Anhang C, Tabelle 23).</summary>
    public SwissQrBillLanguage Language { get; set; }

    /// <summary>
    /// Ob die Trennlinien zwischen Empfangsschein und Zahlteil gezeichnet werden.
    /// </summary>
    public bool DrawSeparationLines { get; set; } = true;

    /// <summary>
    /// Ob das Scherensymbol an den Trennlinien gezeichnet wird.
    /// </summary>
    public bool DrawScissors { get; set; } = true;

    /// <summary>Kopie mit denselben Einstellungen.</summary>
    public SwissQrBillLayoutOptions Clone()
        => new()
        {
            Language = Language,
            DrawSeparationLines = DrawSeparationLines,
            DrawScissors = DrawScissors,
        };
}
