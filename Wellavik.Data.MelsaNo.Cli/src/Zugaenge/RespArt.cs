/*
 * Reply kinds: simple, error, integer, bulk, list and null.
 */
namespace Wellavik.Data.MelsaNo.Cli.Zugaenge;

internal enum RespArt
{
    Einfach,
    Fehler,
    Ganzzahl,
    Bulk,
    Liste,
    Null
}
