/*
 * Supplies the strings that TextShaper passes to its substitution and positioning calls. All bytes
 * live in one array that the static constructor transforms in place before any accessor can run.
 * Each StringAt accessor decodes its own fixed UTF-8 slice on first use and stores it in
 * cachedStrings, so later calls return the stored string.
 */
namespace Texts;

internal class StringTable {
    /// <summary>
    /// Holds every slice back to back. Once the static constructor has run, Decode only reads it.
    /// </summary>
    internal static byte[] encodedBytes;

    /// <summary>
    /// There are 53 slots, one per accessor, and a null slot means that slice has not been decoded
    /// yet.
    /// </summary>
    internal static string[] cachedStrings;

    /// <summary>
    /// index picks the cache slot, and offset and length pick the byte slice, which must lie inside
    /// encodedBytes.
    /// </summary>
    private static string Decode(int index, int offset, int length) {
        string value = System.Text.Encoding.UTF8.GetString(encodedBytes, offset, length);
        cachedStrings[index] = value;
        return value;
    }

    /// <summary>
    /// Each accessor uses its own number as the slot, and its offset is the previous offset plus
    /// the previous length. For example, StringAt4 reads 4 bytes at 16, StringAt5 reads 10 bytes at
    /// 20 and StringAt6 starts at 30.
    /// </summary>
    public static string StringAt0() => cachedStrings[0] ?? Decode(0, 0, 4);

    public static string StringAt1() => cachedStrings[1] ?? Decode(1, 4, 4);

    public static string StringAt2() => cachedStrings[2] ?? Decode(2, 8, 4);

    public static string StringAt3() => cachedStrings[3] ?? Decode(3, 12, 4);

    public static string StringAt4() => cachedStrings[4] ?? Decode(4, 16, 4);

    public static string StringAt5() => cachedStrings[5] ?? Decode(5, 20, 10);

    public static string StringAt6() => cachedStrings[6] ?? Decode(6, 30, 4);

    public static string StringAt7() => cachedStrings[7] ?? Decode(7, 34, 4);

    public static string StringAt8() => cachedStrings[8] ?? Decode(8, 38, 4);

    public static string StringAt9() => cachedStrings[9] ?? Decode(9, 42, 4);

    public static string StringAt10() => cachedStrings[10] ?? Decode(10, 46, 4);

    public static string StringAt11() => cachedStrings[11] ?? Decode(11, 50, 4);

    public static string StringAt12() => cachedStrings[12] ?? Decode(12, 54, 4);

    public static string StringAt13() => cachedStrings[13] ?? Decode(13, 58, 4);

    public static string StringAt14() => cachedStrings[14] ?? Decode(14, 62, 4);

    public static string StringAt15() => cachedStrings[15] ?? Decode(15, 66, 4);

    public static string StringAt16() => cachedStrings[16] ?? Decode(16, 70, 4);

    public static string StringAt17() => cachedStrings[17] ?? Decode(17, 74, 4);

    public static string StringAt18() => cachedStrings[18] ?? Decode(18, 78, 4);

    public static string StringAt19() => cachedStrings[19] ?? Decode(19, 82, 4);

    public static string StringAt20() => cachedStrings[20] ?? Decode(20, 86, 4);

    public static string StringAt21() => cachedStrings[21] ?? Decode(21, 90, 4);

    public static string StringAt22() => cachedStrings[22] ?? Decode(22, 94, 4);

    public static string StringAt23() => cachedStrings[23] ?? Decode(23, 98, 4);

    public static string StringAt24() => cachedStrings[24] ?? Decode(24, 102, 4);

    public static string StringAt25() => cachedStrings[25] ?? Decode(25, 106, 4);

    public static string StringAt26() => cachedStrings[26] ?? Decode(26, 110, 4);

    public static string StringAt27() => cachedStrings[27] ?? Decode(27, 114, 4);

    public static string StringAt28() => cachedStrings[28] ?? Decode(28, 118, 4);

    public static string StringAt29() => cachedStrings[29] ?? Decode(29, 122, 4);

    public static string StringAt30() => cachedStrings[30] ?? Decode(30, 126, 4);

    public static string StringAt31() => cachedStrings[31] ?? Decode(31, 130, 15);

    public static string StringAt32() => cachedStrings[32] ?? Decode(32, 145, 3);

    public static string StringAt33() => cachedStrings[33] ?? Decode(33, 148, 10);

    public static string StringAt34() => cachedStrings[34] ?? Decode(34, 158, 13);

    public static string StringAt35() => cachedStrings[35] ?? Decode(35, 171, 12);

    public static string StringAt36() => cachedStrings[36] ?? Decode(36, 183, 12);

    public static string StringAt37() => cachedStrings[37] ?? Decode(37, 195, 12);

    public static string StringAt38() => cachedStrings[38] ?? Decode(38, 207, 4);

    public static string StringAt39() => cachedStrings[39] ?? Decode(39, 211, 4);

    public static string StringAt40() => cachedStrings[40] ?? Decode(40, 215, 4);

    public static string StringAt41() => cachedStrings[41] ?? Decode(41, 219, 4);

    public static string StringAt42() => cachedStrings[42] ?? Decode(42, 223, 39);

    public static string StringAt43() => cachedStrings[43] ?? Decode(43, 262, 7);

    public static string StringAt44() => cachedStrings[44] ?? Decode(44, 269, 8);

    public static string StringAt45() => cachedStrings[45] ?? Decode(45, 277, 11);

    public static string StringAt46() => cachedStrings[46] ?? Decode(46, 288, 11);

    public static string StringAt47() => cachedStrings[47] ?? Decode(47, 299, 8);

    public static string StringAt48() => cachedStrings[48] ?? Decode(48, 307, 4);

    public static string StringAt49() => cachedStrings[49] ?? Decode(49, 311, 4);

    public static string StringAt50() => cachedStrings[50] ?? Decode(50, 315, 6);

    public static string StringAt51() => cachedStrings[51] ?? Decode(51, 321, 7);

    public static string StringAt52() => cachedStrings[52] ?? Decode(52, 328, 15);

    /// <summary>
    /// The runtime runs this once, before any member is first used, so no accessor can see the
    /// untransformed bytes.
    /// </summary>
    static StringTable() {
        cachedStrings = new string[53];
        encodedBytes = new byte[] {
            195, 216, 199, 197, 199, 193, 197, 217, 207, 198, 196, 200, 192, 206, 202, 196, 200, 215, 209, 222,
            221, 208, 216, 216, 194, 220, 217, 223, 194, 196, 243, 230, 223, 201, 250, 249, 230, 233, 239, 238,
            239, 243, 236, 238, 229, 235, 234, 240, 241, 239, 249, 242, 246, 241, 238, 246, 224, 245, 242, 253,
            225, 241, 252, 244, 134, 141, 152, 154, 154, 137, 154, 140, 150, 150, 131, 139, 133, 147, 148, 151,
            159, 136, 153, 155, 136, 140, 158, 145, 133, 128, 128, 130, 130, 132, 156, 148, 166, 165, 171, 168,
            162, 187, 175, 161, 171, 164, 164, 168, 181, 179, 165, 167, 172, 182, 186, 181, 169, 178, 177, 188,
            160, 184, 189, 186, 187, 188, 181, 183, 92, 77, 123, 65, 79, 95, 73, 73, 101, 79, 89, 81,
            78, 110, 74, 67, 85, 27, 67, 25, 121, 83, 69, 77, 90, 122, 84, 17, 11, 23, 24, 21,
            82, 74, 108, 127, 111, 97, 111, 104, 34, 62, 32, 45, 38, 95, 75, 99, 124, 104, 125, 109,
            62, 34, 60, 49, 50, 74, 95, 119, 112, 100, 113, 97, 74, 86, 72, 69, 78, 44, 0, 24,
            17, 23, 5, 19, 70, 90, 68, 3, 21, 21, 12, 13, 27, 7, 8, 58, 34, 60, 35, 54,
            50, 50, 50, 63, 47, 107, 15, 37, 55, 63, 36, 40, 98, 42, 51, 53, 102, 32, 33, 43,
            59, 46, 120, 60, 55, 49, 124, 30, 62, 38, 35, 37, 51, 37, 116, 59, 197, 206, 220, 192,
            201, 129, 207, 193, 215, 208, 212, 196, 212, 192, 200, 220, 202, 211, 241, 221, 205, 217, 217, 220,
            198, 198, 194, 212, 226, 214, 211, 198, 217, 227, 233, 249, 235, 235, 203, 225, 251, 243, 232, 198,
            234, 254, 244, 237, 186, 166, 184, 242, 251, 237, 242, 241, 251, 244, 241, 221, 249, 248, 255, 224,
            154, 191, 145, 153, 139, 207, 209, 205, 206, 195, 179, 148, 132, 168, 130, 131, 137, 158, 140, 138,
            222, 194, 220,
        };
        // Each byte is XORed with its own index and with 170, and the cast keeps the low 8 bits,
        // so index 300 acts as 44. Because the transform depends on position, resizing any slice
        // changes the stored bytes of every slice after it.
        for (int i = 0; i < encodedBytes.Length; i++) {
            encodedBytes[i] = (byte)(encodedBytes[i] ^ i ^ 170);
        }
    }
}
