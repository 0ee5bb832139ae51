/*
 * Serves 356 fixed strings stored back to back in one shared UTF-8 byte block, decoding each one
 * on its first request and keeping the result. Each public getter pairs a slot in Cache with a
 * hard-coded byte offset and length in EncodedData. On a miss it passes all three to
 * DecodeAndCache, which decodes the range, stores the string in that slot and returns it. The two
 * static arrays are the state every getter shares. The ranges tile the block in index order with
 * no gaps or overlaps, so getter N's offset is the sum of the lengths of getters 0 through N-1.
 */
using System.Text;
using System.Security.Cryptography;
namespace App.Strings
{
  [System.Runtime.InteropServices.StructLayoutAttribute(System.Runtime.InteropServices.LayoutKind.Auto, CharSet = System.Runtime.InteropServices.CharSet.Auto)]
  internal partial class StringTable
  {
    /// <summary>
    /// Holds every entry of the table back to back as UTF-8 bytes. Each getter reads a fixed byte
    /// range from it, and the last range ends at byte 3207 (3201 + 6), so the array must hold at
    /// least 3207 bytes. It must be assigned before the first getter runs. If it is null, the first
    /// uncached read throws. Once an entry is cached, changing this array no longer affects it.
    /// </summary>
    internal static byte[] EncodedData;
    /// <summary>
    /// One slot per getter, indexed by the number in the getter's name. The highest index used is
    /// 355, so the array needs at least 356 elements, or every getter fails on its first read. A
    /// null slot means "not decoded yet". Any non-null value, including an empty string, counts as
    /// cached and is returned without looking at EncodedData again.
    /// </summary>
    internal static string[] Cache;
    /// <summary>
    /// The same slots under the name that the LoadString and GetCachedString accessors read.
    /// </summary>
    internal static string[] decodedStrings => Cache;
    /// <summary>
    /// Decodes bytes [offset, offset + length) and stores the result in Cache[index]. The length is
    /// a byte count, not a character count, so a range holding multi-byte UTF-8 sequences gives a
    /// string shorter than its length. Encoding.UTF8 swaps malformed sequences for U+FFFD instead
    /// of throwing. A range that cuts a multi-byte character in half therefore decodes without
    /// error but with a replacement character, and no later call can correct it. A range past the
    /// end of EncodedData throws before anything is stored, so the slot stays null and the next
    /// call tries again.
    /// </summary>
    private static string DecodeAndCache(int index, int offset, int length)
    {
      // No lock is taken. Two threads that miss the cache at the same time will both decode the
      // same range and both store the result. The strings are equal in content but may be
      // different instances, so callers must compare by value, not by reference.
      string value = Encoding.UTF8.GetString(EncodedData, offset, length);
      // The store happens after decoding is complete. A reference write is atomic, so another
      // thread reading the slot sees either null or the finished string, never a partly built one.
      Cache[index] = value;
      // Returns the local instead of rereading Cache[index]. If another thread stores its own
      // decode of the same range between the store and this return, the caller still gets the
      // string this call just decoded, rather than whatever the slot holds at that moment.
      return value;
    }
    /// <summary>
    /// Every getter follows one pattern: return the cached slot if it is non-null, otherwise decode
    /// its fixed range once. The index passed to DecodeAndCache must equal the slot checked on the
    /// left of ??. If they differ, this getter never finds its own value and overwrites another
    /// getter's slot on every call.
    /// </summary>
    public static string GetString0()
    {
      // Entry 0 starts the block: bytes 0 to 7.
      return Cache[0] ?? DecodeAndCache(0, 0, 8);
    }
    /// <summary>
    /// In every getter in this class, the getter number, the slot index and the first argument to
    /// DecodeAndCache are the same value, 1 here. Only the offset and the length change from one
    /// getter to the next, and both are fixed at compile time, so no caller can ask for an
    /// arbitrary range.
    /// </summary>
    public static string GetString1()
    {
      // Ranges are contiguous, and each offset is the previous offset plus the previous length.
      // Entry 0 covers 8 bytes from 0, so entry 1 starts at 8, and entry 2 starts at 8 + 3 = 11.
      // Changing any length means shifting every later offset by the same amount, or later entries
      // will decode bytes that belong to their neighbours.
      return Cache[1] ?? DecodeAndCache(1, 8, 3);
    }
    public static string GetString2()
    {
      // Bytes 11 to 14. The next getter's offset, 15, is this offset plus this length: 11 + 4.
      return Cache[2] ?? DecodeAndCache(2, 11, 4);
    }
    public static string GetString3()
    {
      // The read of Cache[3] happens first. So a null Cache throws NullReferenceException here,
      // and a Cache with fewer than 4 elements throws IndexOutOfRangeException, both before
      // EncodedData is touched. A getter whose slot index is below the array's length still works
      // even when higher-numbered getters cannot.
      return Cache[3] ?? DecodeAndCache(3, 15, 6);
    }
    public static string GetString4()
    {
      // Entries 3, 4 and 5 are each 6 bytes, so their offsets step by 6 (15, 21, 27), and entry 6
      // starts at 27 + 6 = 33.
      return Cache[4] ?? DecodeAndCache(4, 21, 6);
    }
    public static string GetString5()
    {
      return Cache[5] ?? DecodeAndCache(5, 27, 6);
    }
    public static string GetString6()
    {
      // Entry 6 covers 11 bytes from 33, ending at 44, which is exactly where entry 7 begins.
      return Cache[6] ?? DecodeAndCache(6, 33, 11);
    }
    public static string GetString7()
    {
      // Entry 7 is also 11 bytes. It covers 44 to 54, so entry 8 starts at 55.
      return Cache[7] ?? DecodeAndCache(7, 44, 11);
    }
    public static string GetString8()
    {
      return Cache[8] ?? DecodeAndCache(8, 55, 3);
    }
    public static string GetString9()
    {
      return Cache[9] ?? DecodeAndCache(9, 58, 3);
    }
    public static string GetString10()
    {
      // Entries 8 through 12 are all 3 bytes, giving offsets 55, 58, 61, 64 and 67, and entry 13
      // then starts at 67 + 3 = 70. A 3-byte range decodes to at most three characters. It may
      // decode to a single character if the bytes form one three-byte UTF-8 sequence.
      return Cache[10] ?? DecodeAndCache(10, 61, 3);
    }
    public static string GetString11()
    {
      return Cache[11] ?? DecodeAndCache(11, 64, 3);
    }
    public static string GetString12()
    {
      return Cache[12] ?? DecodeAndCache(12, 67, 3);
    }
    public static string GetString13()
    {
      // Entry 13 is 4 bytes, 70 to 73, and entry 14 starts at 74.
      return Cache[13] ?? DecodeAndCache(13, 70, 4);
    }
    public static string GetString14()
    {
      // Entries 14 and 15 both take 5 bytes, 74 to 78 and 79 to 83, and entry 16 picks up at 84.
      return Cache[14] ?? DecodeAndCache(14, 74, 5);
    }
    public static string GetString15()
    {
      return Cache[15] ?? DecodeAndCache(15, 79, 5);
    }
    public static string GetString16()
    {
      return Cache[16] ?? DecodeAndCache(16, 84, 4);
    }
    public static string GetString17()
    {
      return Cache[17] ?? DecodeAndCache(17, 88, 6);
    }
    public static string GetString18()
    {
      return Cache[18] ?? DecodeAndCache(18, 94, 4);
    }
    public static string GetString19()
    {
      return Cache[19] ?? DecodeAndCache(19, 98, 7);
    }
    public static string GetString20()
    {
      // Entries 20 and 21 are both 8 bytes, at 105 and 113. Because their lengths match, their
      // offsets differ by exactly 8, and entry 22 starts at 113 + 8 = 121.
      return Cache[20] ?? DecodeAndCache(20, 105, 8);
    }
    public static string GetString21()
    {
      return Cache[21] ?? DecodeAndCache(21, 113, 8);
    }
    public static string GetString22()
    {
      // Entry 22 is 11 bytes, 121 to 131, so entry 23 must start at 132. Growing this length to 12
      // without moving entry 23 would make the two ranges share byte 132, and both strings would
      // change.
      return Cache[22] ?? DecodeAndCache(22, 121, 11);
    }
    public static string GetString23()
    {
      return Cache[23] ?? DecodeAndCache(23, 132, 10);
    }
    public static string GetString24()
    {
      return Cache[24] ?? DecodeAndCache(24, 142, 10);
    }
    public static string GetString25()
    {
      return Cache[25] ?? DecodeAndCache(25, 152, 8);
    }
    public static string GetString26()
    {
      // Entry 26 spans 12 bytes, from 160 to 171, and entry 27 follows at 172.
      return Cache[26] ?? DecodeAndCache(26, 160, 12);
    }
    public static string GetString27()
    {
      return Cache[27] ?? DecodeAndCache(27, 172, 5);
    }
    public static string GetString28()
    {
      return Cache[28] ?? DecodeAndCache(28, 177, 5);
    }
    public static string GetString29()
    {
      return Cache[29] ?? DecodeAndCache(29, 182, 3);
    }
    public static string GetString30()
    {
      // Entries 30 and 31 are each 9 bytes, at 185 and 194, so entry 32 starts at 194 + 9 = 203.
      return Cache[30] ?? DecodeAndCache(30, 185, 9);
    }
    public static string GetString31()
    {
      return Cache[31] ?? DecodeAndCache(31, 194, 9);
    }
    public static string GetString32()
    {
      return Cache[32] ?? DecodeAndCache(32, 203, 4);
    }
    public static string GetString33()
    {
      return Cache[33] ?? DecodeAndCache(33, 207, 6);
    }
    public static string GetString34()
    {
      return Cache[34] ?? DecodeAndCache(34, 213, 5);
    }
    public static string GetString35()
    {
      // Entry 35 has length 0, so it reads no bytes and returns an empty string. That string is
      // non-null, so it is cached and later calls return it straight away. Its offset is the same
      // as entry 36's because a zero-length range moves the running offset by nothing.
      return Cache[35] ?? DecodeAndCache(35, 218, 0);
    }
    public static string GetString36()
    {
      // Starts at 218, the same offset as entry 35. Entry 34 ends at 213 + 5 = 218, and entry 35
      // takes up no bytes.
      return Cache[36] ?? DecodeAndCache(36, 218, 6);
    }
    public static string GetString37()
    {
      return Cache[37] ?? DecodeAndCache(37, 224, 3);
    }
    public static string GetString38()
    {
      return Cache[38] ?? DecodeAndCache(38, 227, 5);
    }
    public static string GetString39()
    {
      // Entries 39, 40 and 41 are 2 bytes each, at 232, 234 and 236. Two bytes decode to at most
      // two characters, or to one when they form a single two-byte UTF-8 sequence.
      return Cache[39] ?? DecodeAndCache(39, 232, 2);
    }
    public static string GetString40()
    {
      return Cache[40] ?? DecodeAndCache(40, 234, 2);
    }
    public static string GetString41()
    {
      return Cache[41] ?? DecodeAndCache(41, 236, 2);
    }
    public static string GetString42()
    {
      return Cache[42] ?? DecodeAndCache(42, 238, 4);
    }
    public static string GetString43()
    {
      return Cache[43] ?? DecodeAndCache(43, 242, 4);
    }
    public static string GetString44()
    {
      return Cache[44] ?? DecodeAndCache(44, 246, 2);
    }
    public static string GetString45()
    {
      return Cache[45] ?? DecodeAndCache(45, 248, 3);
    }
    public static string GetString46()
    {
      return Cache[46] ?? DecodeAndCache(46, 251, 5);
    }
    public static string GetString47()
    {
      // Entry 47 is another 2-byte range, covering bytes 256 and 257, with entry 48 starting at
      // 258.
      return Cache[47] ?? DecodeAndCache(47, 256, 2);
    }
    public static string GetString48()
    {
      return Cache[48] ?? DecodeAndCache(48, 258, 3);
    }
    public static string GetString49()
    {
      return Cache[49] ?? DecodeAndCache(49, 261, 5);
    }
    public static string GetString50()
    {
      // Entries 50 and 51 are both 4 bytes, at 266 and 270, and entry 52 begins at 274.
      return Cache[50] ?? DecodeAndCache(50, 266, 4);
    }
    public static string GetString51()
    {
      return Cache[51] ?? DecodeAndCache(51, 270, 4);
    }
    public static string GetString52()
    {
      return Cache[52] ?? DecodeAndCache(52, 274, 6);
    }
    public static string GetString53()
    {
      return Cache[53] ?? DecodeAndCache(53, 280, 5);
    }
    public static string GetString54()
    {
      return Cache[54] ?? DecodeAndCache(54, 285, 3);
    }
    public static string GetString55()
    {
      return Cache[55] ?? DecodeAndCache(55, 288, 6);
    }
    public static string GetString56()
    {
      // Entries 56 and 57 are each 8 bytes, at 294 and 302, so entry 58 starts at 302 + 8 = 310.
      return Cache[56] ?? DecodeAndCache(56, 294, 8);
    }
    public static string GetString57()
    {
      return Cache[57] ?? DecodeAndCache(57, 302, 8);
    }
    public static string GetString58()
    {
      // Entry 58 covers 11 bytes, 310 to 320, and entry 59 starts at 321.
      return Cache[58] ?? DecodeAndCache(58, 310, 11);
    }
    public static string GetString59()
    {
      return Cache[59] ?? DecodeAndCache(59, 321, 10);
    }
    public static string GetString60()
    {
      return Cache[60] ?? DecodeAndCache(60, 331, 9);
    }
    public static string GetString61()
    {
      // Entry 61 covers 15 bytes from 340. The next range starts at 355.
      return Cache[61] ?? DecodeAndCache(61, 340, 15);
    }
    public static string GetString62()
    {
      // The offset 355 happens to equal the highest slot index in the table. The two numbers are
      // unrelated, because offsets count bytes in EncodedData while slot indexes count positions
      // in Cache. Changing one never requires changing the other.
      return Cache[62] ?? DecodeAndCache(62, 355, 19);
    }
    public static string GetString63()
    {
      return Cache[63] ?? DecodeAndCache(63, 374, 18);
    }
    public static string GetString64()
    {
      return Cache[64] ?? DecodeAndCache(64, 392, 19);
    }
    public static string GetString65()
    {
      // Entry 65 is 25 bytes long, 411 to 435, and entry 66 begins at 436.
      return Cache[65] ?? DecodeAndCache(65, 411, 25);
    }
    public static string GetString66()
    {
      return Cache[66] ?? DecodeAndCache(66, 436, 14);
    }
    public static string GetString67()
    {
      return Cache[67] ?? DecodeAndCache(67, 450, 20);
    }
    public static string GetString68()
    {
      // Entry 68 also spans 25 bytes, 470 to 494, so entry 69 starts at 495.
      return Cache[68] ?? DecodeAndCache(68, 470, 25);
    }
    public static string GetString69()
    {
      return Cache[69] ?? DecodeAndCache(69, 495, 19);
    }
    public static string GetString70()
    {
      return Cache[70] ?? DecodeAndCache(70, 514, 10);
    }
    public static string GetString71()
    {
      // Entries 71 and 72 are both 16 bytes, at 524 and 540, and entry 73 starts at 540 + 16 =
      // 556.
      return Cache[71] ?? DecodeAndCache(71, 524, 16);
    }
    public static string GetString72()
    {
      return Cache[72] ?? DecodeAndCache(72, 540, 16);
    }
    public static string GetString73()
    {
      return Cache[73] ?? DecodeAndCache(73, 556, 19);
    }
    public static string GetString74()
    {
      return Cache[74] ?? DecodeAndCache(74, 575, 17);
    }
    public static string GetString75()
    {
      return Cache[75] ?? DecodeAndCache(75, 592, 15);
    }
    public static string GetString76()
    {
      return Cache[76] ?? DecodeAndCache(76, 607, 6);
    }
    public static string GetString77()
    {
      return Cache[77] ?? DecodeAndCache(77, 613, 13);
    }
    public static string GetString78()
    {
      return Cache[78] ?? DecodeAndCache(78, 626, 19);
    }
    public static string GetString79()
    {
      return Cache[79] ?? DecodeAndCache(79, 645, 25);
    }
    public static string GetString80()
    {
      // At 26 bytes, 670 to 695, this is the longest range in the table. Entry 81 begins at 696.
      return Cache[80] ?? DecodeAndCache(80, 670, 26);
    }
    public static string GetString81()
    {
      return Cache[81] ?? DecodeAndCache(81, 696, 19);
    }
    public static string GetString82()
    {
      return Cache[82] ?? DecodeAndCache(82, 715, 15);
    }
    public static string GetString83()
    {
      return Cache[83] ?? DecodeAndCache(83, 730, 12);
    }
    public static string GetString84()
    {
      return Cache[84] ?? DecodeAndCache(84, 742, 11);
    }
    public static string GetString85()
    {
      // Entries 85 and 86 are each 17 bytes, at 753 and 770, so entry 87 starts at 770 + 17 = 787.
      return Cache[85] ?? DecodeAndCache(85, 753, 17);
    }
    public static string GetString86()
    {
      return Cache[86] ?? DecodeAndCache(86, 770, 17);
    }
    public static string GetString87()
    {
      return Cache[87] ?? DecodeAndCache(87, 787, 13);
    }
    public static string GetString88()
    {
      return Cache[88] ?? DecodeAndCache(88, 800, 12);
    }
    public static string GetString89()
    {
      // Entries 89 and 90 take 18 bytes each, at 812 and 830, and entry 91 starts at 848.
      return Cache[89] ?? DecodeAndCache(89, 812, 18);
    }
    public static string GetString90()
    {
      return Cache[90] ?? DecodeAndCache(90, 830, 18);
    }
    public static string GetString91()
    {
      return Cache[91] ?? DecodeAndCache(91, 848, 14);
    }
    public static string GetString92()
    {
      return Cache[92] ?? DecodeAndCache(92, 862, 12);
    }
    public static string GetString93()
    {
      return Cache[93] ?? DecodeAndCache(93, 874, 10);
    }
    public static string GetString94()
    {
      return Cache[94] ?? DecodeAndCache(94, 884, 16);
    }
    public static string GetString95()
    {
      // Entries 95 and 96 are 22 and 23 bytes. So entry 96 starts at 900 + 22 = 922, and entry 97
      // starts at 922 + 23 = 945.
      return Cache[95] ?? DecodeAndCache(95, 900, 22);
    }
    public static string GetString96()
    {
      return Cache[96] ?? DecodeAndCache(96, 922, 23);
    }
    public static string GetString97()
    {
      return Cache[97] ?? DecodeAndCache(97, 945, 16);
    }
    public static string GetString98()
    {
      return Cache[98] ?? DecodeAndCache(98, 961, 12);
    }
    public static string GetString99()
    {
      return Cache[99] ?? DecodeAndCache(99, 973, 6);
    }
    public static string GetString100()
    {
      // Entries 100 and 101 are both 10 bytes, at 979 and 989, and entry 102 starts at 999.
      return Cache[100] ?? DecodeAndCache(100, 979, 10);
    }
    public static string GetString101()
    {
      return Cache[101] ?? DecodeAndCache(101, 989, 10);
    }
    public static string GetString102()
    {
      return Cache[102] ?? DecodeAndCache(102, 999, 11);
    }
    public static string GetString103()
    {
      // Entries 103, 104 and 105 are each 12 bytes, at 1010, 1022 and 1034, and entry 106 starts
      // at 1034 + 12 = 1046.
      return Cache[103] ?? DecodeAndCache(103, 1010, 12);
    }
    public static string GetString104()
    {
      return Cache[104] ?? DecodeAndCache(104, 1022, 12);
    }
    public static string GetString105()
    {
      return Cache[105] ?? DecodeAndCache(105, 1034, 12);
    }
    public static string GetString106()
    {
      return Cache[106] ?? DecodeAndCache(106, 1046, 5);
    }
    public static string GetString107()
    {
      return Cache[107] ?? DecodeAndCache(107, 1051, 9);
    }
    public static string GetString108()
    {
      return Cache[108] ?? DecodeAndCache(108, 1060, 5);
    }
    public static string GetString109()
    {
      return Cache[109] ?? DecodeAndCache(109, 1065, 12);
    }
    public static string GetString110()
    {
      return Cache[110] ?? DecodeAndCache(110, 1077, 10);
    }
    public static string GetString111()
    {
      return Cache[111] ?? DecodeAndCache(111, 1087, 7);
    }
    public static string GetString112()
    {
      return Cache[112] ?? DecodeAndCache(112, 1094, 7);
    }
    public static string GetString113()
    {
      // Entry 113 takes 17 bytes, 1101 to 1117, so entry 114 starts at 1118.
      return Cache[113] ?? DecodeAndCache(113, 1101, 17);
    }
    public static string GetString114()
    {
      return Cache[114] ?? DecodeAndCache(114, 1118, 13);
    }
    public static string GetString115()
    {
      return Cache[115] ?? DecodeAndCache(115, 1131, 7);
    }
    public static string GetString116()
    {
      return Cache[116] ?? DecodeAndCache(116, 1138, 6);
    }
    public static string GetString117()
    {
      return Cache[117] ?? DecodeAndCache(117, 1144, 4);
    }
    public static string GetString118()
    {
      return Cache[118] ?? DecodeAndCache(118, 1148, 10);
    }
    public static string GetString119()
    {
      return Cache[119] ?? DecodeAndCache(119, 1158, 14);
    }
    public static string GetString120()
    {
      return Cache[120] ?? DecodeAndCache(120, 1172, 9);
    }
    public static string GetString121()
    {
      return Cache[121] ?? DecodeAndCache(121, 1181, 11);
    }
    public static string GetString122()
    {
      return Cache[122] ?? DecodeAndCache(122, 1192, 9);
    }
    public static string GetString123()
    {
      return Cache[123] ?? DecodeAndCache(123, 1201, 5);
    }
    public static string GetString124()
    {
      return Cache[124] ?? DecodeAndCache(124, 1206, 4);
    }
    public static string GetString125()
    {
      return Cache[125] ?? DecodeAndCache(125, 1210, 11);
    }
    public static string GetString126()
    {
      return Cache[126] ?? DecodeAndCache(126, 1221, 9);
    }
    public static string GetString127()
    {
      return Cache[127] ?? DecodeAndCache(127, 1230, 10);
    }
    public static string GetString128()
    {
      return Cache[128] ?? DecodeAndCache(128, 1240, 11);
    }
    public static string GetString129()
    {
      // Entry 129 is a short 3-byte range, 1251 to 1253, and entry 130 follows at 1254.
      return Cache[129] ?? DecodeAndCache(129, 1251, 3);
    }
    public static string GetString130()
    {
      return Cache[130] ?? DecodeAndCache(130, 1254, 11);
    }
    public static string GetString131()
    {
      return Cache[131] ?? DecodeAndCache(131, 1265, 15);
    }
    public static string GetString132()
    {
      // Entry 132 is one of the longest ranges, at 21 bytes (1280 to 1300). Entry 133 begins at
      // 1301.
      return Cache[132] ?? DecodeAndCache(132, 1280, 21);
    }
    public static string GetString133()
    {
      // Entry 133 starts at 1301 because entry 132 ends at 1300. Its 18 bytes run to 1318, so
      // entry 134 starts at 1319.
      return Cache[133] ?? DecodeAndCache(133, 1301, 18);
    }
    public static string GetString134()
    {
      return Cache[134] ?? DecodeAndCache(134, 1319, 6);
    }
    public static string GetString135()
    {
      return Cache[135] ?? DecodeAndCache(135, 1325, 15);
    }
    public static string GetString136()
    {
      return Cache[136] ?? DecodeAndCache(136, 1340, 4);
    }
    public static string GetString137()
    {
      return Cache[137] ?? DecodeAndCache(137, 1344, 14);
    }
    public static string GetString138()
    {
      return Cache[138] ?? DecodeAndCache(138, 1358, 11);
    }
    public static string GetString139()
    {
      return Cache[139] ?? DecodeAndCache(139, 1369, 10);
    }
    public static string GetString140()
    {
      return Cache[140] ?? DecodeAndCache(140, 1379, 15);
    }
    public static string GetString141()
    {
      return Cache[141] ?? DecodeAndCache(141, 1394, 6);
    }
    public static string GetString142()
    {
      return Cache[142] ?? DecodeAndCache(142, 1400, 13);
    }
    public static string GetString143()
    {
      return Cache[143] ?? DecodeAndCache(143, 1413, 11);
    }
    public static string GetString144()
    {
      return Cache[144] ?? DecodeAndCache(144, 1424, 12);
    }
    public static string GetString145()
    {
      // Entries 145 and 146 are each 10 bytes, at 1436 and 1446, and entry 147 starts at 1456.
      return Cache[145] ?? DecodeAndCache(145, 1436, 10);
    }
    public static string GetString146()
    {
      return Cache[146] ?? DecodeAndCache(146, 1446, 10);
    }
    public static string GetString147()
    {
      return Cache[147] ?? DecodeAndCache(147, 1456, 9);
    }
    public static string GetString148()
    {
      return Cache[148] ?? DecodeAndCache(148, 1465, 10);
    }
    public static string GetString149()
    {
      return Cache[149] ?? DecodeAndCache(149, 1475, 9);
    }
    public static string GetString150()
    {
      return Cache[150] ?? DecodeAndCache(150, 1484, 14);
    }
    public static string GetString151()
    {
      return Cache[151] ?? DecodeAndCache(151, 1498, 10);
    }
    public static string GetString152()
    {
      return Cache[152] ?? DecodeAndCache(152, 1508, 7);
    }
    public static string GetString153()
    {
      return Cache[153] ?? DecodeAndCache(153, 1515, 5);
    }
    public static string GetString154()
    {
      return Cache[154] ?? DecodeAndCache(154, 1520, 7);
    }
    public static string GetString155()
    {
      return Cache[155] ?? DecodeAndCache(155, 1527, 14);
    }
    public static string GetString156()
    {
      return Cache[156] ?? DecodeAndCache(156, 1541, 8);
    }
    public static string GetString157()
    {
      // Entries 157 and 158 share a length of 10, at 1549 and 1559, so entry 159 starts at 1569.
      return Cache[157] ?? DecodeAndCache(157, 1549, 10);
    }
    public static string GetString158()
    {
      return Cache[158] ?? DecodeAndCache(158, 1559, 10);
    }
    public static string GetString159()
    {
      return Cache[159] ?? DecodeAndCache(159, 1569, 7);
    }
    public static string GetString160()
    {
      return Cache[160] ?? DecodeAndCache(160, 1576, 14);
    }
    public static string GetString161()
    {
      return Cache[161] ?? DecodeAndCache(161, 1590, 12);
    }
    public static string GetString162()
    {
      return Cache[162] ?? DecodeAndCache(162, 1602, 13);
    }
    public static string GetString163()
    {
      return Cache[163] ?? DecodeAndCache(163, 1615, 11);
    }
    public static string GetString164()
    {
      return Cache[164] ?? DecodeAndCache(164, 1626, 16);
    }
    public static string GetString165()
    {
      // Entries 164, 165 and 166 are 16, 17 and 17 bytes. Their offsets run 1626, 1642 and 1659,
      // and entry 167 begins at 1659 + 17 = 1676.
      return Cache[165] ?? DecodeAndCache(165, 1642, 17);
    }
    public static string GetString166()
    {
      return Cache[166] ?? DecodeAndCache(166, 1659, 17);
    }
    public static string GetString167()
    {
      return Cache[167] ?? DecodeAndCache(167, 1676, 11);
    }
    public static string GetString168()
    {
      return Cache[168] ?? DecodeAndCache(168, 1687, 18);
    }
    public static string GetString169()
    {
      return Cache[169] ?? DecodeAndCache(169, 1705, 8);
    }
    public static string GetString170()
    {
      return Cache[170] ?? DecodeAndCache(170, 1713, 5);
    }
    public static string GetString171()
    {
      return Cache[171] ?? DecodeAndCache(171, 1718, 6);
    }
    public static string GetString172()
    {
      return Cache[172] ?? DecodeAndCache(172, 1724, 7);
    }
    public static string GetString173()
    {
      return Cache[173] ?? DecodeAndCache(173, 1731, 5);
    }
    public static string GetString174()
    {
      return Cache[174] ?? DecodeAndCache(174, 1736, 10);
    }
    public static string GetString175()
    {
      return Cache[175] ?? DecodeAndCache(175, 1746, 15);
    }
    public static string GetString176()
    {
      // Entry 176 covers 20 bytes, 1761 to 1780, and entry 177 starts at 1781.
      return Cache[176] ?? DecodeAndCache(176, 1761, 20);
    }
    public static string GetString177()
    {
      // Entries 177 and 178 are both 11 bytes, at 1781 and 1792, so entry 179 starts at 1803.
      return Cache[177] ?? DecodeAndCache(177, 1781, 11);
    }
    public static string GetString178()
    {
      return Cache[178] ?? DecodeAndCache(178, 1792, 11);
    }
    public static string GetString179()
    {
      return Cache[179] ?? DecodeAndCache(179, 1803, 14);
    }
    public static string GetString180()
    {
      // Entry 180 is 3 bytes, 1817 to 1819, and entry 181 starts at 1820.
      return Cache[180] ?? DecodeAndCache(180, 1817, 3);
    }
    public static string GetString181()
    {
      return Cache[181] ?? DecodeAndCache(181, 1820, 9);
    }
    public static string GetString182()
    {
      return Cache[182] ?? DecodeAndCache(182, 1829, 16);
    }
    public static string GetString183()
    {
      return Cache[183] ?? DecodeAndCache(183, 1845, 15);
    }
    public static string GetString184()
    {
      return Cache[184] ?? DecodeAndCache(184, 1860, 9);
    }
    public static string GetString185()
    {
      return Cache[185] ?? DecodeAndCache(185, 1869, 14);
    }
    public static string GetString186()
    {
      return Cache[186] ?? DecodeAndCache(186, 1883, 10);
    }
    public static string GetString187()
    {
      return Cache[187] ?? DecodeAndCache(187, 1893, 11);
    }
    public static string GetString188()
    {
      return Cache[188] ?? DecodeAndCache(188, 1904, 5);
    }
    public static string GetString189()
    {
      // Entries 189 and 190 are each 12 bytes, at 1909 and 1921, and entry 191 starts at 1933.
      return Cache[189] ?? DecodeAndCache(189, 1909, 12);
    }
    public static string GetString190()
    {
      return Cache[190] ?? DecodeAndCache(190, 1921, 12);
    }
    public static string GetString191()
    {
      return Cache[191] ?? DecodeAndCache(191, 1933, 7);
    }
    public static string GetString192()
    {
      return Cache[192] ?? DecodeAndCache(192, 1940, 5);
    }
    public static string GetString193()
    {
      return Cache[193] ?? DecodeAndCache(193, 1945, 6);
    }
    public static string GetString194()
    {
      return Cache[194] ?? DecodeAndCache(194, 1951, 12);
    }
    public static string GetString195()
    {
      return Cache[195] ?? DecodeAndCache(195, 1963, 11);
    }
    public static string GetString196()
    {
      return Cache[196] ?? DecodeAndCache(196, 1974, 4);
    }
    public static string GetString197()
    {
      return Cache[197] ?? DecodeAndCache(197, 1978, 11);
    }
    public static string GetString198()
    {
      return Cache[198] ?? DecodeAndCache(198, 1989, 5);
    }
    public static string GetString199()
    {
      // Entry 199 runs 9 bytes from 1994 and ends at 2002, which is why entry 200 starts at 2003.
      return Cache[199] ?? DecodeAndCache(199, 1994, 9);
    }
    public static string GetString200()
    {
      // Entry 200 covers 2003 to 2012, and entry 201 picks up at 2013 (2003 + 10).
      return Cache[200] ?? DecodeAndCache(200, 2003, 10);
    }
    public static string GetString201()
    {
      return Cache[201] ?? DecodeAndCache(201, 2013, 6);
    }
    public static string GetString202()
    {
      // Entries 202 and 203 are both 8 bytes, at 2019 and 2027, and entry 204 starts at 2035.
      return Cache[202] ?? DecodeAndCache(202, 2019, 8);
    }
    public static string GetString203()
    {
      return Cache[203] ?? DecodeAndCache(203, 2027, 8);
    }
    public static string GetString204()
    {
      return Cache[204] ?? DecodeAndCache(204, 2035, 5);
    }
    public static string GetString205()
    {
      return Cache[205] ?? DecodeAndCache(205, 2040, 6);
    }
    public static string GetString206()
    {
      return Cache[206] ?? DecodeAndCache(206, 2046, 6);
    }
    public static string GetString207()
    {
      return Cache[207] ?? DecodeAndCache(207, 2052, 7);
    }
    public static string GetString208()
    {
      return Cache[208] ?? DecodeAndCache(208, 2059, 6);
    }
    public static string GetString209()
    {
      return Cache[209] ?? DecodeAndCache(209, 2065, 4);
    }
    public static string GetString210()
    {
      return Cache[210] ?? DecodeAndCache(210, 2069, 6);
    }
    public static string GetString211()
    {
      return Cache[211] ?? DecodeAndCache(211, 2075, 7);
    }
    public static string GetString212()
    {
      return Cache[212] ?? DecodeAndCache(212, 2082, 6);
    }
    public static string GetString213()
    {
      return Cache[213] ?? DecodeAndCache(213, 2088, 7);
    }
    public static string GetString214()
    {
      return Cache[214] ?? DecodeAndCache(214, 2095, 7);
    }
    public static string GetString215()
    {
      return Cache[215] ?? DecodeAndCache(215, 2102, 6);
    }
    public static string GetString216()
    {
      return Cache[216] ?? DecodeAndCache(216, 2108, 6);
    }
    public static string GetString217()
    {
      return Cache[217] ?? DecodeAndCache(217, 2114, 4);
    }
    public static string GetString218()
    {
      return Cache[218] ?? DecodeAndCache(218, 2118, 8);
    }
    public static string GetString219()
    {
      return Cache[219] ?? DecodeAndCache(219, 2126, 6);
    }
    public static string GetString220()
    {
      // Entry 220 is 3 bytes, 2132 to 2134, so entry 221 starts at 2135.
      return Cache[220] ?? DecodeAndCache(220, 2132, 3);
    }
    public static string GetString221()
    {
      // Entries 221 and 222 are each 8 bytes, at 2135 and 2143, and entry 223 starts at 2151.
      return Cache[221] ?? DecodeAndCache(221, 2135, 8);
    }
    public static string GetString222()
    {
      return Cache[222] ?? DecodeAndCache(222, 2143, 8);
    }
    public static string GetString223()
    {
      return Cache[223] ?? DecodeAndCache(223, 2151, 11);
    }
    public static string GetString224()
    {
      return Cache[224] ?? DecodeAndCache(224, 2162, 10);
    }
    public static string GetString225()
    {
      return Cache[225] ?? DecodeAndCache(225, 2172, 9);
    }
    public static string GetString226()
    {
      return Cache[226] ?? DecodeAndCache(226, 2181, 8);
    }
    public static string GetString227()
    {
      return Cache[227] ?? DecodeAndCache(227, 2189, 12);
    }
    public static string GetString228()
    {
      // Entries 228 and 229 take 9 bytes each, at 2201 and 2210, so entry 230 starts at 2219.
      return Cache[228] ?? DecodeAndCache(228, 2201, 9);
    }
    public static string GetString229()
    {
      return Cache[229] ?? DecodeAndCache(229, 2210, 9);
    }
    public static string GetString230()
    {
      return Cache[230] ?? DecodeAndCache(230, 2219, 10);
    }
    public static string GetString231()
    {
      return Cache[231] ?? DecodeAndCache(231, 2229, 4);
    }
    public static string GetString232()
    {
      return Cache[232] ?? DecodeAndCache(232, 2233, 5);
    }
    public static string GetString233()
    {
      return Cache[233] ?? DecodeAndCache(233, 2238, 6);
    }
    public static string GetString234()
    {
      // Entries 233, 234 and 235 are 6 bytes each, at 2238, 2244 and 2250, and entry 236 starts at
      // 2256.
      return Cache[234] ?? DecodeAndCache(234, 2244, 6);
    }
    public static string GetString235()
    {
      return Cache[235] ?? DecodeAndCache(235, 2250, 6);
    }
    public static string GetString236()
    {
      return Cache[236] ?? DecodeAndCache(236, 2256, 4);
    }
    public static string GetString237()
    {
      return Cache[237] ?? DecodeAndCache(237, 2260, 6);
    }
    public static string GetString238()
    {
      return Cache[238] ?? DecodeAndCache(238, 2266, 6);
    }
    public static string GetString239()
    {
      return Cache[239] ?? DecodeAndCache(239, 2272, 7);
    }
    public static string GetString240()
    {
      // Entries 240 to 243 are all 11 bytes, so their offsets step by 11: 2279, 2290, 2301 and
      // 2312. Entry 244 then begins at 2312 + 11 = 2323.
      return Cache[240] ?? DecodeAndCache(240, 2279, 11);
    }
    public static string GetString241()
    {
      return Cache[241] ?? DecodeAndCache(241, 2290, 11);
    }
    public static string GetString242()
    {
      return Cache[242] ?? DecodeAndCache(242, 2301, 11);
    }
    public static string GetString243()
    {
      return Cache[243] ?? DecodeAndCache(243, 2312, 11);
    }
    public static string GetString244()
    {
      return Cache[244] ?? DecodeAndCache(244, 2323, 3);
    }
    public static string GetString245()
    {
      return Cache[245] ?? DecodeAndCache(245, 2326, 11);
    }
    public static string GetString246()
    {
      return Cache[246] ?? DecodeAndCache(246, 2337, 6);
    }
    public static string GetString247()
    {
      // Entry 247 covers 14 bytes, 2343 to 2356, and entry 248 starts at 2357.
      return Cache[247] ?? DecodeAndCache(247, 2343, 14);
    }
    public static string GetString248()
    {
      return Cache[248] ?? DecodeAndCache(248, 2357, 4);
    }
    public static string GetString249()
    {
      return Cache[249] ?? DecodeAndCache(249, 2361, 12);
    }
    public static string GetString250()
    {
      return Cache[250] ?? DecodeAndCache(250, 2373, 10);
    }
    public static string GetString251()
    {
      return Cache[251] ?? DecodeAndCache(251, 2383, 8);
    }
    public static string GetString252()
    {
      return Cache[252] ?? DecodeAndCache(252, 2391, 13);
    }
    public static string GetString253()
    {
      // Entries 253 and 254 are both 12 bytes, at 2404 and 2416, and entry 255 starts at 2428.
      return Cache[253] ?? DecodeAndCache(253, 2404, 12);
    }
    public static string GetString254()
    {
      return Cache[254] ?? DecodeAndCache(254, 2416, 12);
    }
    public static string GetString255()
    {
      return Cache[255] ?? DecodeAndCache(255, 2428, 8);
    }
    public static string GetString256()
    {
      // Entries 256 and 257 are each 7 bytes, at 2436 and 2443, so entry 258 starts at 2450.
      return Cache[256] ?? DecodeAndCache(256, 2436, 7);
    }
    public static string GetString257()
    {
      return Cache[257] ?? DecodeAndCache(257, 2443, 7);
    }
    public static string GetString258()
    {
      return Cache[258] ?? DecodeAndCache(258, 2450, 9);
    }
    public static string GetString259()
    {
      // Entry 259 is 17 bytes, 2459 to 2475, and entry 260 starts at 2476.
      return Cache[259] ?? DecodeAndCache(259, 2459, 17);
    }
    public static string GetString260()
    {
      return Cache[260] ?? DecodeAndCache(260, 2476, 8);
    }
    public static string GetString261()
    {
      return Cache[261] ?? DecodeAndCache(261, 2484, 9);
    }
    public static string GetString262()
    {
      return Cache[262] ?? DecodeAndCache(262, 2493, 7);
    }
    public static string GetString263()
    {
      return Cache[263] ?? DecodeAndCache(263, 2500, 6);
    }
    public static string GetString264()
    {
      return Cache[264] ?? DecodeAndCache(264, 2506, 9);
    }
    public static string GetString265()
    {
      return Cache[265] ?? DecodeAndCache(265, 2515, 6);
    }
    public static string GetString266()
    {
      return Cache[266] ?? DecodeAndCache(266, 2521, 12);
    }
    public static string GetString267()
    {
      return Cache[267] ?? DecodeAndCache(267, 2533, 6);
    }
    public static string GetString268()
    {
      return Cache[268] ?? DecodeAndCache(268, 2539, 4);
    }
    public static string GetString269()
    {
      return Cache[269] ?? DecodeAndCache(269, 2543, 6);
    }
    public static string GetString270()
    {
      return Cache[270] ?? DecodeAndCache(270, 2549, 10);
    }
    public static string GetString271()
    {
      return Cache[271] ?? DecodeAndCache(271, 2559, 6);
    }
    public static string GetString272()
    {
      return Cache[272] ?? DecodeAndCache(272, 2565, 5);
    }
    public static string GetString273()
    {
      return Cache[273] ?? DecodeAndCache(273, 2570, 6);
    }
    public static string GetString274()
    {
      return Cache[274] ?? DecodeAndCache(274, 2576, 5);
    }
    public static string GetString275()
    {
      return Cache[275] ?? DecodeAndCache(275, 2581, 6);
    }
    public static string GetString276()
    {
      // Entries 275, 276 and 277 share a length of 6, giving offsets 2581, 2587 and 2593, and
      // entry 278 starts at 2599.
      return Cache[276] ?? DecodeAndCache(276, 2587, 6);
    }
    public static string GetString277()
    {
      return Cache[277] ?? DecodeAndCache(277, 2593, 6);
    }
    public static string GetString278()
    {
      return Cache[278] ?? DecodeAndCache(278, 2599, 5);
    }
    public static string GetString279()
    {
      return Cache[279] ?? DecodeAndCache(279, 2604, 6);
    }
    public static string GetString280()
    {
      // Entry 280 covers 14 bytes, 2610 to 2623, so entry 281 starts at 2624.
      return Cache[280] ?? DecodeAndCache(280, 2610, 14);
    }
    public static string GetString281()
    {
      return Cache[281] ?? DecodeAndCache(281, 2624, 6);
    }
    public static string GetString282()
    {
      return Cache[282] ?? DecodeAndCache(282, 2630, 4);
    }
    public static string GetString283()
    {
      return Cache[283] ?? DecodeAndCache(283, 2634, 6);
    }
    public static string GetString284()
    {
      return Cache[284] ?? DecodeAndCache(284, 2640, 10);
    }
    public static string GetString285()
    {
      return Cache[285] ?? DecodeAndCache(285, 2650, 6);
    }
    public static string GetString286()
    {
      return Cache[286] ?? DecodeAndCache(286, 2656, 5);
    }
    public static string GetString287()
    {
      return Cache[287] ?? DecodeAndCache(287, 2661, 6);
    }
    public static string GetString288()
    {
      return Cache[288] ?? DecodeAndCache(288, 2667, 9);
    }
    public static string GetString289()
    {
      return Cache[289] ?? DecodeAndCache(289, 2676, 6);
    }
    public static string GetString290()
    {
      return Cache[290] ?? DecodeAndCache(290, 2682, 9);
    }
    public static string GetString291()
    {
      return Cache[291] ?? DecodeAndCache(291, 2691, 6);
    }
    public static string GetString292()
    {
      return Cache[292] ?? DecodeAndCache(292, 2697, 10);
    }
    public static string GetString293()
    {
      return Cache[293] ?? DecodeAndCache(293, 2707, 6);
    }
    public static string GetString294()
    {
      return Cache[294] ?? DecodeAndCache(294, 2713, 9);
    }
    public static string GetString295()
    {
      // From about here the lengths settle into a repeating run where every other entry is 6 bytes
      // long. The offsets still follow the same running sum, for example 2722 + 6 = 2728 for entry
      // 296.
      return Cache[295] ?? DecodeAndCache(295, 2722, 6);
    }
    public static string GetString296()
    {
      // Entry 296 is 5 bytes, not 6, so no length can be inferred from the alternating run. Each
      // offset still comes only from the running sum, here 2728 + 5 = 2733 for entry 297.
      return Cache[296] ?? DecodeAndCache(296, 2728, 5);
    }
    public static string GetString297()
    {
      return Cache[297] ?? DecodeAndCache(297, 2733, 6);
    }
    public static string GetString298()
    {
      return Cache[298] ?? DecodeAndCache(298, 2739, 14);
    }
    public static string GetString299()
    {
      return Cache[299] ?? DecodeAndCache(299, 2753, 6);
    }
    public static string GetString300()
    {
      // Entry 300 is 8 bytes, 2759 to 2766, and entry 301 starts at 2767.
      return Cache[300] ?? DecodeAndCache(300, 2759, 8);
    }
    public static string GetString301()
    {
      return Cache[301] ?? DecodeAndCache(301, 2767, 6);
    }
    public static string GetString302()
    {
      return Cache[302] ?? DecodeAndCache(302, 2773, 7);
    }
    public static string GetString303()
    {
      return Cache[303] ?? DecodeAndCache(303, 2780, 6);
    }
    public static string GetString304()
    {
      // Entries 304 and 305 are 4 and 8 bytes, two lengths other than 6 in a row. So from 306 the
      // 6-byte entries fall on even indexes. Entry 304 covers 2786 to 2789, and entry 305 starts
      // at 2790.
      return Cache[304] ?? DecodeAndCache(304, 2786, 4);
    }
    public static string GetString305()
    {
      return Cache[305] ?? DecodeAndCache(305, 2790, 8);
    }
    public static string GetString306()
    {
      return Cache[306] ?? DecodeAndCache(306, 2798, 6);
    }
    public static string GetString307()
    {
      return Cache[307] ?? DecodeAndCache(307, 2804, 8);
    }
    public static string GetString308()
    {
      return Cache[308] ?? DecodeAndCache(308, 2812, 6);
    }
    public static string GetString309()
    {
      return Cache[309] ?? DecodeAndCache(309, 2818, 13);
    }
    public static string GetString310()
    {
      return Cache[310] ?? DecodeAndCache(310, 2831, 6);
    }
    public static string GetString311()
    {
      return Cache[311] ?? DecodeAndCache(311, 2837, 8);
    }
    public static string GetString312()
    {
      return Cache[312] ?? DecodeAndCache(312, 2845, 6);
    }
    public static string GetString313()
    {
      return Cache[313] ?? DecodeAndCache(313, 2851, 9);
    }
    public static string GetString314()
    {
      return Cache[314] ?? DecodeAndCache(314, 2860, 6);
    }
    public static string GetString315()
    {
      // Entries 315 and 316 are 8 and 9 bytes back to back, at 2866 and 2874, so the 6-byte
      // entries return to odd indexes from 317. Entry 317 starts at 2874 + 9 = 2883.
      return Cache[315] ?? DecodeAndCache(315, 2866, 8);
    }
    public static string GetString316()
    {
      return Cache[316] ?? DecodeAndCache(316, 2874, 9);
    }
    public static string GetString317()
    {
      return Cache[317] ?? DecodeAndCache(317, 2883, 6);
    }
    public static string GetString318()
    {
      return Cache[318] ?? DecodeAndCache(318, 2889, 11);
    }
    public static string GetString319()
    {
      return Cache[319] ?? DecodeAndCache(319, 2900, 6);
    }
    public static string GetString320()
    {
      // Entry 320 takes 14 bytes, 2906 to 2919, so entry 321 starts at 2920.
      return Cache[320] ?? DecodeAndCache(320, 2906, 14);
    }
    public static string GetString321()
    {
      return Cache[321] ?? DecodeAndCache(321, 2920, 6);
    }
    public static string GetString322()
    {
      return Cache[322] ?? DecodeAndCache(322, 2926, 10);
    }
    public static string GetString323()
    {
      return Cache[323] ?? DecodeAndCache(323, 2936, 6);
    }
    public static string GetString324()
    {
      return Cache[324] ?? DecodeAndCache(324, 2942, 10);
    }
    public static string GetString325()
    {
      return Cache[325] ?? DecodeAndCache(325, 2952, 6);
    }
    public static string GetString326()
    {
      return Cache[326] ?? DecodeAndCache(326, 2958, 7);
    }
    public static string GetString327()
    {
      return Cache[327] ?? DecodeAndCache(327, 2965, 6);
    }
    public static string GetString328()
    {
      return Cache[328] ?? DecodeAndCache(328, 2971, 10);
    }
    public static string GetString329()
    {
      return Cache[329] ?? DecodeAndCache(329, 2981, 6);
    }
    public static string GetString330()
    {
      return Cache[330] ?? DecodeAndCache(330, 2987, 12);
    }
    public static string GetString331()
    {
      // Suppose EncodedData held only 3000 bytes. This range, 2999 to 3004, would run past the
      // end, so Encoding.UTF8.GetString would throw ArgumentOutOfRangeException and slot 331 would
      // stay null. Entry 330, which ends at 2998, would still decode. A short array fails only the
      // getters whose ranges cross its end.
      return Cache[331] ?? DecodeAndCache(331, 2999, 6);
    }
    public static string GetString332()
    {
      // Entries 332, 334 and 336 are each 13 bytes, with 6-byte entries between them. So the
      // offsets run 3005, 3018 (3005 + 13), 3024, 3037 and 3043.
      return Cache[332] ?? DecodeAndCache(332, 3005, 13);
    }
    public static string GetString333()
    {
      return Cache[333] ?? DecodeAndCache(333, 3018, 6);
    }
    public static string GetString334()
    {
      return Cache[334] ?? DecodeAndCache(334, 3024, 13);
    }
    public static string GetString335()
    {
      return Cache[335] ?? DecodeAndCache(335, 3037, 6);
    }
    public static string GetString336()
    {
      // Entries 336 and 337 are both 13 bytes, covering 3043 to 3055 and 3056 to 3068. With two
      // longer ranges side by side, the 6-byte entries move from odd indexes (317 through 335) to
      // even ones (338 through 346).
      return Cache[336] ?? DecodeAndCache(336, 3043, 13);
    }
    public static string GetString337()
    {
      return Cache[337] ?? DecodeAndCache(337, 3056, 13);
    }
    public static string GetString338()
    {
      return Cache[338] ?? DecodeAndCache(338, 3069, 6);
    }
    public static string GetString339()
    {
      return Cache[339] ?? DecodeAndCache(339, 3075, 10);
    }
    public static string GetString340()
    {
      return Cache[340] ?? DecodeAndCache(340, 3085, 6);
    }
    public static string GetString341()
    {
      return Cache[341] ?? DecodeAndCache(341, 3091, 8);
    }
    public static string GetString342()
    {
      return Cache[342] ?? DecodeAndCache(342, 3099, 6);
    }
    public static string GetString343()
    {
      return Cache[343] ?? DecodeAndCache(343, 3105, 11);
    }
    public static string GetString344()
    {
      return Cache[344] ?? DecodeAndCache(344, 3116, 6);
    }
    public static string GetString345()
    {
      return Cache[345] ?? DecodeAndCache(345, 3122, 7);
    }
    public static string GetString346()
    {
      return Cache[346] ?? DecodeAndCache(346, 3129, 6);
    }
    public static string GetString347()
    {
      return Cache[347] ?? DecodeAndCache(347, 3135, 7);
    }
    public static string GetString348()
    {
      // Entry 348 is 10 bytes, 3142 to 3151, and follows the 7-byte entry 347. So the 6-byte
      // entries 346 and 349 have two longer ranges between them, and entry 349 starts at 3152.
      return Cache[348] ?? DecodeAndCache(348, 3142, 10);
    }
    public static string GetString349()
    {
      return Cache[349] ?? DecodeAndCache(349, 3152, 6);
    }
    public static string GetString350()
    {
      return Cache[350] ?? DecodeAndCache(350, 3158, 9);
    }
    public static string GetString351()
    {
      return Cache[351] ?? DecodeAndCache(351, 3167, 6);
    }
    public static string GetString352()
    {
      return Cache[352] ?? DecodeAndCache(352, 3173, 11);
    }
    public static string GetString353()
    {
      return Cache[353] ?? DecodeAndCache(353, 3184, 6);
    }
    public static string GetString354()
    {
      // Entry 354 is 11 bytes, 3190 to 3200, which places the final entry at 3201.
      return Cache[354] ?? DecodeAndCache(354, 3190, 11);
    }
    public static string GetString355()
    {
      // Last entry. It covers bytes 3201 to 3206, so 3207 is the smallest length EncodedData can
      // have. Adding an entry means starting it at 3207, giving it slot 356, and growing Cache to
      // match.
      return Cache[355] ?? DecodeAndCache(355, 3201, 6);
    }
  }
}
