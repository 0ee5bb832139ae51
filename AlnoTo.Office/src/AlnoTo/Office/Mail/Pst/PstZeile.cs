namespace AlnoTo.Office.Mail.Pst;

/// <summary>Zeile einer PST-Tabelle mit den vorhandenen <see cref="Zellen"/>.</summary>
public sealed record PstZeile(uint Kennung, IReadOnlyList<MapiProperty> Zellen);
