namespace AlnoTo.Office.Mail;

/// <summary>Die Antwort auf eine Besprechungsanfrage: zugesagt, mit Vorbehalt oder abgesagt.</summary>
public enum Teilnahme
{
    /// <summary>
    /// Reordering members changes their numeric values, 0 to 2.
    /// </summary>
    Zugesagt,
    Vorbehalt,
    Abgesagt
}
