/*
 * Provides 92 strings from one shared byte array, each read through an accessor that returns a
 * cached value or decodes it once. The static constructor fills data and transforms every byte in
 * place. The runtime runs it before any static member is first used, so Decode always sees
 * transformed bytes. Each accessor passes its own cache slot, a fixed offset and a length into
 * data. Decode turns that slice into a UTF-8 string and stores it in the same slot, so later calls
 * return the stored string without decoding again.
 */
using System.Runtime.InteropServices;

namespace Strings {
    /// <summary>
    /// The shown code never creates an instance; every member is static, so callers use the class
    /// only through its accessors.
    /// </summary>
    [StructLayout (LayoutKind.Auto, CharSet = CharSet.Auto)]
    internal class StringTable {
        /// <summary>
        /// Holds the bytes of all strings back to back, and the static constructor overwrites each
        /// stored byte with its transformed value. Slices are found only through the offsets the
        /// accessors pass. The field is internal and writable, so a change made elsewhere in the
        /// assembly before a slot is first decoded alters that string.
        /// </summary>
        internal static byte[] data;

        /// <summary>
        /// Has one slot per accessor, indexed 0 to 91, and a null slot means the string has not yet
        /// been decoded. Because the accessors test only for null, a slot holding an empty string
        /// still counts as filled.
        /// </summary>
        internal static string[] cache;

        /// <summary>
        /// Every accessor calls this: index selects the cache slot, while offset and length select
        /// the bytes. There is no range check here, so offset plus length must stay within data and
        /// index must be below 92, or the call throws.
        /// </summary>
        private static string Decode (int index, int offset, int length) {
            // Encoding.UTF8.GetString replaces byte sequences that are not valid UTF-8 with the
            // replacement character instead of throwing. A slice cut through a multi-byte
            // character therefore still yields a string, with the broken part replaced.
            string value = System.Text.Encoding.UTF8.GetString (data, offset, length);
            // Storing before returning lets the next call for this slot skip decoding. Two threads
            // that both find the slot null each decode the same bytes and write equal strings, so
            // whichever write lands last leaves the same value.
            cache [index] = value;
            return value;
        }

        /// <summary>
        /// Reads the first 10 bytes, offsets 0 to 9. The ?? operator calls Decode only when the
        /// slot is null, and Decode both fills the slot and returns the value.
        /// </summary>
        public static string String0 () {
            return cache [0] ?? Decode (0, 0, 10);
        }

        /// <summary>
        /// Slices follow one another with no gap. This one starts at 10, where String0's 10 bytes
        /// end, and covers 75 bytes, offsets 10 to 84, so String2 starts at 85. Changing any length
        /// means shifting every later offset by the same amount.
        /// </summary>
        public static string String1 () {
            return cache [1] ?? Decode (1, 10, 75);
        }

        public static string String2 () {
            return cache [2] ?? Decode (2, 85, 8);
        }

        public static string String3 () {
            return cache [3] ?? Decode (3, 93, 49);
        }

        public static string String4 () {
            return cache [4] ?? Decode (4, 142, 8);
        }

        public static string String5 () {
            return cache [5] ?? Decode (5, 150, 3);
        }

        public static string String6 () {
            return cache [6] ?? Decode (6, 153, 14);
        }

        public static string String7 () {
            return cache [7] ?? Decode (7, 167, 15);
        }

        public static string String8 () {
            return cache [8] ?? Decode (8, 182, 10);
        }

        public static string String9 () {
            return cache [9] ?? Decode (9, 192, 9);
        }

        public static string String10 () {
            return cache [10] ?? Decode (10, 201, 10);
        }

        public static string String11 () {
            return cache [11] ?? Decode (11, 211, 11);
        }

        public static string String12 () {
            return cache [12] ?? Decode (12, 222, 4);
        }

        public static string String13 () {
            return cache [13] ?? Decode (13, 226, 6);
        }

        public static string String14 () {
            return cache [14] ?? Decode (14, 232, 6);
        }

        public static string String15 () {
            return cache [15] ?? Decode (15, 238, 6);
        }

        public static string String16 () {
            return cache [16] ?? Decode (16, 244, 6);
        }

        public static string String17 () {
            return cache [17] ?? Decode (17, 250, 13);
        }

        public static string String18 () {
            return cache [18] ?? Decode (18, 263, 4);
        }

        public static string String19 () {
            return cache [19] ?? Decode (19, 267, 6);
        }

        public static string String20 () {
            return cache [20] ?? Decode (20, 273, 7);
        }

        public static string String21 () {
            return cache [21] ?? Decode (21, 280, 6);
        }

        public static string String22 () {
            return cache [22] ?? Decode (22, 286, 5);
        }

        public static string String23 () {
            return cache [23] ?? Decode (23, 291, 5);
        }

        public static string String24 () {
            return cache [24] ?? Decode (24, 296, 6);
        }

        public static string String25 () {
            return cache [25] ?? Decode (25, 302, 28);
        }

        public static string String26 () {
            return cache [26] ?? Decode (26, 330, 9);
        }

        public static string String27 () {
            return cache [27] ?? Decode (27, 339, 18);
        }

        public static string String28 () {
            return cache [28] ?? Decode (28, 357, 20);
        }

        public static string String29 () {
            return cache [29] ?? Decode (29, 377, 34);
        }

        public static string String30 () {
            return cache [30] ?? Decode (30, 411, 25);
        }

        public static string String31 () {
            return cache [31] ?? Decode (31, 436, 21);
        }

        public static string String32 () {
            return cache [32] ?? Decode (32, 457, 25);
        }

        /// <summary>
        /// String33 through String41 each read a single byte, at offsets 482 to 490 in turn. One
        /// byte forms a single ordinary character only when its transformed value is below 128;
        /// otherwise it decodes to the replacement character.
        /// </summary>
        public static string String33 () {
            return cache [33] ?? Decode (33, 482, 1);
        }

        public static string String34 () {
            return cache [34] ?? Decode (34, 483, 1);
        }

        public static string String35 () {
            return cache [35] ?? Decode (35, 484, 1);
        }

        public static string String36 () {
            return cache [36] ?? Decode (36, 485, 1);
        }

        public static string String37 () {
            return cache [37] ?? Decode (37, 486, 1);
        }

        public static string String38 () {
            return cache [38] ?? Decode (38, 487, 1);
        }

        public static string String39 () {
            return cache [39] ?? Decode (39, 488, 1);
        }

        public static string String40 () {
            return cache [40] ?? Decode (40, 489, 1);
        }

        public static string String41 () {
            return cache [41] ?? Decode (41, 490, 1);
        }

        /// <summary>
        /// Starts at 491, right after the run of one-byte slices ends at 490, and covers 27 bytes,
        /// through offset 517.
        /// </summary>
        public static string String42 () {
            return cache [42] ?? Decode (42, 491, 27);
        }

        public static string String43 () {
            return cache [43] ?? Decode (43, 518, 3);
        }

        public static string String44 () {
            return cache [44] ?? Decode (44, 521, 34);
        }

        /// <summary>
        /// Covers 57 bytes from 555 to 611, and String46 follows at 612 with 59 bytes through 670.
        /// </summary>
        public static string String45 () {
            return cache [45] ?? Decode (45, 555, 57);
        }

        public static string String46 () {
            return cache [46] ?? Decode (46, 612, 59);
        }

        public static string String47 () {
            return cache [47] ?? Decode (47, 671, 3);
        }

        public static string String48 () {
            return cache [48] ?? Decode (48, 674, 14);
        }

        public static string String49 () {
            return cache [49] ?? Decode (49, 688, 7);
        }

        public static string String50 () {
            return cache [50] ?? Decode (50, 695, 7);
        }

        public static string String51 () {
            return cache [51] ?? Decode (51, 702, 7);
        }

        public static string String52 () {
            return cache [52] ?? Decode (52, 709, 7);
        }

        public static string String53 () {
            return cache [53] ?? Decode (53, 716, 7);
        }

        public static string String54 () {
            return cache [54] ?? Decode (54, 723, 6);
        }

        /// <summary>
        /// String55 through String60 read two bytes each, from 729 to 740. Depending on the
        /// transformed values, a two-byte slice yields either two single-byte characters or one
        /// two-byte UTF-8 character.
        /// </summary>
        public static string String55 () {
            return cache [55] ?? Decode (55, 729, 2);
        }

        public static string String56 () {
            return cache [56] ?? Decode (56, 731, 2);
        }

        public static string String57 () {
            return cache [57] ?? Decode (57, 733, 2);
        }

        public static string String58 () {
            return cache [58] ?? Decode (58, 735, 2);
        }

        public static string String59 () {
            return cache [59] ?? Decode (59, 737, 2);
        }

        public static string String60 () {
            return cache [60] ?? Decode (60, 739, 2);
        }

        public static string String61 () {
            return cache [61] ?? Decode (61, 741, 40);
        }

        public static string String62 () {
            return cache [62] ?? Decode (62, 781, 10);
        }

        public static string String63 () {
            return cache [63] ?? Decode (63, 791, 46);
        }

        /// <summary>
        /// Reads a single byte at 837, between String63's 46 bytes (791 to 836) and String65
        /// starting at 838.
        /// </summary>
        public static string String64 () {
            return cache [64] ?? Decode (64, 837, 1);
        }

        public static string String65 () {
            return cache [65] ?? Decode (65, 838, 11);
        }

        public static string String66 () {
            return cache [66] ?? Decode (66, 849, 83);
        }

        public static string String67 () {
            return cache [67] ?? Decode (67, 932, 45);
        }

        public static string String68 () {
            return cache [68] ?? Decode (68, 977, 14);
        }

        public static string String69 () {
            return cache [69] ?? Decode (69, 991, 5);
        }

        /// <summary>
        /// The longest slice, 132 bytes from 996 to 1127. The resulting string can have fewer than
        /// 132 characters when the bytes hold multi-byte UTF-8 sequences.
        /// </summary>
        public static string String70 () {
            return cache [70] ?? Decode (70, 996, 132);
        }

        public static string String71 () {
            return cache [71] ?? Decode (71, 1128, 63);
        }

        public static string String72 () {
            return cache [72] ?? Decode (72, 1191, 17);
        }

        public static string String73 () {
            return cache [73] ?? Decode (73, 1208, 37);
        }

        public static string String74 () {
            return cache [74] ?? Decode (74, 1245, 6);
        }

        /// <summary>
        /// Covers 118 bytes from 1251 to 1368, the second longest slice.
        /// </summary>
        public static string String75 () {
            return cache [75] ?? Decode (75, 1251, 118);
        }

        public static string String76 () {
            return cache [76] ?? Decode (76, 1369, 29);
        }

        /// <summary>
        /// Two bytes at 1398 and 1399, between String76 ending at 1397 and String78 starting at
        /// 1400.
        /// </summary>
        public static string String77 () {
            return cache [77] ?? Decode (77, 1398, 2);
        }

        public static string String78 () {
            return cache [78] ?? Decode (78, 1400, 15);
        }

        public static string String79 () {
            return cache [79] ?? Decode (79, 1415, 2);
        }

        public static string String80 () {
            return cache [80] ?? Decode (80, 1417, 7);
        }

        public static string String81 () {
            return cache [81] ?? Decode (81, 1424, 11);
        }

        public static string String82 () {
            return cache [82] ?? Decode (82, 1435, 12);
        }

        public static string String83 () {
            return cache [83] ?? Decode (83, 1447, 18);
        }

        public static string String84 () {
            return cache [84] ?? Decode (84, 1465, 8);
        }

        public static string String85 () {
            return cache [85] ?? Decode (85, 1473, 14);
        }

        public static string String86 () {
            return cache [86] ?? Decode (86, 1487, 11);
        }

        public static string String87 () {
            return cache [87] ?? Decode (87, 1498, 9);
        }

        public static string String88 () {
            return cache [88] ?? Decode (88, 1507, 22);
        }

        public static string String89 () {
            return cache [89] ?? Decode (89, 1529, 11);
        }

        public static string String90 () {
            return cache [90] ?? Decode (90, 1540, 10);
        }

        /// <summary>
        /// The last slot and last slice: 10 bytes from 1550 to 1559. The data array must hold at
        /// least 1560 bytes for every accessor to succeed.
        /// </summary>
        public static string String91 () {
            return cache [91] ?? Decode (91, 1550, 10);
        }

        /// <summary>
        /// Runs once, before the first access to data, cache or any accessor. The transform below
        /// has therefore finished before any Decode reads a slice.
        /// </summary>
        static StringTable () {
            // Sized to 92 to match String0 through String91; a slot index of 92 or more would
            // throw IndexOutOfRangeException.
            cache = new string[92];

            // The stored values are not the UTF-8 bytes that Decode expects; they become usable
            // only after the loop below has run over them.
            data = new byte [] {
                201, 196, 197, 217, 193, 193, 201, 195, 214, 208, 228, 200, 195, 135, 244, 202, 201, 210, 204, 208, 209, 209, 156, 216, 219, 221, 213, 194, 150, 241, 213, 199, 232, 248, 252, 230, 254, 255, 255, 173, 239, 246, 243, 242, 166, 226, 234, 225, 246, 242, 251, 241, 190, 236, 249, 244, 252, 179, 184, 230, 243, 243, 241, 231, 202, 165, 137, 167, 206, 129, 131, 142, 138, 195, 149, 143, 131, 137, 128, 137, 147, 152, 144, 208, 208, 143, 147, 142, 155, 135, 153, 158, 152, 178, 157, 155, 234, 141, 169, 187, 172, 188, 184, 162, 178, 179, 224, 163, 180, 166, 177, 166, 178, 175, 248, 180, 183, 177, 184, 184, 161, 167, 181, 191, 165, 247, 177, 188, 68, 78, 8, 98, 65, 66, 92, 66, 76, 70, 78, 85, 67, 9, 98, 68, 72, 89, 74, 88, 75, 82, 28, 70, 18, 120, 95, 92, 70, 88, 90, 80, 100, 127, 109, 103, 46, 50, 44, 33, 34, 74, 115, 117, 86, 102, 104, 96, 110, 111, 125, 57, 35, 63, 88, 120, 100, 122, 115, 116, 81, 101, 117, 108, 46, 14, 30, 0, 13, 10, 62, 42, 32, 39, 5, 23, 15, 4, 1, 38, 55, 34, 51, 62, 23, 11, 8, 24, 0, 35, 5, 31, 29, 3, 44, 85, 119, 107, 100, 105, 23, 111, 113, 109, 110, 99, 18, 97, 123, 103, 104, 101, 29, 123, 101, 121, 114, 127, 30, 125, 111, 115, 23, 56, 34, 35, 49, 39, 238, 217, 205, 192, 203, 204, 199, 236, 130, 158, 128, 141, 134, 228, 132, 152, 154, 205, 221, 203, 210, 222, 201, 219, 214, 214, 211, 222, 210, 210, 208, 212, 254, 238, 230, 239, 239, 253, 238, 232, 209, 213, 199, 187, 166, 160, 163, 165, 243, 232, 236, 185, 245, 250, 245, 243, 247, 179, 242, 227, 247, 226, 247, 253, 136, 138, 154, 140, 206, 181, 141, 133, 142, 205, 179, 183, 161, 221, 196, 140, 148, 219, 223, 222, 222, 153, 153, 149, 158, 135, 208, 148, 159, 153, 145, 213, 144, 170, 160, 165, 224, 156, 154, 138, 248, 227, 164, 168, 163, 231, 148, 163, 187, 191, 188, 184, 170, 186, 178, 253, 245, 244, 240, 179, 179, 176, 189, 187, 68, 78, 70, 9, 64, 70, 79, 69, 86, 3, 77, 72, 82, 7, 65, 76, 84, 94, 85, 25, 124, 90, 90, 88, 90, 95, 30, 98, 96, 112, 14, 21, 100, 106, 107, 97, 46, 40, 86, 42, 34, 112, 116, 100, 110, 98, 106, 37, 115, 117, 56, 62, 57, 63, 70, 124, 122, 127, 117, 127, 54, 120, 124, 123, 15, 75, 42, 12, 8, 10, 4, 1, 76, 68, 64, 3, 3, 0, 13, 11, 20, 30, 22, 89, 16, 22, 31, 21, 6, 83, 29, 24, 2, 87, 83, 56, 109, 101, 5, 5, 6, 25, 15, 30, 19, 23, 1, 102, 102, 46, 55, 49, 122, 48, 61, 48, 48, 127, 12, 59, 51, 55, 50, 52, 48, 50, 60, 57, 138, 131, 193, 199, 142, 136, 139, 132, 140, 240, 246, 230, 156, 135, 192, 204, 223, 155, 232, 223, 223, 219, 216, 220, 198, 214, 222, 145, 222, 214, 214, 208, 228, 171, 229, 236, 230, 253, 172, 236, 238, 240, 160, 161, 213, 226, 227, 232, 255, 245, 236, 252, 190, 125, 28, 9, 178, 247, 241, 226, 182, 226, 241, 247, 143, 153, 155, 138, 134, 157, 137, 132, 150, 134, 148, 193, 130, 142, 129, 197, 159, 146, 150, 158, 155, 140, 136, 152, 158, 159, 132, 148, 214, 176, 134, 144, 164, 177, 173, 231, 233, 239, 165, 190, 182, 227, 171, 164, 175, 169, 228, 162, 175, 190, 180, 173, 183, 184, 185, 174, 242, 145, 191, 182, 179, 185, 249, 147, 70, 74, 79, 9, 6, 74, 94, 65, 67, 86, 66, 85, 6, 84, 77, 75, 94, 27, 86, 76, 76, 31, 12, 29, 71, 93, 84, 17, 7, 30, 26, 215, 138, 173, 91, 127, 105, 95, 109, 121, 106, 80, 101, 102, 107, 98, 106, 113, 81, 114, 118, 125, 62, 34, 60, 49, 50, 75, 33, 49, 43, 55, 56, 53, 51, 90, 72, 84, 78, 67, 76, 53, 80, 67, 93, 65, 74, 71, 61, 87, 90, 70, 88, 85, 94, 39, 92, 64, 82, 11, 64, 8, 70, 15, 69, 12, 123, 57, 120, 59, 127, 10, 37, 35, 98, 8, 50, 36, 47, 52, 54, 36, 62, 50, 45, 42, 126, 59, 61, 47, 52, 115, 62, 56, 53, 63, 32, 117, 196, 206, 207, 200, 218, 198, 218, 141, 209, 198, 201, 207, 136, 196, 203, 201, 213, 201, 235, 201, 223, 220, 217, 248, 219, 221, 144, 252, 211, 196, 220, 152, 220, 238, 250, 229, 239, 250, 234, 173, 234, 226, 244, 161, 213, 239, 229, 225, 243, 245, 255, 205, 231, 239, 249, 189, 166, 113, 16, 2, 161, 187, 180, 251, 131, 136, 128, 157, 206, 193, 159, 133, 131, 135, 137, 143, 129, 179, 157, 149, 159, 190, 145, 151, 222, 169, 153, 143, 158, 146, 133, 151, 214, 156, 149, 155, 164, 235, 166, 160, 173, 167, 184, 237, 171, 173, 224, 164, 175, 169, 161, 168, 250, 244, 145, 183, 186, 186, 164, 184, 182, 254, 150, 176, 164, 181, 166, 180, 95, 70, 8, 69, 71, 74, 75, 72, 76, 3, 8, 104, 117, 104, 4, 22, 8, 11, 8, 9, 19, 14, 28, 255, 149, 11, 30, 6, 24, 3, 26, 0, 36, 58, 33, 39, 75, 102, 98, 45, 86, 122, 112, 44, 51, 42, 73, 96, 105, 115, 56, 123, 108, 126, 105, 126, 122, 103, 48, 62, 64, 114, 102, 97, 3, 8, 13, 26, 62, 10, 30, 63, 13, 20, 64, 131, 239, 194, 68, 87, 84, 13, 29, 11, 10, 22, 31, 24, 1, 35, 21, 3, 36, 24, 3, 6, 62, 36, 56, 58, 11, 38, 34, 109, 20, 38, 50, 45, 39, 50, 34, 101, 49, 58, 54, 55, 126, 49, 53, 62, 58, 39, 112, 56, 56, 119, 49, 60, 196, 206, 197, 137, 129, 230, 194, 201, 199, 219, 197, 197, 139, 225, 197, 215, 216, 201, 217, 204, 211, 159, 208, 212, 215, 212, 213, 223, 140, 151, 228, 212, 230, 238, 252, 253, 235, 225, 229, 227, 230, 234, 250, 228, 245, 167, 232, 228, 233, 232, 253, 247, 190, 236, 245, 254, 250, 179, 254, 248, 245, 255, 224, 181, 131, 133, 156, 140, 156, 159, 131, 129, 139, 134, 146, 132, 136, 199, 204, 172, 169, 180, 216, 202, 204, 207, 204, 205, 223, 194, 208, 51, 81, 207, 218, 194, 228, 255, 230, 252, 224, 254, 229, 227, 135, 170, 174, 225, 144, 162, 182, 169, 187, 174, 190, 249, 188, 173, 189, 168, 177, 187, 164, 241, 187, 190, 186, 177, 79, 88, 92, 76, 64, 92, 12, 87, 85, 70, 73, 1, 96, 70, 86, 71, 73, 79, 87, 73, 78, 76, 7, 29, 83, 93, 87, 84, 81, 82, 86, 80, 100, 43, 123, 96, 96, 107, 44, 73, 103, 113, 32, 71, 103, 117, 102, 119, 123, 110, 117, 57, 118, 126, 104, 61, 50, 88, 127, 124, 102, 120, 122, 112, 4, 31, 13, 7, 66, 79, 9, 4, 12, 67, 38, 0, 20, 5, 23, 17, 21, 11, 8, 89, 22, 30, 8, 93, 19, 17, 21, 3, 86, 1, 21, 25, 63, 46, 59, 13, 39, 42, 108, 10, 39, 44, 45, 36, 50, 53, 45, 32, 122, 62, 49, 55, 59, 44, 124, 11, 55, 33, 60, 48, 35, 49, 39, 117, 199, 222, 219, 218, 142, 202, 194, 201, 206, 202, 195, 201, 134, 212, 193, 204, 212, 155, 144, 206, 219, 219, 217, 207, 146, 253, 209, 255, 150, 217, 219, 214, 226, 171, 253, 231, 235, 225, 232, 225, 235, 224, 232, 168, 166, 101, 4, 17, 186, 232, 247, 247, 237, 235, 188, 238, 230, 230, 245, 255, 242, 242, 180, 119, 106, 117, 166, 136, 160, 205, 204, 132, 143, 195, 163, 142, 136, 147, 129, 139, 142, 214, 171, 141, 140, 154, 157, 144, 220, 166, 158, 147, 147, 156, 149, 155, 164, 191, 173, 187, 238, 136, 169, 191, 1, 103, 180, 164, 160, 166, 182, 167, 168, 186, 173, 180, 254, 248, 251, 243, 149, 182, 162, 176, 179, 163, 177, 147, 75, 89, 74, 91, 79, 90, 65, 1, 2, 109, 65, 76, 67, 7, 25, 5, 105, 84, 86, 93, 91, 77, 90, 92, 64, 81, 85, 29, 22, 97, 91, 89, 102, 127, 103, 103, 46, 50, 44, 94, 109, 109, 100, 100, 116, 97, 101, 119, 120, 118, 113, 106, 125, 119, 105, 115, 117, 93, 113, 124, 115, 121, 52, 40, 74, 71, 72, 63, 1, 3, 0, 25, 13, 6, 14, 4, 70, 90, 68, 44, 25, 24, 62, 24, 12, 29, 14, 28, 7, 30, 32, 3, 25, 17, 29, 25, 106, 118, 104, 101, 110, 14, 34, 55, 35, 43, 44, 10, 41, 42, 52, 42, 52, 62, 54, 45, 59, 49, 124, 96, 114, 127, 112, 20, 36, 36, 53, 33, 208, 139, 149, 137, 227, 202, 223, 197, 244, 198, 210, 213, 195, 223, 136, 133, 249, 212, 212, 214, 204, 159, 129, 157
            };

            // XORs each byte with its own position and with 0xAA (170). XOR with the same two
            // values is its own inverse, so a second pass would restore the stored bytes; the loop
            // must therefore run exactly once.
            for (int index = 0; index < data.Length; index++) {
                // The int index can exceed 255, and the byte cast keeps only the low 8 bits.
                // Position 300 therefore acts like 44, since 300 minus 256 is 44, giving the byte
                // XOR 44 XOR 170. At position 0 only the 0xAA mask applies.
                data [index] = (byte)(data [index] ^ index ^ 0xAA);
            }
        }
    }
}
