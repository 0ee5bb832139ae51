// Steht für die Ausnahme des TDS-Treibers Wellavik.Data.Tds; sie trägt, was SqlException meldet.
using System.Data.Common;
using Microsoft.Data.SqlClient;

namespace Wellavik.Data.Tds;

/// <summary>Ein Fehler des TDS-Servers oder der Verbindung.</summary>
public class TdsException : DbException
{
    private readonly string? _sqlState;

    public TdsException()
    {
    }

    public TdsException(string message) : base(message)
    {
    }

    public TdsException(string message, Exception innerException) : base(message, innerException)
    {
    }

    /// <summary>Gibt einen TDS-Fehler mit Nummer und SQLSTATE weiter.</summary>
    public TdsException(TdsException fehler) : base((fehler ?? throw new ArgumentNullException(nameof(fehler))).Message, fehler)
    {
        Number = fehler.Number;
        _sqlState = fehler.SqlState;
    }

    internal TdsException(SqlException fehler, string? grund = null) : base(grund is null ? fehler.Message : $"{fehler.Message} ({grund})", fehler)
    {
        Number = fehler.Number;
        _sqlState = fehler.SqlState;
    }

    /// <summary>Die Fehlernummer des Servers.</summary>
    public int Number { get; }

    public override string SqlState => _sqlState ?? string.Empty;
}
