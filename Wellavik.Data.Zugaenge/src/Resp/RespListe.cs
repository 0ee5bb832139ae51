namespace Wellavik.Data.Zugaenge.Resp;

/// <summary>Zusammengesetzte RESP-Liste; <see cref="Art"/> sagt, welche Art von Liste sie ist.</summary>
/// <param name="Elemente">Die Elemente der Liste.</param>
/// <param name="Art">Die Art der Liste.</param>
public sealed record RespListe(IReadOnlyList<RespWert> Elemente, RespListenart Art = RespListenart.Feld) : RespWert;

/// <summary>Zusammengesetzte RESP-Tabelle aus Schlüssel-Wert-Paaren.</summary>
/// <param name="Paare">Die Schlüssel-Wert-Paare der Tabelle.</param>
public sealed record RespTabelle(IReadOnlyList<(RespWert Schluessel, RespWert Wert)> Paare) : RespWert;
