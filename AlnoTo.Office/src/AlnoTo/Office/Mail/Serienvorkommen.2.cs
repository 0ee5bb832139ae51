namespace AlnoTo.Office.Mail;

/// <summary>Ein Vorkommen einer Terminserie.</summary>
/// <param name="Beginn">Ortszeitlicher Beginn des Vorkommens.</param>
/// <param name="Ende">Ortszeitliches Ende des Vorkommens.</param>
/// <param name="Betreff">Betreff des Vorkommens.</param>
/// <param name="Ort">Ort des Vorkommens.</param>
public sealed record Serienvorkommen(DateTime Beginn, DateTime Ende, string Betreff, string Ort)
{
    /// <summary>Bei einer verschobenen Ausnahme das Ursprungsdatum, sonst <c>null</c>.</summary>
    public DateTime? Original { get; init; }
}
