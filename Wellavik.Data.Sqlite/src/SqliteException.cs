namespace Wellavik.Data.Sqlite;

using System.Data.Common;

/// <summary>
/// Der SQLite‑Fehler. Die Ergebniscodes, die SQLite vergibt, stehen als Zahl in
/// <see cref="SqliteErrorCode"/> und <see cref="SqliteExtendedErrorCode"/>.
/// </summary>
public sealed class SqliteException : DbException
{
    /// <summary>
    /// Legt den Fehler mit einer Meldung an, die sagt, was schiefging.
    /// </summary>
    public SqliteException()
        : this("Unbekannter Fehler.")
    { }

    /// <summary>
    /// Legt den Fehler mit einer Meldung an, die sagt, was schiefging.
    /// </summary>
    /// <param name="message">Was schief ging.</param>
    public SqliteException(string message)
        : this(message, 1, 1)
    { }

    /// <summary>
    /// Das Zeichen – in Zeichen vom Anfang des Befehlstextes an –, an dem der Fehler auftrat; <c>-1</c>, wenn
    /// es nicht bekannt ist.
    /// </summary>
    public int Position { get; } = -1;

    /// <summary>
    /// Legt den Fehler mit einer Meldung an, die sagt, was schiefging, und mit der Ursache.
    /// </summary>
    /// <param name="message">Was schief ging.</param>
    /// <param name="innerException">Die Ursache.</param>
    public SqliteException(string message, Exception innerException)
        : base(message, innerException)
    {
        SqliteErrorCode = 1; // SQLITE_ERROR
        // With no finer detail the extended code repeats the primary code 1, as for the
        // message-only and parameterless constructors, which chain to (message, 1, 1).
        SqliteExtendedErrorCode = 1;
    }

    /// <summary>
    /// Legt den Fehler mit einer Meldung und dem Ergebniscode an, den SQLite selbst vergab.
    /// </summary>
    /// <param name="message">Was schief ging.</param>
    /// <param name="errorCode">Der SQLite‑Ergebniscode (die Klasse).</param>
    /// <param name="extendedErrorCode">Der erweiterte Ergebniscode (die Feinheit).</param>
    public SqliteException(string message, int errorCode, int extendedErrorCode)
        : base(message)
    {
        // Codes are stored as given, with no check that the extended code belongs to the primary
        // one.
        SqliteErrorCode = errorCode;
        SqliteExtendedErrorCode = extendedErrorCode;
    }

    /// <summary>
    /// Der SQLite‑Ergebniscode, in der Schnittstelle <c>sqlite3_errcode</c> und hier etwa
    /// <c>SQLITE_CONSTRAINT</c>.
    /// </summary>
    public int SqliteErrorCode { get; }

    /// <summary>
    /// Der erweiterte Ergebniscode, in der Schnittstelle <c>sqlite3_extended_errcode</c> und hier etwa
    /// <c>SQLITE_CONSTRAINT_UNIQUE</c>. Ihn braucht, wer eine NOT‑NULL‑Verletzung (sie meldet <c>SQLITE_CONSTRAINT_NOTNULL</c>)
    /// von einer Beschränkung‑CHECK‑Verletzung (sie meldet <c>SQLITE_CONSTRAINT_CHECK</c>) unterscheidet.
    /// </summary>
    public int SqliteExtendedErrorCode { get; }

    /// <summary>
    /// Legt den Fehler mit einem Ergebniscode, der Ursache und der Stelle im Befehlstext an.
    /// </summary>
    /// <param name="meldung">Was schief ging.</param>
    /// <param name="code">Der Ergebniscode, den SQLite vergab.</param>
    /// <param name="ursache">Die Ursache.</param>
    /// <param name="stelle">Das Zeichen im Befehlstext, an dem der Fehler auftrat; <c>-1</c>, wenn es nicht bekannt ist.</param>
    internal SqliteException(string meldung, int code, Exception? ursache = null, int stelle = -1)
        : base(meldung, ursache)
    {
        // The one code fills both properties, so for errors built here SqliteExtendedErrorCode
        // adds no detail beyond SqliteErrorCode; a code of 19 reads as 19 in both.
        SqliteErrorCode = code;
        SqliteExtendedErrorCode = code;
        // Only this constructor sets Position; every other one keeps the initializer's -1, meaning
        // the place in the command text is unknown.
        Position = stelle;
    }

    /// <summary>
    /// Der Befehl, bei dem der Fehler auftrat; <c>null</c>, wenn das, was ihn warf, keinen Befehl hatte.
    /// </summary>
    /// <remarks>
    /// <see cref="DbException.BatchCommand"/> liefert ihn als <see cref="DbBatchCommand"/>.
    /// </remarks>
    internal SqliteBatchCommand? Befehl { get; init; }

    /// <summary>Der Befehl, in dessen Stapel der Fehler auftrat – der Stapelbefehl dieses Fehlers.</summary>
    protected override DbBatchCommand? DbBatchCommand => Befehl;
}
