namespace Wellavik.Data.Sqlite.Datei;

/// <summary>Die Textkodierung nach Byte 56–59 des Kopfs, wie <see cref="Textkodierung"/> sie liest.</summary>
internal enum Kodierungen
{
    Utf8 = 1,
}
