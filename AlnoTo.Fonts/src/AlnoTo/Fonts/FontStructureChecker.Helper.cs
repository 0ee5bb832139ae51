/*
 * Required-table lists for Check. The CFF list replaces glyf and loca with the space-padded
 * four-character tag "CFF ".
 */
using System.Buffers.Binary;

namespace AlnoTo.Fonts;

public static partial class FontStructureChecker
{
    private static readonly string[] OutlineTables =
    [
        "cmap", "glyf", "head", "hhea", "hmtx", "loca", "maxp", "OS/2", "name",
    ];

    private static readonly string[] CffTables =
    [
        "cmap", "CFF ", "head", "hhea", "hmtx", "maxp", "OS/2", "name",
    ];
}
