namespace Wellavik.Data.MelsaNo.Cli.Modell;

/// <summary>
/// Eine Anzeige der Herkunft: die optionale Nummer, der Text und ob sie einen Fehler meldet.
/// </summary>
internal sealed record Meldung(
    int? Nummer,
    string Text,
    bool IstFehler);
