using Wellavik.Data.Sqlite;

using Wellavik.MultiSQLManager.Core;

namespace Wellavik.MultiSQLManager.Plugins.Sqlite;

/// <summary>
/// Meldungen aus SQLite-Ausnahmen.
/// </summary>
internal static class Sqlitemeldungen
{
    /// <summary>
    /// Eine Ausnahme in ihre Meldung: Text, Fehlernummer und erweiterte Nummer, die Zeile aus der
    /// Fundstelle im Stapeltext.
    /// </summary>
    internal static Meldung AusFehler(string stapeltext, SqliteException fehler) => new(
        fehler.Message,
        fehler.SqliteErrorCode,
        16,
        fehler.SqliteExtendedErrorCode,
        ZeileAusPosition(stapeltext, fehler.Position),
        null,
        true,
        null);

    /// <summary>
    /// Die 1-basierte Zeile zu einer Zeichenlage im Skript (Position 1 ist in Zeile 1). Ohne Lage
    /// (Null) oder außerhalb des Skripts Null.
    /// </summary>
    internal static int ZeileAusPosition(string text, int position)
    {
        ArgumentNullException.ThrowIfNull(text);
        // 0 or less yields 0, as does anything past one beyond the end.
        if (position <= 0 || position > text.Length + 1)
            return 0;
        int zeile = 1;
        for (int i = 0; i < position - 1; i++)
            if (text[i] == '\n')
                zeile++;
        return zeile;
    }
}
