using System.Data.SqlTypes;
using Wellavik.Data.Tds;

namespace Wellavik.Data.Ksql;

/// <summary>
/// Eine Ausnahme des KSQL-ADO.NET-Anbieters.
/// </summary>
/// <remarks>
/// Fehler der TDS-Transportschicht werden als <see cref="KsqlException"/>
/// weitergegeben. Für einen nicht lesbaren Wert des Servers wird das
/// SQLSTATE 22018 ergänzt.
/// </remarks>
public sealed class KsqlException : TdsException
{
    /// <summary>
    /// Set only by the FormatException constructor. When it is null, SqlState comes from the base
    /// class.
    /// </summary>
    private readonly string? _sqlstate;

    /// <inheritdoc />
    public KsqlException()
    {
    }

    /// <inheritdoc />
    public KsqlException(string message) : base(message)
    {
    }

    /// <inheritdoc />
    public KsqlException(string message, Exception innerException) : base(message, innerException)
    {
    }

    /// <summary>
    /// Gibt einen TDS-Fehler als <see cref="KsqlException"/> weiter.
    /// </summary>
    internal KsqlException(TdsException fehler) : base(fehler)
    {
    }

    /// <summary>
    /// Meldet einen Wert, der sich nicht lesen ließ (<see cref="FormatException"/>).
    /// Kam er vom Server, ist das SQLSTATE 22018.
    /// </summary>
    internal KsqlException(string message, FormatException ursache, bool vomServer)
        : base(message, ursache)
        => _sqlstate = vomServer ? "22018" : null;

    /// <inheritdoc />
    public override string SqlState => _sqlstate ?? base.SqlState;

    /// <summary>
    /// Wandelt einen TDS-Fehler oder eine <see cref="FormatException"/> in eine
    /// <see cref="KsqlException"/>; für eine <see cref="KsqlException"/> und
    /// fremde Fehler gibt es <c>null</c>.
    /// </summary>
    internal static Exception? Wandle(Exception fehler) => fehler switch
    {
        KsqlException => null,
        TdsException tds => new KsqlException(tds),
        FormatException form => new KsqlException(form.Message, form, vomServer: true),
        _ => null,
    };
}
