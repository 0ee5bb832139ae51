/*
 * The output formats: text, JSON, CSV, XML and XLSX.
 */
namespace Wellavik.Data.MelsaNo.Cli.Formate;

internal enum Ausgabeformat
{
    Text,
    Json,
    Csv,
    Xml,
    Xlsx
}
