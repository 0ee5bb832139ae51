namespace Wellavik.Data.MelsaNo.Cli.Formate;

/// <summary>
/// Die Ergebnisform passt nicht zum Ausgabeformat (etwa text/csv/xlsx bei einer Veknüpfung) – Exit 2 mit einem brauchbaren Hinweis (§ 9.11).
/// </summary>
internal sealed class AusgabeException : Exception
{
    public AusgabeException(string message) : base(message) { }

    /// <summary>
    /// Formatierer uses only the message constructor; these two complete the standard exception
    /// pattern.
    /// </summary>
    public AusgabeException() { }

    public AusgabeException(string message, Exception innerException) : base(message, innerException) { }
}
