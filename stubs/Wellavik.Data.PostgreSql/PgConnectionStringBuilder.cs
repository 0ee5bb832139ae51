// Steht für den Verbindungstext-Baustein des Treibers Wellavik.Data.PostgreSql: eine Hülle um
// NpgsqlConnectionStringBuilder (versiegelt, ohne TrustServerCertificate).
using Npgsql;

namespace Wellavik.Data.PostgreSql;

/// <summary>Baut einen PostgreSQL-Verbindungstext.</summary>
public sealed class PgConnectionStringBuilder
{
    private readonly NpgsqlConnectionStringBuilder _innen = new();

    public string? Host { get => _innen.Host; set => _innen.Host = value; }
    public int Port { get => _innen.Port; set => _innen.Port = value; }
    public string? Username { get => _innen.Username; set => _innen.Username = value; }
    public string? Password { get => _innen.Password; set => _innen.Password = value; }
    public string? Database { get => _innen.Database; set => _innen.Database = value; }

    /// <summary>
    /// Ob ein Serverzertifikat ohne Prüfung gilt. Npgsql prüft Zertifikate nur bei <c>SslMode</c>
    /// VerifyCA oder VerifyFull; mit seiner Vorgabe (Prefer) verbindet es in beiden Fällen gleich.
    /// </summary>
    public bool TrustServerCertificate { get; set; }

    public string ConnectionString => _innen.ConnectionString;
}
