namespace Wellavik.Data.Zugaenge.Resp;

/// <summary>
/// Die Deckel, an denen der Antwortleser einen Dienst anhält, der mehr schickt, als zu erwarten war.
/// </summary>
public sealed record RespDeckel(
    int Zeile = 65_536,
    int Bulk = 67_108_864,
    int Elemente = 1_048_576,
    int Tiefe = 64,
    long Gesamt = 268_435_456)
{
    /// <summary>Die vorgegebenen Deckel.</summary>
    public static readonly RespDeckel Vorgabe = new();
}
