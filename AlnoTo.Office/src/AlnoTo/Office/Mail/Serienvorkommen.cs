using System;

namespace AlnoTo.Office.Mail;

/// <summary>
/// Ein einzelnes Vorkommen einer Terminserie.
/// </summary>
/// <param name="Beginn">Der Beginn des Vorkommens.</param>
/// <param name="Ende">Das Ende des Vorkommens.</param>
/// <param name="Betreff">Der Betreff.</param>
/// <param name="Ort">Der Ort.</param>
public sealed record Serienvorkommen(
    DateTime Beginn,
    DateTime Ende,
    string? Betreff = null,
    string? Ort = null)
{
    /// <summary>Der ursprüngliche Zeitpunkt des Vorkommens, sofern gesetzt.</summary>
    public DateTime? Original { get; init; }
}
