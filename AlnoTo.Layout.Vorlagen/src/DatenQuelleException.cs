namespace AlnoTo.Layout.Vorlagen;


/// <summary>Meldet ein Problem mit einer Datenquelle.</summary>
public sealed class DatenQuelleException : System.Exception
{
    /// <summary>Initialisiert eine Ausnahme mit einer Meldung.</summary>
    public DatenQuelleException(string message)
        : base(message)
    {
    }

    /// <summary>Initialisiert eine Ausnahme mit Meldung und innerer Ausnahme.</summary>
    public DatenQuelleException(string message, System.Exception innerException)
        : base(message, innerException)
    {
    }
}
