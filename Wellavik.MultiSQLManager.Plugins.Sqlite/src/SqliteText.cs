/*
 * Turns raw text into SQLite SQL fragments: double-quoted identifiers, optionally
 * database-qualified names, single-quoted literals or NULL, and text that cannot end or open a SQL
 * comment or break a line.
 */
namespace Wellavik.MultiSQLManager.Plugins.Sqlite;

internal static class SqliteText
{
    internal static string Bezeichner(string bezeichner)
    {
        ArgumentNullException.ThrowIfNull(bezeichner);

        // Embedded quotes are doubled, so a"b becomes "a""b".
        return bezeichner.Length == 0 || bezeichner.Contains('\0', StringComparison.Ordinal)
            ? throw new ArgumentException("Ein Bezeichner darf weder leer sein noch das Zeichen NUL enthalten.", nameof(bezeichner))
            : "\"" + bezeichner.Replace("\"", "\"\"", StringComparison.Ordinal) + "\"";
    }

    internal static string Zweiteilig(string datenbank, string name)
    {
        // A null or empty database gives only the quoted name; ("main", "t") gives "main"."t".
        return string.IsNullOrEmpty(datenbank) ? Bezeichner(name) : Bezeichner(datenbank) + "." + Bezeichner(name);
    }

    internal static string Literal(string? wert)
    {
        return wert is null
            ? "NULL"
            : wert.Contains('\0', StringComparison.Ordinal)
                ? throw new ArgumentException("Ein Text für SQLite darf das Zeichen NUL nicht enthalten.", nameof(wert))
                : "'" + wert.Replace("'", "''", StringComparison.Ordinal) + "'";
    }

    internal static string Entschaerfe(string text)
    {
        ArgumentNullException.ThrowIfNull(text);
        System.Text.StringBuilder builder = new(text.Length);

        foreach (char ch in text)
        {
            // Line and paragraph separators are replaced along with control characters.
            _ = builder.Append(char.IsControl(ch) || ch == '\u0085' || ch == '\u2028' || ch == '\u2029' ? '?' : ch);
        }

        return builder.ToString()
            .Replace("*/", "* /", StringComparison.Ordinal)
            .Replace("/*", "/ *", StringComparison.Ordinal)
            .Replace("--", "- -", StringComparison.Ordinal)
            .Replace("--", "- -", StringComparison.Ordinal);
    }
}
