namespace AlnoTo.JsonRpc;

/// <summary>
/// Harte Obergrenzen der JSON-RPC-Schicht.
/// Keine dieser Grenzen wird als Konfigurationsoption angeboten.
/// </summary>
public static class RpcGrenzen
{
  /// <summary>Groesste Verschachtelungstiefe einer Anfrage oder einer Antwort.</summary>
  public const int MaxTiefe = 64;

  /// <summary>Groesste Groesse einer Nachricht in Bytes.</summary>
  public const int MaxNachricht = 16 * 1024 * 1024;

  /// <summary>Groesste Groesse einer einzelnen Kopfzeile in Bytes.</summary>
  public const int MaxKopfzeile = 1024;

  /// <summary>Groesste Anzahl Kopfzeilen in einer Nachricht.</summary>
  public const int MaxKopfzeilen = 16;
}
