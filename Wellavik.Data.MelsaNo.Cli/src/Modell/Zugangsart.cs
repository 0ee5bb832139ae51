/*
 * The nine access kinds that WirksamerPort maps to default ports.
 */
namespace Wellavik.Data.MelsaNo.Cli.Modell;

internal enum Zugangsart
{
    Tds,
    Ksql,
    GraphQl,
    Sparql,
    Influx,
    MySql,
    MariaDb,
    PostgreSql,
    Redis
}
