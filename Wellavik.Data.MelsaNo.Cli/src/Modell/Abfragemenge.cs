namespace Wellavik.Data.MelsaNo.Cli.Modell;

/// <summary>
/// Eine Menge je Anweisung (§ 6.1). Die Namen der Spalten, die Zeilen – und ein GROSSES Kennzeichen, was hierin steht: die Art.
/// </summary>
internal sealed record Abfragemenge(
    IReadOnlyList<string> Spalten,
    IReadOnlyList<IReadOnlyList<string>> Zeilen,
    Mengenart Art = Mengenart.Tabelle);
