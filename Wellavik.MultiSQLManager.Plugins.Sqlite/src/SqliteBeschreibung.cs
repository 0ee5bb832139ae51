using Wellavik.MultiSQLManager.Core;

namespace Wellavik.MultiSQLManager.Plugins.Sqlite;

/// <summary>
/// Selbstdarstellung des Plugins: Kennung, Anzeigename, Datenanbieter und Skriptsprache.
/// </summary>
internal static class SqliteBeschreibung
{
    /// <summary>
    /// The order matches the summary: identifier, display name and provider, with script language
    /// last.
    /// </summary>
    internal static readonly PluginInfo Info = new(
        "sqlite",
        "SQLite",
        "Wellavik.Data.Sqlite",
        0,
        "SQL");
}
