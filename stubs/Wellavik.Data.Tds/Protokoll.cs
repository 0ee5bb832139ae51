// Steht für den Protokollteil des TDS-Treibers Wellavik.Data.Tds (Sitzung und Spaltenbeschreibung); den
// LOGINACK-Programmnamen und den TDS-Benutzertyp, die SqlClient nicht zeigt, liest Mitschnitt vom Draht.
namespace Wellavik.Data.Tds.Protokoll;

/// <summary>Eine angemeldete Sitzung.</summary>
public sealed class TdsSitzung(string serverProgramm)
{
    /// <summary>Der Programmname des Servers aus der Anmeldebestätigung.</summary>
    public string ServerProgramm { get; } = serverProgramm;
}

/// <summary>Die TDS-Art einer Spalte.</summary>
public enum TdsArt
{
    Sonstige,
    NVarChar,
    Bit,
    Udt,
}

/// <summary>Die Beschreibung einer Ergebnisspalte.</summary>
public sealed class TdsSpalte
{
    public TdsArt Art { get; init; }

    /// <summary>Der TDS-Benutzertyp der Spalte.</summary>
    public uint Benutzertyp { get; init; }

    /// <summary>Der Typname einer UDT-Spalte.</summary>
    public string? UdtName { get; init; }

    /// <summary>Ob der UDT einer der Wellavik-Typen ist.</summary>
    public bool WellavikTyp { get; init; }
}
