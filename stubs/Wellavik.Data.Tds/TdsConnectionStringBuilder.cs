// Steht für den Verbindungstext-Baustein des TDS-Treibers Wellavik.Data.Tds; die Schlüssel sind die
// von SqlClient, so dass der Text unverändert an SqlConnection geht.
using System.Data.Common;
using System.Globalization;
using Microsoft.Data.SqlClient;

namespace Wellavik.Data.Tds;

/// <summary>Baut einen TDS-Verbindungstext.</summary>
public class TdsConnectionStringBuilder : DbConnectionStringBuilder
{
    public TdsConnectionStringBuilder()
    {
    }

    public TdsConnectionStringBuilder(string? connectionString)
    {
        // SqlClient liest den Text und schreibt ihn mit seinen eigenen Schlüsselnamen.
        ConnectionString = new SqlConnectionStringBuilder(connectionString ?? string.Empty).ConnectionString;
    }

    public string DataSource { get => Text("Data Source"); set => this["Data Source"] = value; }
    public string UserID { get => Text("User ID"); set => this["User ID"] = value; }
    public string Password { get => Text("Password"); set => this["Password"] = value; }
    public string InitialCatalog { get => Text("Initial Catalog"); set => this["Initial Catalog"] = value; }
    public bool TrustServerCertificate { get => Schalter("TrustServerCertificate"); set => this["TrustServerCertificate"] = value; }
    public bool MultipleActiveResultSets { get => Schalter("MultipleActiveResultSets"); set => this["MultipleActiveResultSets"] = value; }

    private string Text(string schluessel) => TryGetValue(schluessel, out var wert) ? Convert.ToString(wert, CultureInfo.InvariantCulture) ?? string.Empty : string.Empty;

    private bool Schalter(string schluessel) => TryGetValue(schluessel, out var wert) && Convert.ToBoolean(wert, CultureInfo.InvariantCulture);
}
