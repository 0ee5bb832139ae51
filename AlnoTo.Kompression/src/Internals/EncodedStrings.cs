/*
 * Serves 49 fixed text strings from one byte array. The static constructor rewrites every byte of
 * data in place by XOR with its position and the constant 170. Each GetN accessor then turns its
 * own slice of the result into a UTF-8 string on first call and stores it in cache under its own
 * number, so later calls return the stored string without touching data. The slices lie end to
 * end: each offset is the previous offset plus the previous length, from 0 up to the last slice,
 * which ends before byte 1183. The constructor runs before any static member is used, so no
 * accessor can read the bytes before they are rewritten.
 */
using System.Runtime.InteropServices;

namespace AlnoTo.Kompression.Internals
{
    [StructLayout(LayoutKind.Auto, CharSet = CharSet.Auto)]
    internal class EncodedStrings
    {
        /// <summary>
        /// Holds the stored bytes until the static constructor has run, and the rewritten bytes
        /// after it; in the shown code it is written only by that constructor, while Decode reads
        /// slices of it by offset and length.
        /// </summary>
        internal static byte[] data;

        /// <summary>
        /// One slot per accessor, indexed by accessor number, and its 49 slots match Get0 through
        /// Get48. A null slot means not yet decoded, which is how the ?? checks in the accessors
        /// tell a first call from a later one.
        /// </summary>
        internal static string[] cache;
        /// <summary>
        /// Offset and length count bytes, not characters, so a character that takes several UTF-8
        /// bytes makes the returned string shorter than length. If the range runs past the end of
        /// data, GetString throws before the cache is written, so the slot stays null and the next
        /// call tries again.
        /// </summary>
        private static string Decode(int index, int offset, int length)
        {
            string value = System.Text.Encoding.UTF8.GetString(data, offset, length);
            // If two threads reach this for the same slot, each decodes the same bytes and writes
            // an equal string, so it makes no difference to callers which write lands last.
            cache[index] = value;
            return value;
        }

        /// <summary>
        /// Each accessor follows the same pattern: return the cached string, or decode its fixed
        /// slice. Get0 covers bytes 0 through 12, and Get1 starts at 13 = 0 + 13, right where this
        /// slice ends.
        /// </summary>
        public static string Get0()
        {
            return cache[0] ?? Decode(0, 0, 13);
        }

        public static string Get1()
        {
            return cache[1] ?? Decode(1, 13, 3);
        }

        public static string Get2()
        {
            return cache[2] ?? Decode(2, 16, 11);
        }

        public static string Get3()
        {
            return cache[3] ?? Decode(3, 27, 17);
        }

        public static string Get4()
        {
            return cache[4] ?? Decode(4, 44, 22);
        }

        public static string Get5()
        {
            return cache[5] ?? Decode(5, 66, 18);
        }

        public static string Get6()
        {
            return cache[6] ?? Decode(6, 84, 5);
        }

        public static string Get7()
        {
            return cache[7] ?? Decode(7, 89, 4);
        }

        public static string Get8()
        {
            return cache[8] ?? Decode(8, 93, 7);
        }

        public static string Get9()
        {
            // Slice 9 starts at 100 = 93 + 7, directly after Get8's slice, and runs through byte
            // 124.
            return cache[9] ?? Decode(9, 100, 25);
        }

        public static string Get10()
        {
            return cache[10] ?? Decode(10, 125, 31);
        }

        public static string Get11()
        {
            return cache[11] ?? Decode(11, 156, 39);
        }

        public static string Get12()
        {
            return cache[12] ?? Decode(12, 195, 24);
        }

        public static string Get13()
        {
            return cache[13] ?? Decode(13, 219, 11);
        }

        public static string Get14()
        {
            return cache[14] ?? Decode(14, 230, 3);
        }

        public static string Get15()
        {
            return cache[15] ?? Decode(15, 233, 21);
        }

        public static string Get16()
        {
            return cache[16] ?? Decode(16, 254, 7);
        }

        public static string Get17()
        {
            return cache[17] ?? Decode(17, 261, 37);
        }

        public static string Get18()
        {
            return cache[18] ?? Decode(18, 298, 49);
        }

        public static string Get19()
        {
            return cache[19] ?? Decode(19, 347, 38);
        }

        public static string Get20()
        {
            return cache[20] ?? Decode(20, 385, 32);
        }

        public static string Get21()
        {
            return cache[21] ?? Decode(21, 417, 31);
        }

        public static string Get22()
        {
            return cache[22] ?? Decode(22, 448, 33);
        }

        public static string Get23()
        {
            return cache[23] ?? Decode(23, 481, 2);
        }

        public static string Get24()
        {
            // The shortest slice is a single byte at position 483. It still yields a one-character
            // string, because a lone byte either is a complete UTF-8 sequence or is decoded as the
            // replacement character.
            return cache[24] ?? Decode(24, 483, 1);
        }

        public static string Get25()
        {
            return cache[25] ?? Decode(25, 484, 2);
        }

        public static string Get26()
        {
            return cache[26] ?? Decode(26, 486, 51);
        }

        public static string Get27()
        {
            return cache[27] ?? Decode(27, 537, 22);
        }

        public static string Get28()
        {
            return cache[28] ?? Decode(28, 559, 2);
        }

        public static string Get29()
        {
            return cache[29] ?? Decode(29, 561, 18);
        }

        public static string Get30()
        {
            return cache[30] ?? Decode(30, 579, 53);
        }

        public static string Get31()
        {
            return cache[31] ?? Decode(31, 632, 49);
        }

        public static string Get32()
        {
            return cache[32] ?? Decode(32, 681, 49);
        }

        public static string Get33()
        {
            return cache[33] ?? Decode(33, 730, 19);
        }

        public static string Get34()
        {
            return cache[34] ?? Decode(34, 749, 9);
        }

        public static string Get35()
        {
            return cache[35] ?? Decode(35, 758, 35);
        }

        public static string Get36()
        {
            return cache[36] ?? Decode(36, 793, 4);
        }

        public static string Get37()
        {
            return cache[37] ?? Decode(37, 797, 33);
        }

        public static string Get38()
        {
            return cache[38] ?? Decode(38, 830, 26);
        }

        public static string Get39()
        {
            return cache[39] ?? Decode(39, 856, 23);
        }

        public static string Get40()
        {
            return cache[40] ?? Decode(40, 879, 33);
        }

        public static string Get41()
        {
            return cache[41] ?? Decode(41, 912, 52);
        }

        public static string Get42()
        {
            return cache[42] ?? Decode(42, 964, 23);
        }

        public static string Get43()
        {
            return cache[43] ?? Decode(43, 987, 20);
        }

        public static string Get44()
        {
            return cache[44] ?? Decode(44, 1007, 44);
        }

        public static string Get45()
        {
            return cache[45] ?? Decode(45, 1051, 26);
        }

        public static string Get46()
        {
            return cache[46] ?? Decode(46, 1077, 35);
        }

        public static string Get47()
        {
            return cache[47] ?? Decode(47, 1112, 30);
        }

        public static string Get48()
        {
            // The last slice covers bytes 1142 through 1182, where 1142 is 1112 + 30 from Get47's
            // slice; no accessor reads past byte 1182.
            return cache[48] ?? Decode(48, 1142, 41);
        }

        /// <summary>
        /// Runs once, before the first use of any static member. That is what lets every accessor
        /// assume cache already exists and data already holds the rewritten bytes.
        /// </summary>
        static EncodedStrings()
        {
            // Sized to 49 so that 48, the highest slot any accessor uses, is in range.
            cache = new string[49];
            data = new byte[]{235, 217, 203, 193, 199, 217, 235, 223, 199, 205, 218, 196, 200, 135, 223, 133, 247, 218, 192, 251, 199, 203, 217, 206, 146, 142, 144, 157, 150, 250, 213, 205, 207, 226, 230, 253, 252, 238, 233, 234, 231, 163, 189, 161, 170, 167, 201, 228, 226, 217, 225, 237, 251, 236, 214, 248, 215, 250, 254, 229, 228, 246, 243, 181, 215, 203, 196, 201, 163, 142, 148, 189, 132, 130, 132, 141, 135, 130, 138, 130, 159, 219, 197, 217, 154, 158, 136, 152, 155, 137, 153, 148, 154, 144, 134, 144, 164, 177, 173, 167, 138, 166, 169, 237, 134, 162, 180, 164, 175, 231, 163, 172, 184, 175, 248, 188, 173, 255, 178, 180, 177, 187, 164, 235, 246, 147, 177, 167, 10, 113, 65, 76, 66, 64, 94, 73, 76, 70, 82, 1, 79, 84, 80, 5, 84, 82, 91, 81, 74, 31, 80, 88, 87, 65, 10, 17, 114, 86, 71, 21, 75, 121, 107, 97, 103, 121, 44, 97, 107, 102, 115, 114, 38, 116, 109, 102, 114, 59, 118, 112, 125, 119, 104, 61, 119, 125, 100, 97, 119, 116, 127, 112, 4, 81, 72, 45, 15, 28, 76, 44, 16, 0, 8, 8, 16, 71, 12, 4, 14, 91, 21, 28, 22, 13, 92, 28, 30, 0, 80, 81, 51, 30, 26, 1, 56, 136, 236, 46, 43, 97, 174, 205, 220, 161, 192, 221, 102, 46, 55, 49, 122, 60, 42, 154, 232, 44, 47, 56, 32, 115, 49, 61, 37, 119, 116, 23, 211, 223, 205, 218, 128, 235, 205, 222, 130, 226, 210, 194, 206, 206, 210, 133, 211, 200, 204, 153, 219, 209, 200, 205, 211, 208, 219, 197, 150, 208, 198, 118, 60, 248, 251, 236, 252, 175, 237, 225, 241, 163, 98, 1, 26, 167, 237, 246, 238, 187, 253, 240, 240, 191, 202, 248, 224, 228, 245, 248, 229, 172, 180, 195, 143, 153, 159, 140, 135, 156, 137, 205, 145, 138, 142, 133, 198, 137, 141, 134, 146, 143, 216, 156, 140, 147, 157, 136, 144, 135, 222, 19, 118, 107, 212, 156, 185, 191, 232, 162, 171, 166, 162, 237, 167, 177, 172, 160, 179, 165, 176, 160, 168, 251, 136, 191, 191, 187, 252, 180, 191, 243, 145, 163, 181, 191, 189, 163, 4, 201, 168, 181, 14, 85, 73, 68, 69, 87, 0, 64, 83, 84, 4, 65, 95, 86, 24, 120, 76, 92, 84, 84, 68, 19, 88, 88, 88, 86, 65, 70, 36, 233, 136, 149, 46, 102, 127, 121, 34, 100, 114, 194, 176, 116, 119, 96, 104, 59, 121, 117, 109, 63, 125, 115, 117, 118, 119, 116, 116, 114, 122, 59, 136, 235, 244, 73, 6, 14, 24, 77, 7, 10, 14, 4, 70, 9, 13, 6, 18, 15, 88, 28, 12, 19, 29, 8, 16, 7, 21, 81, 55, 5, 0, 85, 98, 98, 102, 103, 96, 97, 107, 55, 101, 99, 41, 50, 50, 103, 45, 43, 52, 62, 42, 49, 63, 51, 62, 125, 55, 58, 62, 52, 36, 119, 21, 6, 233, 226, 225, 145, 155, 130, 235, 223, 215, 211, 208, 196, 134, 210, 202, 223, 207, 215, 217, 220, 205, 204, 213, 218, 156, 230, 222, 214, 195, 210, 216, 193, 227, 236, 237, 250, 174, 213, 233, 228, 225, 235, 229, 239, 166, 183, 252, 221, 168, 187, 241, 247, 190, 222, 207, 222, 219, 218, 168, 164, 187, 211, 245, 225, 143, 133, 198, 188, 128, 153, 131, 129, 142, 144, 148, 128, 131, 137, 128, 140, 157, 158, 216, 184, 173, 188, 181, 180, 202, 198, 221, 182, 132, 130, 132, 133, 175, 235, 190, 166, 160, 239, 162, 184, 176, 227, 165, 168, 168, 162, 169, 229, 128, 190, 177, 186, 182, 186, 178, 243, 150, 182, 187, 190, 178, 190, 177, 167, 94, 78, 90, 9, 125, 91, 94, 72, 67, 78, 0, 84, 67, 69, 65, 87, 73, 88, 80, 75, 91, 86, 72, 88, 70, 19, 84, 80, 69, 23, 118, 64, 110, 108, 109, 125, 46, 121, 99, 99, 34, 66, 83, 66, 79, 78, 60, 48, 55, 92, 106, 108, 110, 111, 121, 61, 103, 118, 114, 116, 100, 100, 119, 125, 24, 14, 1, 29, 11, 27, 76, 9, 7, 13, 64, 82, 84, 74, 38, 12, 14, 86, 58, 28, 12, 26, 21, 30, 26, 93, 80, 24, 24, 87, 53, 38, 9, 2, 1, 1, 43, 55, 97, 9, 35, 55, 37, 47, 104, 11, 30, 18, 119, 24, 55, 61, 59, 127, 124, 49, 59, 54, 55, 37, 118, 54, 33, 38, 217, 206, 218, 193, 207, 195, 206, 141, 198, 198, 211, 129, 241, 200, 193, 215, 206, 222, 202, 219, 203, 220, 212, 206, 156, 215, 209, 197, 215, 226, 218, 207, 255, 231, 233, 236, 253, 252, 229, 234, 231, 163, 193, 239, 252, 230, 236, 233, 186, 221, 249, 235, 252, 244, 253, 243, 243, 246, 252, 244, 172, 183, 193, 251, 144, 158, 132, 136, 139, 156, 159, 132, 133, 134, 192, 178, 150, 134, 136, 145, 159, 149, 130, 152, 150, 147, 198, 221, 167, 157, 138, 132, 154, 150, 145, 134, 185, 162, 175, 172, 238, 141, 165, 185, 182, 170, 165, 167, 163, 253, 228, 235, 250, 158, 170, 181, 191, 170, 190, 169, 242, 160, 185, 191, 178, 247, 229, 249, 10, 25, 4, 9, 26, 3, 12, 21, 2, 86, 78, 69, 6, 22, 18, 11, 96, 94, 81, 85, 91, 81, 80, 92, 87, 93, 87, 84, 22, 66, 81, 87, 111, 121, 123, 106, 102, 125, 105, 100, 118, 102, 116, 33, 98, 98, 106, 37, 96, 110, 116, 120, 123, 108, 111, 116, 117, 118, 126, 49, 84, 114, 102, 112, 3, 8, 0, 71, 59, 1, 14, 8, 9, 2, 14, 15, 18, 2, 22, 69, 42, 9, 25, 28, 26, 22, 23, 9, 29, 1, 80, 37, 63, 49, 50, 88, 26, 57, 41, 44, 42, 38, 39, 57, 45, 49, 96, 44, 47, 51, 100, 101, 24, 50, 44, 121, 46, 45, 51, 125, 25, 60, 61, 33, 57, 57, 49, 59, 222, 206, 136, 222, 199, 221, 200, 141, 204, 202, 195, 201, 210, 135, 209, 203, 206, 222, 202, 202, 202, 202, 217, 201, 200, 199, 158, 228, 216, 213, 209, 222, 235, 229, 230, 253, 235, 253, 172, 221, 204, 196, 173, 199, 239, 235, 240, 224, 232, 239, 225, 233, 190, 207, 253, 246, 247, 231, 176, 252, 255, 227, 180, 243, 143, 131, 132, 140, 156, 135, 141, 139, 150, 134, 146, 193, 173, 136, 137, 149, 136, 158, 139, 138, 151, 144, 146, 211, 183, 157, 132, 129, 151, 148, 159, 129, 175, 184, 232, 153, 175, 164, 169, 185, 226, 164, 178, 2, 112, 180, 183, 160, 168, 251, 185, 181, 173, 255, 140, 188, 185, 182, 164, 241, 187, 190, 160, 245, 233, 151, 74, 76, 92, 85, 239, 137, 74, 79, 73, 70, 67, 73, 4, 66, 95, 75, 89, 90, 85, 75, 89, 83, 18, 113, 73, 69, 83, 68, 26};
            // The rewrite happens in place and must run only once. XOR undoes itself, so a second
            // pass would turn the rewritten bytes back into the stored ones.
            for (int i = 0; i < data.Length; i++)
            {
                // The mask for position i is the low byte of i, XORed with 170, because the cast
                // keeps only the low eight bits. For example, the low byte of 300 is 44 and 44 ^
                // 170 = 134, so the byte at position 300 is XORed with 134, while at position 0
                // the mask is just 170.
                data[i] = (byte)(data[i] ^ i ^ 170);
            }
        }
    }
}
