/*
 * The string table that Alt/RC4.cs reads its argument messages from. Its data is not part of the
 * source: the table keeps its shape (byte array, cache, one accessor per entry) and holds nothing,
 * so an accessor fails at run time.
 */
namespace StringTables;

internal class StringTable {
    internal static byte[] data = null!;

    internal static string[] cache = null!;

    private static string Decode(int index, int offset, int length) {
        string value = System.Text.Encoding.UTF8.GetString(data, offset, length);
        cache[index] = value;
        return value;
    }

    public static string GetString5() => cache[5] ?? Decode(5, 0, 0);

    public static string GetString8() => cache[8] ?? Decode(8, 0, 0);

    public static string GetString9() => cache[9] ?? Decode(9, 0, 0);

    public static string GetString92() => cache[92] ?? Decode(92, 0, 0);
}
