namespace AlnoTo.JsonRpc;

/// <summary>Ein Fehler, den eine Nachricht nach der Spezifikation melden kann.</summary>
/// <remarks>
/// Ein solcher Fehler antwortet genau die eine Anfrage, deren Behandlung ihn geworfen hat, und
/// macht die eigentliche Fehlerklasse sichtbar; der Inhalt des Fehlers wird unverändert zur
/// Gegenstelle getragen, sein Inhalt muss von sich aus preisgabesicher sein.
/// </remarks>
public sealed class JsonRpcFehler : Exception
{
    /// <summary>Der Text eines nicht gelesenen Inhalts.</summary>
    public const int ParseError = -32700;

    /// <summary>Kein Inhalt nach der Spezifikation.</summary>
    public const int InvalidRequest = -32600;

    /// <summary>Eine Methode, die die Gegenstelle nicht kennt.</summary>
    public const int MethodNotFound = -32601;

    /// <summary>Die Parameter passen nicht zur Methode.</summary>
    public const int InvalidParams = -32602;

    /// <summary>Ein anderer, nicht nach außen getragener Fehler.</summary>
    public const int InternalError = -32603;

    /// <summary>Eine abgebrochene Anfrage.</summary>
    public const int RequestCancelled = -32800;

    /// <summary>Die Gegenstelle ist nicht mehr da.</summary>
    public const int Getrennt = -32099;

    /// <summary>Der gemeldete Code.</summary>
    public int Code { get; }

    /// <summary>Ein Fehler mit einem bestimmten Code.</summary>
    public JsonRpcFehler(int code, string text) : base(text) => Code = code;

    /// <summary>Ein Fehler mit dem allgemeinen Code.</summary>
    public JsonRpcFehler() : this(InternalError, "Interner Fehler.") { }

    /// <summary>Ein Fehler mit dem allgemeinen Code.</summary>
    public JsonRpcFehler(string message) : this(InternalError, message) { }

    /// <summary>Ein Fehler mit dem allgemeinen Code.</summary>
    public JsonRpcFehler(string message, Exception innerException) : base(message, innerException) =>
        Code = InternalError;
}
