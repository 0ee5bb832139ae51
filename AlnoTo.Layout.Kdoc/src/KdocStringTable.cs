/*
 * Serves a fixed list of text entries from one shared UTF-8 byte array, decoding each entry only
 * when first asked for and keeping the result. Each public accessor has its own cache slot and
 * byte range. It returns the slot's string if one is stored there, and otherwise hands the slot
 * index, offset and count to DecodeString. DecodeString decodes the range, stores the text in the
 * slot and returns it. The two static arrays are the only state the accessors share, and callers
 * may use the accessors in any order. Once a slot holds a string, reassigning encodedData does not
 * change what that accessor returns, because only empty slots read the byte array.
 */
using System.Runtime.InteropServices;
using System.Text;
namespace AlnoTo.Layout.Kdoc;
[StructLayout(LayoutKind.Auto, CharSet = CharSet.Auto)]
internal partial class KdocStringTable
{
    /// <summary>
    /// Holds the UTF-8 bytes of every entry packed end to end, with no separators and no length
    /// prefixes. Entry boundaries exist only in the offset and count pairs passed by the accessors
    /// below. The furthest range read is 13 bytes from offset 7848, so this array must hold at
    /// least 7848 + 13 = 7861 bytes. It must be assigned before any accessor runs.
    /// </summary>
    internal static byte[] encodedData;
    /// <summary>
    /// One slot per accessor, indexed 0 through 375, so the array needs at least 376 elements. A
    /// null slot means that entry has not been decoded yet. GetString never returns null, so once a
    /// slot is filled, later calls return the stored string and never decode it again. If the array
    /// itself is unassigned, the first accessor call throws NullReferenceException. An index beyond
    /// its length throws IndexOutOfRangeException.
    /// </summary>
    internal static string[] cachedStrings;
    /// <summary>
    /// Decodes count bytes of encodedData starting at offset and stores the text in cache slot
    /// index. The index only picks the slot. If two accessors shared an index but used different
    /// byte ranges, whichever ran first would fill the slot, and the other would then return that
    /// text instead of its own.
    /// </summary>
    private static string DecodeString(int index, int offset, int count)
    {
        // Encoding.UTF8.GetString throws ArgumentNullException when encodedData is null. It throws
        // ArgumentOutOfRangeException when offset or count is negative or when offset plus count
        // runs past the end of the array. Malformed byte sequences do not throw: Encoding.UTF8
        // replaces them with U+FFFD. The count is in bytes, not characters, so a range holding
        // multi-byte sequences gives a string shorter than its count. The string's Length
        // therefore can't be used to work out where the next entry starts.
        string value = Encoding.UTF8.GetString(encodedData, offset, count); cachedStrings[index] = value;
        // This returns the local string rather than reading the slot again. A caller therefore
        // gets the text it decoded even if another thread has written the slot in the meantime.
        return value;
    }
    /// <summary>
    /// The ?? operator reads the slot first and calls DecodeString only when the slot is null.
    /// Because DecodeString fills the slot before it returns, a second call to A() returns the same
    /// string object without touching encodedData again.
    /// </summary>
    public static string A()
    {
        // Every accessor follows the same rules. Its index is one more than the previous
        // accessor's. Its offset is the previous offset plus the previous count. Here 0 + 5 = 5,
        // the offset the next accessor uses. Resizing or inserting an entry shifts the offsets of
        // every later entry, and all of those must be updated together with encodedData.
        return cachedStrings[0] ?? DecodeString(0, 0, 5);
    }

    /// <summary>
    /// A and a are separate methods because C# names are case-sensitive. A case-insensitive .NET
    /// language could not tell such a pair apart, and the same holds for every upper and lower case
    /// pair below.
    /// </summary>
    public static string a()
    {
        // 5 + 9 = 14, which is where the next entry begins.
        return cachedStrings[1] ?? DecodeString(1, 5, 9);
    }

    public static string B()
    {
        // 4 bytes from 14 end at 18, the offset b() reads from. Four bytes may be four ASCII
        // characters or a single four-byte UTF-8 sequence, which decodes to a surrogate pair of
        // Length 2.
        return cachedStrings[2] ?? DecodeString(2, 14, 4);
    }

    public static string b()
    {
        // 18 + 5 = 23, where C() starts.
        return cachedStrings[3] ?? DecodeString(3, 18, 5);
    }

    public static string C()
    {
        // 23 + 9 = 32. If cachedStrings has fewer than 5 elements, reading slot 4 throws
        // IndexOutOfRangeException before any decoding happens.
        return cachedStrings[4] ?? DecodeString(4, 23, 9);
    }

    public static string c()
    {
        // 32 + 6 = 38, the offset used by D().
        return cachedStrings[5] ?? DecodeString(5, 32, 6);
    }

    public static string D()
    {
        // 12 bytes from 38 end at 50. Those twelve bytes can become anywhere from twelve
        // characters down to three four-byte sequences, so the decoded Length is not fixed by the
        // count.
        return cachedStrings[6] ?? DecodeString(6, 38, 12);
    }

    public static string d()
    {
        // 50 + 8 = 58.
        return cachedStrings[7] ?? DecodeString(7, 50, 8);
    }

    public static string E()
    {
        // 58 + 10 = 68, where e() begins.
        return cachedStrings[8] ?? DecodeString(8, 58, 10);
    }

    public static string e()
    {
        // 68 + 8 = 76.
        return cachedStrings[9] ?? DecodeString(9, 68, 8);
    }

    public static string F()
    {
        // 15 bytes from 76 end at 91, which is f()'s offset.
        return cachedStrings[10] ?? DecodeString(10, 76, 15);
    }

    public static string f()
    {
        // 91 + 8 = 99.
        return cachedStrings[11] ?? DecodeString(11, 91, 8);
    }

    public static string G()
    {
        // 99 + 7 = 106.
        return cachedStrings[12] ?? DecodeString(12, 99, 7);
    }

    public static string g()
    {
        // 106 + 11 = 117, the start of H().
        return cachedStrings[13] ?? DecodeString(13, 106, 11);
    }

    public static string H()
    {
        // 117 + 6 = 123.
        return cachedStrings[14] ?? DecodeString(14, 117, 6);
    }

    public static string h()
    {
        // 123 + 9 = 132.
        return cachedStrings[15] ?? DecodeString(15, 123, 9);
    }

    public static string I()
    {
        // 132 + 9 = 141.
        return cachedStrings[16] ?? DecodeString(16, 132, 9);
    }

    public static string i()
    {
        // 141 + 12 = 153, where J() reads.
        return cachedStrings[17] ?? DecodeString(17, 141, 12);
    }

    public static string J()
    {
        // 153 + 10 = 163, so j() starts at 163 and also reads 10 bytes.
        return cachedStrings[18] ?? DecodeString(18, 153, 10);
    }

    public static string j()
    {
        // 163 + 10 = 173.
        return cachedStrings[19] ?? DecodeString(19, 163, 10);
    }

    public static string K()
    {
        // 173 + 9 = 182.
        return cachedStrings[20] ?? DecodeString(20, 173, 9);
    }

    public static string k()
    {
        // 182 + 12 = 194.
        return cachedStrings[21] ?? DecodeString(21, 182, 12);
    }

    public static string L()
    {
        // 18 bytes from 194 end at 212, the next offset.
        return cachedStrings[22] ?? DecodeString(22, 194, 18);
    }

    public static string l()
    {
        // 212 + 12 = 224.
        return cachedStrings[23] ?? DecodeString(23, 212, 12);
    }

    public static string M()
    {
        // 224 + 4 = 228.
        return cachedStrings[24] ?? DecodeString(24, 224, 4);
    }

    public static string m()
    {
        // 228 + 9 = 237.
        return cachedStrings[25] ?? DecodeString(25, 228, 9);
    }

    public static string N()
    {
        // 237 + 7 = 244.
        return cachedStrings[26] ?? DecodeString(26, 237, 7);
    }

    public static string n()
    {
        // 244 + 11 = 255.
        return cachedStrings[27] ?? DecodeString(27, 244, 11);
    }

    public static string O()
    {
        // O and o each read 6 bytes, at 255 and 261, so P starts at 267.
        return cachedStrings[28] ?? DecodeString(28, 255, 6);
    }

    public static string o()
    {
        return cachedStrings[29] ?? DecodeString(29, 261, 6);
    }

    public static string P()
    {
        // P and p read 4 bytes each, from 267 and 271, ending at 275.
        return cachedStrings[30] ?? DecodeString(30, 267, 4);
    }

    public static string p()
    {
        return cachedStrings[31] ?? DecodeString(31, 271, 4);
    }

    public static string Q()
    {
        // Q, q and R each take 6 bytes, from 275, 281 and 287, so r begins at 293.
        return cachedStrings[32] ?? DecodeString(32, 275, 6);
    }

    public static string q()
    {
        return cachedStrings[33] ?? DecodeString(33, 281, 6);
    }

    public static string R()
    {
        return cachedStrings[34] ?? DecodeString(34, 287, 6);
    }

    public static string r()
    {
        // 293 + 9 = 302.
        return cachedStrings[35] ?? DecodeString(35, 293, 9);
    }

    public static string S()
    {
        // 302 + 12 = 314.
        return cachedStrings[36] ?? DecodeString(36, 302, 12);
    }

    public static string s()
    {
        // 314 + 11 = 325.
        return cachedStrings[37] ?? DecodeString(37, 314, 11);
    }

    public static string T()
    {
        // T and t read 5 bytes each, from 325 and 330, ending at 335.
        return cachedStrings[38] ?? DecodeString(38, 325, 5);
    }

    public static string t()
    {
        return cachedStrings[39] ?? DecodeString(39, 330, 5);
    }

    public static string U()
    {
        // 335 + 9 = 344.
        return cachedStrings[40] ?? DecodeString(40, 335, 9);
    }

    public static string u()
    {
        // 15 bytes from 344 end at 359.
        return cachedStrings[41] ?? DecodeString(41, 344, 15);
    }

    public static string V()
    {
        // 359 + 5 = 364.
        return cachedStrings[42] ?? DecodeString(42, 359, 5);
    }

    public static string v()
    {
        // 364 + 9 = 373.
        return cachedStrings[43] ?? DecodeString(43, 364, 9);
    }

    public static string W()
    {
        // 373 + 5 = 378.
        return cachedStrings[44] ?? DecodeString(44, 373, 5);
    }

    public static string w()
    {
        // 378 + 6 = 384.
        return cachedStrings[45] ?? DecodeString(45, 378, 6);
    }

    public static string X()
    {
        // 384 + 4 = 388.
        return cachedStrings[46] ?? DecodeString(46, 384, 4);
    }

    public static string x()
    {
        // 388 + 9 = 397.
        return cachedStrings[47] ?? DecodeString(47, 388, 9);
    }

    public static string Y()
    {
        // 397 + 9 = 406.
        return cachedStrings[48] ?? DecodeString(48, 397, 9);
    }

    public static string y()
    {
        // 406 + 8 = 414.
        return cachedStrings[49] ?? DecodeString(49, 406, 8);
    }

    public static string Z()
    {
        // Z and z read 3 bytes each, at 414 and 417. A single three-byte UTF-8 sequence decodes to
        // one character, so these strings can have Length 1, 2 or 3.
        return cachedStrings[50] ?? DecodeString(50, 414, 3);
    }

    public static string z()
    {
        return cachedStrings[51] ?? DecodeString(51, 417, 3);
    }

    public static string aA()
    {
        // 417 + 3 = 420 opens the entries whose names have two letters. Index 52 follows index 51
        // without a gap.
        return cachedStrings[52] ?? DecodeString(52, 420, 8);
    }

    public static string aa()
    {
        // 428 + 7 = 435.
        return cachedStrings[53] ?? DecodeString(53, 428, 7);
    }

    public static string aB()
    {
        // aB and ab read 9 bytes each, from 435 and 444, ending at 453.
        return cachedStrings[54] ?? DecodeString(54, 435, 9);
    }

    public static string ab()
    {
        return cachedStrings[55] ?? DecodeString(55, 444, 9);
    }

    public static string aC()
    {
        // aC and ac read 14 bytes each, from 453 and 467, ending at 481.
        return cachedStrings[56] ?? DecodeString(56, 453, 14);
    }

    public static string ac()
    {
        return cachedStrings[57] ?? DecodeString(57, 467, 14);
    }

    public static string aD()
    {
        // 481 + 13 = 494.
        return cachedStrings[58] ?? DecodeString(58, 481, 13);
    }

    public static string ad()
    {
        // 494 + 12 = 506.
        return cachedStrings[59] ?? DecodeString(59, 494, 12);
    }

    public static string aE()
    {
        // 506 + 7 = 513.
        return cachedStrings[60] ?? DecodeString(60, 506, 7);
    }

    public static string ae()
    {
        // 513 + 11 = 524.
        return cachedStrings[61] ?? DecodeString(61, 513, 11);
    }

    public static string aF()
    {
        // 524 + 7 = 531.
        return cachedStrings[62] ?? DecodeString(62, 524, 7);
    }

    public static string af()
    {
        // 531 + 9 = 540.
        return cachedStrings[63] ?? DecodeString(63, 531, 9);
    }

    public static string aG()
    {
        // 540 + 17 = 557, the start of the 49-byte entry.
        return cachedStrings[64] ?? DecodeString(64, 540, 17);
    }

    public static string ag()
    {
        // 49 bytes from 557 end at 606, where the following one-byte entry starts.
        return cachedStrings[65] ?? DecodeString(65, 557, 49);
    }

    public static string aH()
    {
        // This is a one-byte range. A byte below 0x80 decodes to a single character. Any other
        // single byte is an incomplete UTF-8 sequence and decodes to U+FFFD.
        return cachedStrings[66] ?? DecodeString(66, 606, 1);
    }

    public static string ah()
    {
        // 606 + 1 = 607, and 607 + 9 = 616.
        return cachedStrings[67] ?? DecodeString(67, 607, 9);
    }

    public static string aI()
    {
        // 616 + 11 = 627.
        return cachedStrings[68] ?? DecodeString(68, 616, 11);
    }

    public static string ai()
    {
        // 627 + 12 = 639.
        return cachedStrings[69] ?? DecodeString(69, 627, 12);
    }

    public static string aJ()
    {
        // 639 + 14 = 653.
        return cachedStrings[70] ?? DecodeString(70, 639, 14);
    }

    public static string aj()
    {
        // 653 + 8 = 661.
        return cachedStrings[71] ?? DecodeString(71, 653, 8);
    }

    public static string aK()
    {
        // 38 bytes from 661 end at 699.
        return cachedStrings[72] ?? DecodeString(72, 661, 38);
    }

    public static string ak()
    {
        // This one-byte range starts right after the 38 bytes read from 661, since 661 + 38 = 699.
        return cachedStrings[73] ?? DecodeString(73, 699, 1);
    }

    public static string aL()
    {
        // 700 + 27 = 727.
        return cachedStrings[74] ?? DecodeString(74, 700, 27);
    }

    public static string al()
    {
        // 727 + 13 = 740.
        return cachedStrings[75] ?? DecodeString(75, 727, 13);
    }

    public static string aM()
    {
        // 740 + 12 = 752, where the one-byte entry sits.
        return cachedStrings[76] ?? DecodeString(76, 740, 12);
    }

    public static string am()
    {
        // Also a one-byte range. It ends at 753, where the 148-byte entry begins.
        return cachedStrings[77] ?? DecodeString(77, 752, 1);
    }

    public static string aN()
    {
        // 148 bytes from 753 end at 901, which is the next entry's offset.
        return cachedStrings[78] ?? DecodeString(78, 753, 148);
    }

    public static string an()
    {
        // 901 + 10 = 911.
        return cachedStrings[79] ?? DecodeString(79, 901, 10);
    }

    public static string aO()
    {
        // 911 + 12 = 923.
        return cachedStrings[80] ?? DecodeString(80, 911, 12);
    }

    public static string ao()
    {
        // 923 + 13 = 936.
        return cachedStrings[81] ?? DecodeString(81, 923, 13);
    }

    public static string aP()
    {
        // 936 + 10 = 946.
        return cachedStrings[82] ?? DecodeString(82, 936, 10);
    }

    public static string ap()
    {
        // This is a two-byte range from 946 to 947. It decodes to two characters if both bytes are
        // below 0x80, to one character if they form a two-byte sequence, and to replacement
        // characters otherwise.
        return cachedStrings[83] ?? DecodeString(83, 946, 2);
    }

    public static string aQ()
    {
        // 948 + 21 = 969.
        return cachedStrings[84] ?? DecodeString(84, 948, 21);
    }

    public static string aq()
    {
        // 969 + 8 = 977.
        return cachedStrings[85] ?? DecodeString(85, 969, 8);
    }

    public static string aR()
    {
        // 35 bytes from 977 end at 1012.
        return cachedStrings[86] ?? DecodeString(86, 977, 35);
    }

    public static string ar()
    {
        // 97 bytes from 1012 end at 1109, the start of the 164-byte entry that follows (1109 + 164
        // = 1273).
        return cachedStrings[87] ?? DecodeString(87, 1012, 97);
    }

    public static string aS()
    {
        // Reaching past 1273 requires encodedData to be longer than the offset plus count. A
        // shorter array throws ArgumentOutOfRangeException from the decode, and slot 88 stays
        // null.
        return cachedStrings[88] ?? DecodeString(88, 1109, 164);
    }

    /// <summary>
    /// "as" is a C# keyword, so this method needs the @ prefix in its declaration and in every
    /// call, as in KdocStringTable.@as().
    /// </summary>
    public static string @as()
    {
        // 251 bytes from 1273 end at 1524, which is the next entry's offset.
        return cachedStrings[89] ?? DecodeString(89, 1273, 251);
    }

    public static string aT()
    {
        // 1524 + 15 = 1539.
        return cachedStrings[90] ?? DecodeString(90, 1524, 15);
    }

    public static string at()
    {
        // 1539 + 17 = 1556.
        return cachedStrings[91] ?? DecodeString(91, 1539, 17);
    }

    public static string aU()
    {
        // 1556 + 13 = 1569.
        return cachedStrings[92] ?? DecodeString(92, 1556, 13);
    }

    public static string au()
    {
        // 252 bytes from 1569 end at 1821, which is the next entry's offset.
        return cachedStrings[93] ?? DecodeString(93, 1569, 252);
    }

    public static string aV()
    {
        // 1821 + 7 = 1828.
        return cachedStrings[94] ?? DecodeString(94, 1821, 7);
    }

    public static string av()
    {
        // 1828 + 8 = 1836.
        return cachedStrings[95] ?? DecodeString(95, 1828, 8);
    }

    public static string aW()
    {
        // 1836 + 17 = 1853.
        return cachedStrings[96] ?? DecodeString(96, 1836, 17);
    }

    public static string aw()
    {
        // 92 bytes from 1853 end at 1945.
        return cachedStrings[97] ?? DecodeString(97, 1853, 92);
    }

    public static string aX()
    {
        // 1945 + 5 = 1950.
        return cachedStrings[98] ?? DecodeString(98, 1945, 5);
    }

    public static string ax()
    {
        // 1950 + 6 = 1956.
        return cachedStrings[99] ?? DecodeString(99, 1950, 6);
    }

    public static string aY()
    {
        // 1956 + 8 = 1964.
        return cachedStrings[100] ?? DecodeString(100, 1956, 8);
    }

    public static string ay()
    {
        // 1964 + 19 = 1983.
        return cachedStrings[101] ?? DecodeString(101, 1964, 19);
    }

    public static string aZ()
    {
        // 86 bytes from 1983 end at 2069.
        return cachedStrings[102] ?? DecodeString(102, 1983, 86);
    }

    public static string az()
    {
        // 2069 + 10 = 2079, the first offset of the names beginning with B.
        return cachedStrings[103] ?? DecodeString(103, 2069, 10);
    }

    public static string BA()
    {
        // 52 bytes from 2079 end at 2131.
        return cachedStrings[104] ?? DecodeString(104, 2079, 52);
    }

    public static string Ba()
    {
        // 57 bytes from 2131 end at 2188.
        return cachedStrings[105] ?? DecodeString(105, 2131, 57);
    }

    public static string BB()
    {
        // 2188 + 17 = 2205.
        return cachedStrings[106] ?? DecodeString(106, 2188, 17);
    }

    public static string Bb()
    {
        // 2205 + 10 = 2215.
        return cachedStrings[107] ?? DecodeString(107, 2205, 10);
    }

    public static string BC()
    {
        // 2215 + 12 = 2227.
        return cachedStrings[108] ?? DecodeString(108, 2215, 12);
    }

    public static string Bc()
    {
        // 2227 + 13 = 2240.
        return cachedStrings[109] ?? DecodeString(109, 2227, 13);
    }

    public static string BD()
    {
        // 2240 + 11 = 2251.
        return cachedStrings[110] ?? DecodeString(110, 2240, 11);
    }

    public static string Bd()
    {
        // 2251 + 8 = 2259.
        return cachedStrings[111] ?? DecodeString(111, 2251, 8);
    }

    public static string BE()
    {
        // 2259 + 11 = 2270.
        return cachedStrings[112] ?? DecodeString(112, 2259, 11);
    }

    public static string Be()
    {
        // 2270 + 18 = 2288, the start of the 368-byte entry.
        return cachedStrings[113] ?? DecodeString(113, 2270, 18);
    }

    public static string BF()
    {
        // This is the longest range in the table: 368 bytes from 2288, ending at 2656, where the
        // next entry starts. Because the count is in bytes, the decoded string can have fewer than
        // 368 characters.
        return cachedStrings[114] ?? DecodeString(114, 2288, 368);
    }

    public static string Bf()
    {
        // 2656 + 11 = 2667.
        return cachedStrings[115] ?? DecodeString(115, 2656, 11);
    }

    public static string BG()
    {
        // 2667 + 4 = 2671.
        return cachedStrings[116] ?? DecodeString(116, 2667, 4);
    }

    public static string Bg()
    {
        // 2671 + 6 = 2677.
        return cachedStrings[117] ?? DecodeString(117, 2671, 6);
    }

    public static string BH()
    {
        // 2677 + 7 = 2684.
        return cachedStrings[118] ?? DecodeString(118, 2677, 7);
    }

    public static string Bh()
    {
        // Bh and BI read 10 bytes each, from 2684 and 2694, ending at 2704.
        return cachedStrings[119] ?? DecodeString(119, 2684, 10);
    }

    public static string BI()
    {
        return cachedStrings[120] ?? DecodeString(120, 2694, 10);
    }

    public static string Bi()
    {
        // 40 bytes from 2704 end at 2744.
        return cachedStrings[121] ?? DecodeString(121, 2704, 40);
    }

    public static string BJ()
    {
        // 2744 + 12 = 2756.
        return cachedStrings[122] ?? DecodeString(122, 2744, 12);
    }

    public static string Bj()
    {
        // 55 bytes from 2756 end at 2811.
        return cachedStrings[123] ?? DecodeString(123, 2756, 55);
    }

    public static string BK()
    {
        // 2811 + 9 = 2820.
        return cachedStrings[124] ?? DecodeString(124, 2811, 9);
    }

    public static string Bk()
    {
        // 2820 + 23 = 2843.
        return cachedStrings[125] ?? DecodeString(125, 2820, 23);
    }

    public static string BL()
    {
        // 51 bytes from 2843 end at 2894.
        return cachedStrings[126] ?? DecodeString(126, 2843, 51);
    }

    public static string Bl()
    {
        // 2894 + 10 = 2904.
        return cachedStrings[127] ?? DecodeString(127, 2894, 10);
    }

    public static string BM()
    {
        // 45 bytes from 2904 end at 2949.
        return cachedStrings[128] ?? DecodeString(128, 2904, 45);
    }

    public static string Bm()
    {
        // 2949 + 13 = 2962.
        return cachedStrings[129] ?? DecodeString(129, 2949, 13);
    }

    public static string BN()
    {
        // 2962 + 4 = 2966, where the two adjacent one-byte entries start.
        return cachedStrings[130] ?? DecodeString(130, 2962, 4);
    }

    public static string Bn()
    {
        // Two one-byte ranges sit next to each other here, at 2966 and 2967, so 2968 is the next
        // offset.
        return cachedStrings[131] ?? DecodeString(131, 2966, 1);
    }

    public static string BO()
    {
        // Slot 132 holds the second single byte, at 2967.
        return cachedStrings[132] ?? DecodeString(132, 2967, 1);
    }

    public static string Bo()
    {
        // 2968 + 9 = 2977.
        return cachedStrings[133] ?? DecodeString(133, 2968, 9);
    }

    public static string BP()
    {
        // 2977 + 11 = 2988.
        return cachedStrings[134] ?? DecodeString(134, 2977, 11);
    }

    public static string Bp()
    {
        // 2988 + 12 = 3000.
        return cachedStrings[135] ?? DecodeString(135, 2988, 12);
    }

    public static string BQ()
    {
        // 3000 + 10 = 3010.
        return cachedStrings[136] ?? DecodeString(136, 3000, 10);
    }

    public static string Bq()
    {
        // 3010 + 16 = 3026.
        return cachedStrings[137] ?? DecodeString(137, 3010, 16);
    }

    public static string BR()
    {
        // 3026 + 14 = 3040.
        return cachedStrings[138] ?? DecodeString(138, 3026, 14);
    }

    public static string Br()
    {
        // 3040 + 16 = 3056.
        return cachedStrings[139] ?? DecodeString(139, 3040, 16);
    }

    public static string BS()
    {
        // 3056 + 19 = 3075.
        return cachedStrings[140] ?? DecodeString(140, 3056, 19);
    }

    public static string Bs()
    {
        // 3075 + 16 = 3091.
        return cachedStrings[141] ?? DecodeString(141, 3075, 16);
    }

    public static string BT()
    {
        // 3091 + 18 = 3109.
        return cachedStrings[142] ?? DecodeString(142, 3091, 18);
    }

    public static string Bt()
    {
        // 3109 + 6 = 3115.
        return cachedStrings[143] ?? DecodeString(143, 3109, 6);
    }

    public static string BU()
    {
        // This is a two-byte range, 3115 to 3116, so the next entry begins at 3117.
        return cachedStrings[144] ?? DecodeString(144, 3115, 2);
    }

    public static string Bu()
    {
        // 3117 + 19 = 3136, the start of the 133-byte entry.
        return cachedStrings[145] ?? DecodeString(145, 3117, 19);
    }

    public static string BV()
    {
        // 133 bytes from 3136 end at 3269, which is the next entry's offset.
        return cachedStrings[146] ?? DecodeString(146, 3136, 133);
    }

    public static string Bv()
    {
        // Bv and BW read 9 bytes each, from 3269 and 3278, ending at 3287.
        return cachedStrings[147] ?? DecodeString(147, 3269, 9);
    }

    public static string BW()
    {
        return cachedStrings[148] ?? DecodeString(148, 3278, 9);
    }

    public static string Bw()
    {
        // 3287 + 13 = 3300.
        return cachedStrings[149] ?? DecodeString(149, 3287, 13);
    }

    public static string BX()
    {
        // 3300 + 31 = 3331.
        return cachedStrings[150] ?? DecodeString(150, 3300, 31);
    }

    public static string Bx()
    {
        // 38 bytes from 3331 end at 3369.
        return cachedStrings[151] ?? DecodeString(151, 3331, 38);
    }

    public static string BY()
    {
        // 3369 + 26 = 3395.
        return cachedStrings[152] ?? DecodeString(152, 3369, 26);
    }

    public static string By()
    {
        // 3395 + 12 = 3407.
        return cachedStrings[153] ?? DecodeString(153, 3395, 12);
    }

    public static string BZ()
    {
        // 3407 + 19 = 3426.
        return cachedStrings[154] ?? DecodeString(154, 3407, 19);
    }

    public static string Bz()
    {
        // 45 bytes from 3426 end at 3471.
        return cachedStrings[155] ?? DecodeString(155, 3426, 45);
    }

    public static string bA()
    {
        // 3471 + 7 = 3478.
        return cachedStrings[156] ?? DecodeString(156, 3471, 7);
    }

    public static string ba()
    {
        // 84 bytes from 3478 end at 3562.
        return cachedStrings[157] ?? DecodeString(157, 3478, 84);
    }

    public static string bB()
    {
        // 3562 + 11 = 3573.
        return cachedStrings[158] ?? DecodeString(158, 3562, 11);
    }

    public static string bb()
    {
        // 3573 + 10 = 3583.
        return cachedStrings[159] ?? DecodeString(159, 3573, 10);
    }

    public static string bC()
    {
        // 3583 + 9 = 3592.
        return cachedStrings[160] ?? DecodeString(160, 3583, 9);
    }

    public static string bc()
    {
        // 56 bytes from 3592 end at 3648.
        return cachedStrings[161] ?? DecodeString(161, 3592, 56);
    }

    public static string bD()
    {
        // 72 bytes from 3648 end at 3720.
        return cachedStrings[162] ?? DecodeString(162, 3648, 72);
    }

    public static string bd()
    {
        // 3720 + 7 = 3727.
        return cachedStrings[163] ?? DecodeString(163, 3720, 7);
    }

    public static string bE()
    {
        // 3727 + 20 = 3747.
        return cachedStrings[164] ?? DecodeString(164, 3727, 20);
    }

    public static string be()
    {
        // 3747 + 31 = 3778.
        return cachedStrings[165] ?? DecodeString(165, 3747, 31);
    }

    public static string bF()
    {
        // This is a two-byte range at 3778 and 3779, so bf starts at 3780.
        return cachedStrings[166] ?? DecodeString(166, 3778, 2);
    }

    public static string bf()
    {
        // 3780 + 15 = 3795.
        return cachedStrings[167] ?? DecodeString(167, 3780, 15);
    }

    public static string bG()
    {
        // This is a three-byte range, 3795 to 3797.
        return cachedStrings[168] ?? DecodeString(168, 3795, 3);
    }

    public static string bg()
    {
        // 3798 + 26 = 3824.
        return cachedStrings[169] ?? DecodeString(169, 3798, 26);
    }

    public static string bH()
    {
        // 3824 + 23 = 3847.
        return cachedStrings[170] ?? DecodeString(170, 3824, 23);
    }

    public static string bh()
    {
        // 3847 + 35 = 3882.
        return cachedStrings[171] ?? DecodeString(171, 3847, 35);
    }

    public static string bI()
    {
        // 3882 + 6 = 3888.
        return cachedStrings[172] ?? DecodeString(172, 3882, 6);
    }

    public static string bi()
    {
        // 3888 + 20 = 3908.
        return cachedStrings[173] ?? DecodeString(173, 3888, 20);
    }

    public static string bJ()
    {
        // 3908 + 6 = 3914.
        return cachedStrings[174] ?? DecodeString(174, 3908, 6);
    }

    public static string bj()
    {
        // 3914 + 11 = 3925.
        return cachedStrings[175] ?? DecodeString(175, 3914, 11);
    }

    public static string bK()
    {
        // This is a two-byte range at 3925 and 3926, so bk starts at 3927.
        return cachedStrings[176] ?? DecodeString(176, 3925, 2);
    }

    public static string bk()
    {
        // 3927 + 5 = 3932.
        return cachedStrings[177] ?? DecodeString(177, 3927, 5);
    }

    public static string bL()
    {
        // 3932 + 11 = 3943.
        return cachedStrings[178] ?? DecodeString(178, 3932, 11);
    }

    public static string bl()
    {
        // bl and bM read 9 bytes each, from 3943 and 3952, ending at 3961.
        return cachedStrings[179] ?? DecodeString(179, 3943, 9);
    }

    public static string bM()
    {
        return cachedStrings[180] ?? DecodeString(180, 3952, 9);
    }

    public static string bm()
    {
        // 3961 + 12 = 3973.
        return cachedStrings[181] ?? DecodeString(181, 3961, 12);
    }

    public static string bN()
    {
        // 3973 + 8 = 3981.
        return cachedStrings[182] ?? DecodeString(182, 3973, 8);
    }

    public static string bn()
    {
        // 3981 + 9 = 3990.
        return cachedStrings[183] ?? DecodeString(183, 3981, 9);
    }

    public static string bO()
    {
        // bO and bo read 8 bytes each, from 3990 and 3998, ending at 4006.
        return cachedStrings[184] ?? DecodeString(184, 3990, 8);
    }

    public static string bo()
    {
        return cachedStrings[185] ?? DecodeString(185, 3998, 8);
    }

    public static string bP()
    {
        // 4006 + 18 = 4024.
        return cachedStrings[186] ?? DecodeString(186, 4006, 18);
    }

    public static string bp()
    {
        // 38 bytes from 4024 end at 4062.
        return cachedStrings[187] ?? DecodeString(187, 4024, 38);
    }

    public static string bQ()
    {
        // 4062 + 9 = 4071.
        return cachedStrings[188] ?? DecodeString(188, 4062, 9);
    }

    public static string bq()
    {
        // 62 bytes from 4071 end at 4133, the start of the 166-byte entry.
        return cachedStrings[189] ?? DecodeString(189, 4071, 62);
    }

    public static string bR()
    {
        // 166 bytes from 4133 end at 4299, which is the next entry's offset.
        return cachedStrings[190] ?? DecodeString(190, 4133, 166);
    }

    public static string br()
    {
        // 89 bytes from 4299 end at 4388.
        return cachedStrings[191] ?? DecodeString(191, 4299, 89);
    }

    public static string bS()
    {
        // 4388 + 33 = 4421.
        return cachedStrings[192] ?? DecodeString(192, 4388, 33);
    }

    public static string bs()
    {
        // This is a one-byte range at 4421, following 33 bytes from 4388.
        return cachedStrings[193] ?? DecodeString(193, 4421, 1);
    }

    public static string bT()
    {
        // 4422 + 28 = 4450.
        return cachedStrings[194] ?? DecodeString(194, 4422, 28);
    }

    public static string bt()
    {
        // 4450 + 34 = 4484.
        return cachedStrings[195] ?? DecodeString(195, 4450, 34);
    }

    public static string bU()
    {
        // 4484 + 11 = 4495.
        return cachedStrings[196] ?? DecodeString(196, 4484, 11);
    }

    public static string bu()
    {
        // 4495 + 6 = 4501.
        return cachedStrings[197] ?? DecodeString(197, 4495, 6);
    }

    public static string bV()
    {
        // 38 bytes from 4501 end at 4539.
        return cachedStrings[198] ?? DecodeString(198, 4501, 38);
    }

    public static string bv()
    {
        // 41 bytes from 4539 end at 4580.
        return cachedStrings[199] ?? DecodeString(199, 4539, 41);
    }

    public static string bW()
    {
        // 4580 + 7 = 4587.
        return cachedStrings[200] ?? DecodeString(200, 4580, 7);
    }

    public static string bw()
    {
        // 4587 + 5 = 4592, the start of the 169-byte entry.
        return cachedStrings[201] ?? DecodeString(201, 4587, 5);
    }

    public static string bX()
    {
        // 169 bytes from 4592 end at 4761. The following 113-byte entry then ends at 4874.
        return cachedStrings[202] ?? DecodeString(202, 4592, 169);
    }

    public static string bx()
    {
        // Slot 203 reads the 113 bytes that follow the 169-byte entry.
        return cachedStrings[203] ?? DecodeString(203, 4761, 113);
    }

    public static string bY()
    {
        // 4874 + 16 = 4890.
        return cachedStrings[204] ?? DecodeString(204, 4874, 16);
    }

    public static string by()
    {
        // 4890 + 19 = 4909.
        return cachedStrings[205] ?? DecodeString(205, 4890, 19);
    }

    public static string bZ()
    {
        // This is a one-byte range at 4909, and the next entry starts at 4910.
        return cachedStrings[206] ?? DecodeString(206, 4909, 1);
    }

    public static string bz()
    {
        // 4910 + 12 = 4922, the first of the four-byte run.
        return cachedStrings[207] ?? DecodeString(207, 4910, 12);
    }

    public static string CA()
    {
        // This begins a run of four-byte entries at 4922, 4926, 4930, 4934, 4938 and 4942. The run
        // breaks at 4946, where a five-byte entry moves the following offset to 4951.
        return cachedStrings[208] ?? DecodeString(208, 4922, 4);
    }

    public static string Ca()
    {
        return cachedStrings[209] ?? DecodeString(209, 4926, 4);
    }

    public static string CB()
    {
        return cachedStrings[210] ?? DecodeString(210, 4930, 4);
    }

    public static string Cb()
    {
        return cachedStrings[211] ?? DecodeString(211, 4934, 4);
    }

    public static string CC()
    {
        return cachedStrings[212] ?? DecodeString(212, 4938, 4);
    }

    public static string Cc()
    {
        return cachedStrings[213] ?? DecodeString(213, 4942, 4);
    }

    public static string CD()
    {
        return cachedStrings[214] ?? DecodeString(214, 4946, 5);
    }

    public static string Cd()
    {
        // After the five-byte break, Cd and CE read 4 bytes each, from 4951 and 4955, ending at
        // 4959.
        return cachedStrings[215] ?? DecodeString(215, 4951, 4);
    }

    public static string CE()
    {
        return cachedStrings[216] ?? DecodeString(216, 4955, 4);
    }

    public static string Ce()
    {
        // 4959 + 9 = 4968.
        return cachedStrings[217] ?? DecodeString(217, 4959, 9);
    }

    public static string CF()
    {
        // 4968 + 11 = 4979.
        return cachedStrings[218] ?? DecodeString(218, 4968, 11);
    }

    public static string Cf()
    {
        // This is a three-byte range, 4979 to 4981.
        return cachedStrings[219] ?? DecodeString(219, 4979, 3);
    }

    public static string CG()
    {
        // 4982 + 15 = 4997.
        return cachedStrings[220] ?? DecodeString(220, 4982, 15);
    }

    public static string Cg()
    {
        // 52 bytes from 4997 end at 5049.
        return cachedStrings[221] ?? DecodeString(221, 4997, 52);
    }

    public static string CH()
    {
        // 53 bytes from 5049 end at 5102.
        return cachedStrings[222] ?? DecodeString(222, 5049, 53);
    }

    public static string Ch()
    {
        return cachedStrings[223] ?? DecodeString(223, 5102, 52);
    }

    public static string CI()
    {
        // This is a one-byte range at 5154. The 52 bytes before it run from 5102 to 5153.
        return cachedStrings[224] ?? DecodeString(224, 5154, 1);
    }

    public static string Ci()
    {
        // 40 bytes from 5155 end at 5195.
        return cachedStrings[225] ?? DecodeString(225, 5155, 40);
    }

    public static string CJ()
    {
        // 5195 + 32 = 5227.
        return cachedStrings[226] ?? DecodeString(226, 5195, 32);
    }

    public static string Cj()
    {
        // 5227 + 26 = 5253.
        return cachedStrings[227] ?? DecodeString(227, 5227, 26);
    }

    public static string CK()
    {
        // CK and Ck read 38 bytes each, from 5253 and 5291, ending at 5329.
        return cachedStrings[228] ?? DecodeString(228, 5253, 38);
    }

    public static string Ck()
    {
        return cachedStrings[229] ?? DecodeString(229, 5291, 38);
    }

    public static string CL()
    {
        // 41 bytes from 5329 end at 5370.
        return cachedStrings[230] ?? DecodeString(230, 5329, 41);
    }

    public static string Cl()
    {
        // This is a two-byte range at 5370 and 5371, so CM starts at 5372.
        return cachedStrings[231] ?? DecodeString(231, 5370, 2);
    }

    public static string CM()
    {
        // 49 bytes from 5372 end at 5421.
        return cachedStrings[232] ?? DecodeString(232, 5372, 49);
    }

    public static string Cm()
    {
        // 59 bytes from 5421 end at 5480.
        return cachedStrings[233] ?? DecodeString(233, 5421, 59);
    }

    public static string CN()
    {
        // 73 bytes from 5480 end at 5553.
        return cachedStrings[234] ?? DecodeString(234, 5480, 73);
    }

    public static string Cn()
    {
        // 44 bytes from 5553 end at 5597.
        return cachedStrings[235] ?? DecodeString(235, 5553, 44);
    }

    public static string CO()
    {
        // 50 bytes from 5597 end at 5647.
        return cachedStrings[236] ?? DecodeString(236, 5597, 50);
    }

    public static string Co()
    {
        // 41 bytes from 5647 end at 5688.
        return cachedStrings[237] ?? DecodeString(237, 5647, 41);
    }

    public static string CP()
    {
        // 43 bytes from 5688 end at 5731.
        return cachedStrings[238] ?? DecodeString(238, 5688, 43);
    }

    public static string Cp()
    {
        // 48 bytes from 5731 end at 5779.
        return cachedStrings[239] ?? DecodeString(239, 5731, 48);
    }

    public static string CQ()
    {
        // CQ and Cq read 15 bytes each, from 5779 and 5794, ending at 5809.
        return cachedStrings[240] ?? DecodeString(240, 5779, 15);
    }

    public static string Cq()
    {
        return cachedStrings[241] ?? DecodeString(241, 5794, 15);
    }

    public static string CR()
    {
        // 5809 + 8 = 5817.
        return cachedStrings[242] ?? DecodeString(242, 5809, 8);
    }

    public static string Cr()
    {
        // 5817 + 17 = 5834.
        return cachedStrings[243] ?? DecodeString(243, 5817, 17);
    }

    public static string CS()
    {
        // 5834 + 9 = 5843.
        return cachedStrings[244] ?? DecodeString(244, 5834, 9);
    }

    public static string Cs()
    {
        // 5843 + 17 = 5860.
        return cachedStrings[245] ?? DecodeString(245, 5843, 17);
    }

    public static string CT()
    {
        // 5860 + 4 = 5864.
        return cachedStrings[246] ?? DecodeString(246, 5860, 4);
    }

    public static string Ct()
    {
        // Ct and CU read 5 bytes each, from 5864 and 5869, ending at 5874.
        return cachedStrings[247] ?? DecodeString(247, 5864, 5);
    }

    public static string CU()
    {
        return cachedStrings[248] ?? DecodeString(248, 5869, 5);
    }

    public static string Cu()
    {
        // Cu and CV read 33 bytes each, from 5874 and 5907, ending at 5940.
        return cachedStrings[249] ?? DecodeString(249, 5874, 33);
    }

    public static string CV()
    {
        return cachedStrings[250] ?? DecodeString(250, 5907, 33);
    }

    public static string Cv()
    {
        // 5940 + 19 = 5959.
        return cachedStrings[251] ?? DecodeString(251, 5940, 19);
    }

    public static string CW()
    {
        // 59 bytes from 5959 end at 6018.
        return cachedStrings[252] ?? DecodeString(252, 5959, 59);
    }

    public static string Cw()
    {
        // 92 bytes from 6018 end at 6110.
        return cachedStrings[253] ?? DecodeString(253, 6018, 92);
    }

    public static string CX()
    {
        // 6110 + 32 = 6142.
        return cachedStrings[254] ?? DecodeString(254, 6110, 32);
    }

    public static string Cx()
    {
        // 6142 + 20 = 6162.
        return cachedStrings[255] ?? DecodeString(255, 6142, 20);
    }

    public static string CY()
    {
        // 51 bytes from 6162 end at 6213.
        return cachedStrings[256] ?? DecodeString(256, 6162, 51);
    }

    public static string Cy()
    {
        // 6213 + 6 = 6219.
        return cachedStrings[257] ?? DecodeString(257, 6213, 6);
    }

    public static string CZ()
    {
        // 62 bytes from 6219 end at 6281.
        return cachedStrings[258] ?? DecodeString(258, 6219, 62);
    }

    public static string Cz()
    {
        // 55 bytes from 6281 end at 6336.
        return cachedStrings[259] ?? DecodeString(259, 6281, 55);
    }

    public static string cA()
    {
        // 6336 + 34 = 6370.
        return cachedStrings[260] ?? DecodeString(260, 6336, 34);
    }

    public static string ca()
    {
        // 6370 + 14 = 6384.
        return cachedStrings[261] ?? DecodeString(261, 6370, 14);
    }

    public static string cB()
    {
        // 41 bytes from 6384 end at 6425, the one-byte entry.
        return cachedStrings[262] ?? DecodeString(262, 6384, 41);
    }

    public static string cb()
    {
        // This is a one-byte range at 6425, following 41 bytes from 6384.
        return cachedStrings[263] ?? DecodeString(263, 6425, 1);
    }

    public static string cC()
    {
        // 6426 + 4 = 6430.
        return cachedStrings[264] ?? DecodeString(264, 6426, 4);
    }

    public static string cc()
    {
        // 6430 + 15 = 6445.
        return cachedStrings[265] ?? DecodeString(265, 6430, 15);
    }

    public static string cD()
    {
        // This is a three-byte range, 6445 to 6447.
        return cachedStrings[266] ?? DecodeString(266, 6445, 3);
    }

    public static string cd()
    {
        // 6448 + 13 = 6461.
        return cachedStrings[267] ?? DecodeString(267, 6448, 13);
    }

    public static string cE()
    {
        // 6461 + 17 = 6478.
        return cachedStrings[268] ?? DecodeString(268, 6461, 17);
    }

    public static string ce()
    {
        // 6478 + 16 = 6494.
        return cachedStrings[269] ?? DecodeString(269, 6478, 16);
    }

    public static string cF()
    {
        // 6494 + 15 = 6509.
        return cachedStrings[270] ?? DecodeString(270, 6494, 15);
    }

    public static string cf()
    {
        // 6509 + 17 = 6526.
        return cachedStrings[271] ?? DecodeString(271, 6509, 17);
    }

    public static string cG()
    {
        // 6526 + 16 = 6542.
        return cachedStrings[272] ?? DecodeString(272, 6526, 16);
    }

    public static string cg()
    {
        // 6542 + 17 = 6559.
        return cachedStrings[273] ?? DecodeString(273, 6542, 17);
    }

    public static string cH()
    {
        // 6559 + 7 = 6566.
        return cachedStrings[274] ?? DecodeString(274, 6559, 7);
    }

    public static string ch()
    {
        // 6566 + 9 = 6575.
        return cachedStrings[275] ?? DecodeString(275, 6566, 9);
    }

    public static string cI()
    {
        // cI and ci read 16 bytes each, from 6575 and 6591, ending at 6607.
        return cachedStrings[276] ?? DecodeString(276, 6575, 16);
    }

    public static string ci()
    {
        return cachedStrings[277] ?? DecodeString(277, 6591, 16);
    }

    public static string cJ()
    {
        // 6607 + 14 = 6621.
        return cachedStrings[278] ?? DecodeString(278, 6607, 14);
    }

    public static string cj()
    {
        // 6621 + 12 = 6633.
        return cachedStrings[279] ?? DecodeString(279, 6621, 12);
    }

    public static string cK()
    {
        // cK and ck read 11 bytes each, from 6633 and 6644, ending at 6655.
        return cachedStrings[280] ?? DecodeString(280, 6633, 11);
    }

    public static string ck()
    {
        return cachedStrings[281] ?? DecodeString(281, 6644, 11);
    }

    public static string cL()
    {
        // 6655 + 9 = 6664.
        return cachedStrings[282] ?? DecodeString(282, 6655, 9);
    }

    public static string cl()
    {
        // 6664 + 12 = 6676.
        return cachedStrings[283] ?? DecodeString(283, 6664, 12);
    }

    public static string cM()
    {
        // 6676 + 5 = 6681.
        return cachedStrings[284] ?? DecodeString(284, 6676, 5);
    }

    public static string cm()
    {
        // cm and cN read 11 bytes each, from 6681 and 6692, ending at 6703.
        return cachedStrings[285] ?? DecodeString(285, 6681, 11);
    }

    public static string cN()
    {
        return cachedStrings[286] ?? DecodeString(286, 6692, 11);
    }

    public static string cn()
    {
        // 6703 + 14 = 6717.
        return cachedStrings[287] ?? DecodeString(287, 6703, 14);
    }

    public static string cO()
    {
        // 6717 + 11 = 6728.
        return cachedStrings[288] ?? DecodeString(288, 6717, 11);
    }

    public static string co()
    {
        // 6728 + 15 = 6743.
        return cachedStrings[289] ?? DecodeString(289, 6728, 15);
    }

    public static string cP()
    {
        // 6743 + 11 = 6754.
        return cachedStrings[290] ?? DecodeString(290, 6743, 11);
    }

    public static string cp()
    {
        // 6754 + 14 = 6768.
        return cachedStrings[291] ?? DecodeString(291, 6754, 14);
    }

    public static string cQ()
    {
        // 6768 + 12 = 6780.
        return cachedStrings[292] ?? DecodeString(292, 6768, 12);
    }

    public static string cq()
    {
        // 6780 + 13 = 6793.
        return cachedStrings[293] ?? DecodeString(293, 6780, 13);
    }

    public static string cR()
    {
        // 6793 + 16 = 6809.
        return cachedStrings[294] ?? DecodeString(294, 6793, 16);
    }

    public static string cr()
    {
        // 6809 + 17 = 6826.
        return cachedStrings[295] ?? DecodeString(295, 6809, 17);
    }

    public static string cS()
    {
        // 6826 + 12 = 6838.
        return cachedStrings[296] ?? DecodeString(296, 6826, 12);
    }

    public static string cs()
    {
        // 6838 + 15 = 6853.
        return cachedStrings[297] ?? DecodeString(297, 6838, 15);
    }

    public static string cT()
    {
        // 6853 + 8 = 6861.
        return cachedStrings[298] ?? DecodeString(298, 6853, 8);
    }

    public static string ct()
    {
        // 6861 + 9 = 6870.
        return cachedStrings[299] ?? DecodeString(299, 6861, 9);
    }

    public static string cU()
    {
        // cU and cu read 6 bytes each, from 6870 and 6876, ending at 6882.
        return cachedStrings[300] ?? DecodeString(300, 6870, 6);
    }

    public static string cu()
    {
        return cachedStrings[301] ?? DecodeString(301, 6876, 6);
    }

    public static string cV()
    {
        // 6882 + 9 = 6891.
        return cachedStrings[302] ?? DecodeString(302, 6882, 9);
    }

    public static string cv()
    {
        // cv and cW read 13 bytes each, from 6891 and 6904, ending at 6917.
        return cachedStrings[303] ?? DecodeString(303, 6891, 13);
    }

    public static string cW()
    {
        return cachedStrings[304] ?? DecodeString(304, 6904, 13);
    }

    public static string cw()
    {
        // 6917 + 7 = 6924.
        return cachedStrings[305] ?? DecodeString(305, 6917, 7);
    }

    public static string cX()
    {
        // 6924 + 10 = 6934.
        return cachedStrings[306] ?? DecodeString(306, 6924, 10);
    }

    public static string cx()
    {
        // 6934 + 11 = 6945.
        return cachedStrings[307] ?? DecodeString(307, 6934, 11);
    }

    public static string cY()
    {
        // 6945 + 16 = 6961.
        return cachedStrings[308] ?? DecodeString(308, 6945, 16);
    }

    public static string cy()
    {
        // 6961 + 14 = 6975.
        return cachedStrings[309] ?? DecodeString(309, 6961, 14);
    }

    public static string cZ()
    {
        // 6975 + 12 = 6987.
        return cachedStrings[310] ?? DecodeString(310, 6975, 12);
    }

    public static string cz()
    {
        // 6987 + 7 = 6994, the first offset of the names beginning with D.
        return cachedStrings[311] ?? DecodeString(311, 6987, 7);
    }

    public static string DA()
    {
        // 6994 + 9 = 7003.
        return cachedStrings[312] ?? DecodeString(312, 6994, 9);
    }

    public static string Da()
    {
        // 7003 + 14 = 7017.
        return cachedStrings[313] ?? DecodeString(313, 7003, 14);
    }

    public static string DB()
    {
        // 7017 + 15 = 7032.
        return cachedStrings[314] ?? DecodeString(314, 7017, 15);
    }

    public static string Db()
    {
        // 7032 + 13 = 7045.
        return cachedStrings[315] ?? DecodeString(315, 7032, 13);
    }

    public static string DC()
    {
        // 7045 + 16 = 7061.
        return cachedStrings[316] ?? DecodeString(316, 7045, 16);
    }

    public static string Dc()
    {
        // 7061 + 9 = 7070.
        return cachedStrings[317] ?? DecodeString(317, 7061, 9);
    }

    public static string DD()
    {
        // 7070 + 6 = 7076.
        return cachedStrings[318] ?? DecodeString(318, 7070, 6);
    }

    public static string Dd()
    {
        // 7076 + 10 = 7086.
        return cachedStrings[319] ?? DecodeString(319, 7076, 10);
    }

    public static string DE()
    {
        // 7086 + 11 = 7097.
        return cachedStrings[320] ?? DecodeString(320, 7086, 11);
    }

    public static string De()
    {
        // 7097 + 9 = 7106.
        return cachedStrings[321] ?? DecodeString(321, 7097, 9);
    }

    public static string DF()
    {
        // 7106 + 13 = 7119.
        return cachedStrings[322] ?? DecodeString(322, 7106, 13);
    }

    public static string Df()
    {
        // 7119 + 7 = 7126.
        return cachedStrings[323] ?? DecodeString(323, 7119, 7);
    }

    public static string DG()
    {
        // 7126 + 13 = 7139.
        return cachedStrings[324] ?? DecodeString(324, 7126, 13);
    }

    public static string Dg()
    {
        // 7139 + 12 = 7151.
        return cachedStrings[325] ?? DecodeString(325, 7139, 12);
    }

    public static string DH()
    {
        // 7151 + 20 = 7171.
        return cachedStrings[326] ?? DecodeString(326, 7151, 20);
    }

    public static string Dh()
    {
        // 7171 + 9 = 7180.
        return cachedStrings[327] ?? DecodeString(327, 7171, 9);
    }

    public static string DI()
    {
        // 7180 + 14 = 7194.
        return cachedStrings[328] ?? DecodeString(328, 7180, 14);
    }

    public static string Di()
    {
        // 7194 + 12 = 7206.
        return cachedStrings[329] ?? DecodeString(329, 7194, 12);
    }

    public static string DJ()
    {
        // 7206 + 22 = 7228.
        return cachedStrings[330] ?? DecodeString(330, 7206, 22);
    }

    public static string Dj()
    {
        // 7228 + 13 = 7241.
        return cachedStrings[331] ?? DecodeString(331, 7228, 13);
    }

    public static string DK()
    {
        // DK and Dk read 20 bytes each, from 7241 and 7261, ending at 7281.
        return cachedStrings[332] ?? DecodeString(332, 7241, 20);
    }

    public static string Dk()
    {
        return cachedStrings[333] ?? DecodeString(333, 7261, 20);
    }

    public static string DL()
    {
        // 7281 + 19 = 7300.
        return cachedStrings[334] ?? DecodeString(334, 7281, 19);
    }

    public static string Dl()
    {
        // 7300 + 18 = 7318.
        return cachedStrings[335] ?? DecodeString(335, 7300, 18);
    }

    public static string DM()
    {
        // DM and Dm read 23 bytes each, from 7318 and 7341, ending at 7364.
        return cachedStrings[336] ?? DecodeString(336, 7318, 23);
    }

    public static string Dm()
    {
        return cachedStrings[337] ?? DecodeString(337, 7341, 23);
    }

    public static string DN()
    {
        // 7364 + 14 = 7378.
        return cachedStrings[338] ?? DecodeString(338, 7364, 14);
    }

    public static string Dn()
    {
        // 7378 + 11 = 7389.
        return cachedStrings[339] ?? DecodeString(339, 7378, 11);
    }

    public static string DO()
    {
        // 7389 + 14 = 7403. The name DO differs from Do only by case, and neither clashes with the
        // keyword do.
        return cachedStrings[340] ?? DecodeString(340, 7389, 14);
    }

    public static string Do()
    {
        // 7403 + 15 = 7418.
        return cachedStrings[341] ?? DecodeString(341, 7403, 15);
    }

    public static string DP()
    {
        // 7418 + 17 = 7435.
        return cachedStrings[342] ?? DecodeString(342, 7418, 17);
    }

    public static string Dp()
    {
        // 7435 + 15 = 7450.
        return cachedStrings[343] ?? DecodeString(343, 7435, 15);
    }

    public static string DQ()
    {
        // 7450 + 9 = 7459.
        return cachedStrings[344] ?? DecodeString(344, 7450, 9);
    }

    public static string Dq()
    {
        // 7459 + 17 = 7476.
        return cachedStrings[345] ?? DecodeString(345, 7459, 17);
    }

    public static string DR()
    {
        // 7476 + 18 = 7494.
        return cachedStrings[346] ?? DecodeString(346, 7476, 18);
    }

    public static string Dr()
    {
        // 7494 + 21 = 7515.
        return cachedStrings[347] ?? DecodeString(347, 7494, 21);
    }

    public static string DS()
    {
        // 7515 + 18 = 7533.
        return cachedStrings[348] ?? DecodeString(348, 7515, 18);
    }

    public static string Ds()
    {
        // 7533 + 19 = 7552.
        return cachedStrings[349] ?? DecodeString(349, 7533, 19);
    }

    public static string DT()
    {
        // 7552 + 7 = 7559.
        return cachedStrings[350] ?? DecodeString(350, 7552, 7);
    }

    public static string Dt()
    {
        // 7559 + 10 = 7569.
        return cachedStrings[351] ?? DecodeString(351, 7559, 10);
    }

    public static string DU()
    {
        // DU and Du read 8 bytes each, from 7569 and 7577, ending at 7585.
        return cachedStrings[352] ?? DecodeString(352, 7569, 8);
    }

    public static string Du()
    {
        return cachedStrings[353] ?? DecodeString(353, 7577, 8);
    }

    public static string DV()
    {
        // 7585 + 12 = 7597.
        return cachedStrings[354] ?? DecodeString(354, 7585, 12);
    }

    public static string Dv()
    {
        // 7597 + 13 = 7610.
        return cachedStrings[355] ?? DecodeString(355, 7597, 13);
    }

    public static string DW()
    {
        // 7610 + 15 = 7625.
        return cachedStrings[356] ?? DecodeString(356, 7610, 15);
    }

    public static string Dw()
    {
        // 7625 + 17 = 7642.
        return cachedStrings[357] ?? DecodeString(357, 7625, 17);
    }

    public static string DX()
    {
        // 7642 + 19 = 7661.
        return cachedStrings[358] ?? DecodeString(358, 7642, 19);
    }

    public static string Dx()
    {
        // 7661 + 8 = 7669.
        return cachedStrings[359] ?? DecodeString(359, 7661, 8);
    }

    public static string DY()
    {
        // 7669 + 11 = 7680.
        return cachedStrings[360] ?? DecodeString(360, 7669, 11);
    }

    public static string Dy()
    {
        // 7680 + 10 = 7690.
        return cachedStrings[361] ?? DecodeString(361, 7680, 10);
    }

    public static string DZ()
    {
        // 7690 + 11 = 7701.
        return cachedStrings[362] ?? DecodeString(362, 7690, 11);
    }

    public static string Dz()
    {
        // 7701 + 12 = 7713.
        return cachedStrings[363] ?? DecodeString(363, 7701, 12);
    }

    public static string dA()
    {
        // This begins five 12-byte entries at 7713, 7725, 7737, 7749 and 7761, which end at 7773.
        return cachedStrings[364] ?? DecodeString(364, 7713, 12);
    }

    public static string da()
    {
        return cachedStrings[365] ?? DecodeString(365, 7725, 12);
    }

    public static string dB()
    {
        return cachedStrings[366] ?? DecodeString(366, 7737, 12);
    }

    public static string db()
    {
        return cachedStrings[367] ?? DecodeString(367, 7749, 12);
    }

    public static string dC()
    {
        return cachedStrings[368] ?? DecodeString(368, 7761, 12);
    }

    public static string dc()
    {
        // 7773 + 13 = 7786.
        return cachedStrings[369] ?? DecodeString(369, 7773, 13);
    }

    public static string dD()
    {
        // 7786 + 9 = 7795.
        return cachedStrings[370] ?? DecodeString(370, 7786, 9);
    }

    public static string dd()
    {
        // dd and dE read 15 bytes each, from 7795 and 7810, ending at 7825.
        return cachedStrings[371] ?? DecodeString(371, 7795, 15);
    }

    public static string dE()
    {
        return cachedStrings[372] ?? DecodeString(372, 7810, 15);
    }

    public static string de()
    {
        // 7825 + 9 = 7834.
        return cachedStrings[373] ?? DecodeString(373, 7825, 9);
    }

    public static string dF()
    {
        // 7834 + 14 = 7848, the offset of the last entry.
        return cachedStrings[374] ?? DecodeString(374, 7834, 14);
    }

    public static string df()
    {
        // This is the last entry, index 375, reading 7848 through 7860. A new entry would take
        // index 376 and offset 7861. Both cachedStrings and encodedData would need to grow to
        // match, or the new accessor would throw on first use.
        return cachedStrings[375] ?? DecodeString(375, 7848, 13);
    }

}
