/*
 * Sends the query to the access implementation chosen by optionen.Art and returns that
 * implementation's task without awaiting it. All SQL-style kinds share SqlZugang, while GraphQL
 * and Influx both go through WebZugang.
 */
namespace Wellavik.Data.MelsaNo.Cli.Zugaenge;

using Wellavik.Data.MelsaNo.Cli.Argumente;
using Wellavik.Data.MelsaNo.Cli.Modell;

/// <summary>
/// Der eine Prozess-Weg: wählt die Herkunft nach der {@link Zugangsart} und liefert ein {@link Abfrageergebnis}. Reihenfolge aus § 5.
/// </summary>
internal static class ZugangsAusfuehrer
{
    public static Task<Abfrageergebnis> FuehreAsync(Optionen optionen, string abfrage, CancellationToken abbruch)
    {
        // An unknown kind throws ArgumentOutOfRangeException at the moment of the call, instead of
        // returning a faulted task.
        return optionen.Art switch
        {
            Zugangsart.Tds or Zugangsart.Ksql or Zugangsart.MySql or Zugangsart.MariaDb or Zugangsart.PostgreSql
                => SqlZugang.AusfuehrenAsync(optionen, abfrage, abbruch),
            Zugangsart.GraphQl => WebZugang.GraphQlAsync(optionen, abfrage, abbruch),
            Zugangsart.Influx => WebZugang.InfluxAsync(optionen, abfrage, abbruch),
            Zugangsart.Sparql => SparqlZugang.AusfuehrenAsync(optionen, abfrage, abbruch),
            Zugangsart.Redis => RedisZugang.AusfuehrenAsync(optionen, abfrage, abbruch),
            _ => throw new ArgumentOutOfRangeException(nameof(optionen), optionen.Art, "Unbekannter Zugang."),
        };
    }
}
