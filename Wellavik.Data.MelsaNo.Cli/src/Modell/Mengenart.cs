/*
 * Three result-set shapes: table, nested and graph.
 */
namespace Wellavik.Data.MelsaNo.Cli.Modell;

internal enum Mengenart
{
    Tabelle,
    Verschachtelt,
    Graph
}
