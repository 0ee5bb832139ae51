/*
 * Names the twenty binary operator kinds, each stored as a single byte numbered 0 through 19.
 */
namespace Wellavik.Data.Sqlite.Sql;

/// <summary>Die Art eines binären Operators.</summary>
internal enum Binaerart : byte
{
    /// <summary>
    /// Every value is explicit, so reordering members does not change any stored number.
    /// </summary>
    Plus = 0,
    Minus = 1,
    Mal = 2,
    Durch = 3,
    Rest = 4,
    Verkettung = 5,
    BitUnd = 6,
    BitOder = 7,
    Links = 8,
    Rechts = 9,
    Kleiner = 10,
    KleinerGleich = 11,
    Groesser = 12,
    GroesserGleich = 13,
    Gleich = 14,
    Ungleich = 15,
    Ist = 16,
    NichtIst = 17,
    Und = 18,
    Oder = 19,
}
