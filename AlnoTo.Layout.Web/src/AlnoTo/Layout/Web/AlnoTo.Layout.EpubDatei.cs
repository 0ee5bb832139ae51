/*
 * One package file: its path, bytes, media type and optional properties.
 */
namespace AlnoTo.Layout.Web;

public sealed record EpubDatei(
    string Pfad,
    byte[] Bytes,
    string Medientyp,
    string? Eigenschaften = null);
