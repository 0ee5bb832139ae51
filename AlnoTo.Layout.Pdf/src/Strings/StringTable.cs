/*
 * Serves 355 fixed text fragments through parameterless static accessors, all reading one shared
 * UTF-8 byte buffer and one shared string cache. Each accessor passes its own slot number, offset
 * and byte count. On a cache hit it returns the stored string; on a miss it calls aoz, which
 * decodes the slice, writes the result into the cache and returns it. The accessors never call
 * each other, so they can be used in any order, and once a decode succeeds, later calls reuse the
 * stored string. Because the slices are packed end to end in slot order, the sequence of lengths
 * alone fixes every offset.
 */
using System.Runtime.InteropServices;

namespace AlnoTo.Layout.Pdf.Strings
{
    [StructLayout(LayoutKind.Auto, CharSet = CharSet.Auto)]
    internal partial class StringTable
    {
        /// <summary>
        /// Holds every fragment back to back as UTF-8 bytes. The accessors read fixed slices, and
        /// the last one ends at byte 7143 (DV reads 4 bytes from 7139), so this array must be
        /// assigned and at least 7143 bytes long before any accessor runs. A shorter array makes
        /// the affected call throw ArgumentOutOfRangeException from GetString, and a null one makes
        /// it throw ArgumentNullException.
        /// </summary>
        internal static byte[] aox;
        /// <summary>
        /// Cache with one slot per accessor, numbered 0 to 354, so it needs at least 355 entries. A
        /// null slot means the fragment has not been decoded yet. The array itself must be assigned
        /// before the first call, or every accessor throws NullReferenceException on its first
        /// read.
        /// </summary>
        internal static string[] aoy;

        /// <summary>
        /// Decodes length bytes of aox starting at offset, stores the string in slot index and
        /// returns it. The length counts bytes, not characters, so a slice holding multi-byte UTF-8
        /// sequences yields a shorter string. Bytes that are not valid UTF-8 come back as U+FFFD,
        /// because Encoding.UTF8 replaces bad input rather than throwing. No lock is taken: two
        /// threads that find the same slot empty may both decode it, and since both read the same
        /// bytes they store equal strings. Reference stores are atomic, so a reader sees either
        /// null or a complete string, never a torn value.
        /// </summary>
        private static string aoz(int index, int offset, int length)
        {
            // Holding the result in a local lets the method return exactly what it decoded.
            // Reading aoy[index] back after the store could instead pick up a string that another
            // thread wrote into the same slot in the meantime, which would be equal but a
            // different instance.
            string value;

            // The decode runs before the store. If GetString throws, the slot stays null and the
            // next call retries instead of caching a partial value.
            value = System.Text.Encoding.UTF8.GetString(aox, offset, length);
            // The index is not checked here. Each accessor reads aoy at the same index before
            // calling, so a cache array shorter than the slot number throws
            // IndexOutOfRangeException in the accessor, before any bytes are decoded.
            aoy[index] = value;

            // After the first call, this same instance is returned from the cache. Sharing it is
            // harmless because strings are immutable.
            return value;
        }

        /// <summary>
        /// A sits at slot 0 and offset 0, which anchors the packing: any accessor's offset equals
        /// the sum of the lengths of all lower slots. For example, DV's offset 7139 is the total of
        /// slots 0 to 353, and adding DV's 4 bytes gives the 7143 that aox must hold.
        /// </summary>
        public static string A()
        {
            // Every accessor follows this pattern: return the cached slot, otherwise decode the
            // slot's own byte range. Slot 0 covers bytes 0 to 3. The slot number and the byte
            // range are fixed per accessor and must not be shared with another accessor, or two
            // names would return each other's text.
            return aoy[0] ?? aoz(0, 0, 4);
        }

        /// <summary>
        /// Slot and name advance together in this order: the uppercase letter, then the lowercase
        /// of the same letter. A and a are slots 0 and 1, and B and b are 2 and 3, so the
        /// single-letter names end with z at slot 51.
        /// </summary>
        public static string a()
        {
            // The slices are packed with no gaps: each offset equals the previous offset plus the
            // previous length. Here 0 + 4 = 4, and this slice ends where B's begins, at 4 + 17 =
            // 21. Changing one length means shifting every later offset by the same amount and
            // rebuilding aox to match.
            return aoy[1] ?? aoz(1, 4, 17);
        }

        /// <summary>
        /// B's 3 bytes run from 21 to 23, so b starts at 24. If the bytes are valid UTF-8, a 3-byte
        /// slice may decode to one, two or three characters, depending on how many bytes each
        /// sequence uses.
        /// </summary>
        public static string B()
        {
            return aoy[2] ?? aoz(2, 21, 3);
        }

        public static string b()
        {
            return aoy[3] ?? aoz(3, 24, 8);
        }

        public static string C()
        {
            // C and D both take 18 bytes but are not adjacent. c's 20 bytes sit between them, from
            // 50 to 69.
            return aoy[4] ?? aoz(4, 32, 18);
        }

        public static string c()
        {
            return aoy[5] ?? aoz(5, 50, 20);
        }

        public static string D()
        {
            return aoy[6] ?? aoz(6, 70, 18);
        }

        public static string d()
        {
            return aoy[7] ?? aoz(7, 88, 14);
        }

        public static string E()
        {
            // E starts at 88 + 14 = 102, the end of d, and its 13 bytes end at 114, so e begins at
            // 115.
            return aoy[8] ?? aoz(8, 102, 13);
        }

        public static string e()
        {
            return aoy[9] ?? aoz(9, 115, 19);
        }

        public static string F()
        {
            return aoy[10] ?? aoz(10, 134, 12);
        }

        public static string f()
        {
            return aoy[11] ?? aoz(11, 146, 11);
        }

        public static string G()
        {
            return aoy[12] ?? aoz(12, 157, 14);
        }

        public static string g()
        {
            return aoy[13] ?? aoz(13, 171, 6);
        }

        public static string H()
        {
            // g and H are both 6 bytes long, so their offsets 171 and 177 differ by exactly 6.
            // Because the slices are contiguous, two slots never share bytes even when their
            // lengths match.
            return aoy[14] ?? aoz(14, 177, 6);
        }

        public static string h()
        {
            return aoy[15] ?? aoz(15, 183, 10);
        }

        public static string I()
        {
            return aoy[16] ?? aoz(16, 193, 11);
        }

        public static string i()
        {
            // i reads bytes 204 to 206. If a multi-byte UTF-8 sequence is cut off at the end of
            // the slice, the decoder emits U+FFFD for the incomplete part rather than reading into
            // J's bytes.
            return aoy[17] ?? aoz(17, 204, 3);
        }

        public static string J()
        {
            return aoy[18] ?? aoz(18, 207, 16);
        }

        public static string j()
        {
            return aoy[19] ?? aoz(19, 223, 4);
        }

        public static string K()
        {
            return aoy[20] ?? aoz(20, 227, 7);
        }

        public static string k()
        {
            return aoy[21] ?? aoz(21, 234, 7);
        }

        public static string L()
        {
            return aoy[22] ?? aoz(22, 241, 3);
        }

        public static string l()
        {
            return aoy[23] ?? aoz(23, 244, 6);
        }

        /// <summary>
        /// From J (slot 18) to o (slot 29), the slices are between 3 and 8 bytes, except J at 16.
        /// After the first call, a short fragment and a long one cost the same, because a cache hit
        /// only reads the cache array.
        /// </summary>
        public static string M()
        {
            return aoy[24] ?? aoz(24, 250, 4);
        }

        public static string m()
        {
            return aoy[25] ?? aoz(25, 254, 3);
        }

        public static string N()
        {
            return aoy[26] ?? aoz(26, 257, 6);
        }

        public static string n()
        {
            return aoy[27] ?? aoz(27, 263, 4);
        }

        public static string O()
        {
            return aoy[28] ?? aoz(28, 267, 8);
        }

        public static string o()
        {
            return aoy[29] ?? aoz(29, 275, 4);
        }

        public static string P()
        {
            return aoy[30] ?? aoz(30, 279, 13);
        }

        public static string p()
        {
            return aoy[31] ?? aoz(31, 292, 7);
        }

        public static string Q()
        {
            return aoy[32] ?? aoz(32, 299, 11);
        }

        public static string q()
        {
            return aoy[33] ?? aoz(33, 310, 17);
        }

        public static string R()
        {
            // R's 15 bytes run from 327 to 341, and r picks up at 342.
            return aoy[34] ?? aoz(34, 327, 15);
        }

        public static string r()
        {
            return aoy[35] ?? aoz(35, 342, 11);
        }

        public static string S()
        {
            return aoy[36] ?? aoz(36, 353, 13);
        }

        public static string s()
        {
            return aoy[37] ?? aoz(37, 366, 13);
        }

        public static string T()
        {
            // S, s, T and t are 13, 13, 14 and 13 bytes, so T starts at 353 + 13 + 13 = 379.
            return aoy[38] ?? aoz(38, 379, 14);
        }

        public static string t()
        {
            return aoy[39] ?? aoz(39, 393, 13);
        }

        public static string U()
        {
            // U and u both read 103 bytes, at 406 and 509, and 406 + 103 = 509 shows they are back
            // to back. A slice this size is normally decoded once and then served from the cache.
            return aoy[40] ?? aoz(40, 406, 103);
        }

        public static string u()
        {
            return aoy[41] ?? aoz(41, 509, 103);
        }

        public static string V()
        {
            // V's 153 bytes end at 765, where v starts. A change to V's length would move v and
            // every later offset, including W at 867.
            return aoy[42] ?? aoz(42, 612, 153);
        }

        public static string v()
        {
            return aoy[43] ?? aoz(43, 765, 102);
        }

        public static string W()
        {
            // W occupies 867 to 1006. The next slice, w, is the 288-byte one, so together W and w
            // span 428 bytes, from 867 to 1294.
            return aoy[44] ?? aoz(44, 867, 140);
        }

        public static string w()
        {
            // At 288 bytes this is one of the two longest slices after BE. It ends at 1007 + 288 =
            // 1295, which is exactly where X starts.
            return aoy[45] ?? aoz(45, 1007, 288);
        }

        public static string X()
        {
            // X starts exactly where w ends and reads 157 bytes, so x begins at 1295 + 157 = 1452.
            return aoy[46] ?? aoz(46, 1295, 157);
        }

        public static string x()
        {
            return aoy[47] ?? aoz(47, 1452, 8);
        }

        public static string Y()
        {
            return aoy[48] ?? aoz(48, 1460, 47);
        }

        public static string y()
        {
            // y reads 2 bytes, at 1507 and 1508. A two-byte UTF-8 sequence there would yield one
            // character, and two ASCII bytes would yield two.
            return aoy[49] ?? aoz(49, 1507, 2);
        }

        public static string Z()
        {
            return aoy[50] ?? aoz(50, 1509, 25);
        }

        public static string z()
        {
            // z is a single byte at 1534 and is the last one-letter name. The two-letter names
            // pick up at the next byte, 1535, with aA.
            return aoy[51] ?? aoz(51, 1534, 1);
        }

        /// <summary>
        /// After z (slot 51), the names continue with two letters: aA, aa, aB, ab through az, then
        /// BA, Ba through bz, then CA through cz, then DA onward. A name's position in that
        /// sequence is its slot number, so aA is 52 and aa is 53.
        /// </summary>
        public static string aA()
        {
            return aoy[52] ?? aoz(52, 1535, 5);
        }

        public static string aa()
        {
            // aa follows aA's 5 bytes, so it starts at 1535 + 5 = 1540. The two-letter names keep
            // the same rule as the single letters, and each slot reads only its own range.
            return aoy[53] ?? aoz(53, 1540, 9);
        }

        public static string aB()
        {
            return aoy[54] ?? aoz(54, 1549, 5);
        }

        public static string ab()
        {
            return aoy[55] ?? aoz(55, 1554, 8);
        }

        public static string aC()
        {
            return aoy[56] ?? aoz(56, 1562, 32);
        }

        public static string ac()
        {
            return aoy[57] ?? aoz(57, 1594, 21);
        }

        public static string aD()
        {
            return aoy[58] ?? aoz(58, 1615, 17);
        }

        public static string ad()
        {
            return aoy[59] ?? aoz(59, 1632, 27);
        }

        public static string aE()
        {
            // aE reads only byte 1659, between ad's 27 bytes, which end at 1658, and ae, which
            // starts at 1660.
            return aoy[60] ?? aoz(60, 1659, 1);
        }

        public static string ae()
        {
            return aoy[61] ?? aoz(61, 1660, 26);
        }

        public static string aF()
        {
            return aoy[62] ?? aoz(62, 1686, 9);
        }

        public static string af()
        {
            return aoy[63] ?? aoz(63, 1695, 5);
        }

        public static string aG()
        {
            return aoy[64] ?? aoz(64, 1700, 6);
        }

        public static string ag()
        {
            return aoy[65] ?? aoz(65, 1706, 4);
        }

        public static string aH()
        {
            return aoy[66] ?? aoz(66, 1710, 3);
        }

        public static string ah()
        {
            return aoy[67] ?? aoz(67, 1713, 4);
        }

        public static string aI()
        {
            return aoy[68] ?? aoz(68, 1717, 4);
        }

        public static string ai()
        {
            return aoy[69] ?? aoz(69, 1721, 5);
        }

        public static string aJ()
        {
            return aoy[70] ?? aoz(70, 1726, 4);
        }

        public static string aj()
        {
            return aoy[71] ?? aoz(71, 1730, 5);
        }

        public static string aK()
        {
            return aoy[72] ?? aoz(72, 1735, 19);
        }

        public static string ak()
        {
            // ak is much longer than its neighbours: 108 bytes from 1754 to 1861, between aK's 19
            // and aL's 8.
            return aoy[73] ?? aoz(73, 1754, 108);
        }

        public static string aL()
        {
            return aoy[74] ?? aoz(74, 1862, 8);
        }

        public static string al()
        {
            return aoy[75] ?? aoz(75, 1870, 11);
        }

        public static string aM()
        {
            // aM, am and aN read 57, 63 and 72 bytes, one after another from 1881 to 2072.
            return aoy[76] ?? aoz(76, 1881, 57);
        }

        public static string am()
        {
            return aoy[77] ?? aoz(77, 1938, 63);
        }

        public static string aN()
        {
            return aoy[78] ?? aoz(78, 2001, 72);
        }

        public static string an()
        {
            return aoy[79] ?? aoz(79, 2073, 13);
        }

        public static string aO()
        {
            return aoy[80] ?? aoz(80, 2086, 7);
        }

        public static string ao()
        {
            // ao reads 33 bytes starting at 2093 = 2086 + 7, the end of aO's slice.
            return aoy[81] ?? aoz(81, 2093, 33);
        }

        public static string aP()
        {
            return aoy[82] ?? aoz(82, 2126, 20);
        }

        public static string ap()
        {
            return aoy[83] ?? aoz(83, 2146, 7);
        }

        public static string aQ()
        {
            return aoy[84] ?? aoz(84, 2153, 27);
        }

        public static string aq()
        {
            return aoy[85] ?? aoz(85, 2180, 16);
        }

        public static string aR()
        {
            return aoy[86] ?? aoz(86, 2196, 12);
        }

        public static string ar()
        {
            return aoy[87] ?? aoz(87, 2208, 20);
        }

        public static string aS()
        {
            return aoy[88] ?? aoz(88, 2228, 12);
        }

        /// <summary>
        /// The @ prefix is required because "as" is a C# keyword. The method is called as "as" and
        /// it reads slot 89, bytes 2240 to 2264.
        /// </summary>
        public static string @as()
        {
            return aoy[89] ?? aoz(89, 2240, 25);
        }

        public static string aT()
        {
            // aT resumes right after the 25 bytes read by as, at 2240 + 25 = 2265.
            return aoy[90] ?? aoz(90, 2265, 13);
        }

        public static string at()
        {
            return aoy[91] ?? aoz(91, 2278, 15);
        }

        public static string aU()
        {
            return aoy[92] ?? aoz(92, 2293, 12);
        }

        public static string au()
        {
            return aoy[93] ?? aoz(93, 2305, 12);
        }

        public static string aV()
        {
            return aoy[94] ?? aoz(94, 2317, 10);
        }

        public static string av()
        {
            return aoy[95] ?? aoz(95, 2327, 13);
        }

        public static string aW()
        {
            return aoy[96] ?? aoz(96, 2340, 15);
        }

        public static string aw()
        {
            return aoy[97] ?? aoz(97, 2355, 12);
        }

        public static string aX()
        {
            return aoy[98] ?? aoz(98, 2367, 12);
        }

        public static string ax()
        {
            return aoy[99] ?? aoz(99, 2379, 10);
        }

        public static string aY()
        {
            return aoy[100] ?? aoz(100, 2389, 10);
        }

        public static string ay()
        {
            // ay is slot 101, 36 bytes from 2399, and it ends where aZ's long slice begins at
            // 2435.
            return aoy[101] ?? aoz(101, 2399, 36);
        }

        public static string aZ()
        {
            // aZ is slot 102 and reads 187 bytes, 2435 to 2621. The last a-prefixed slot, az, then
            // covers 2622 to 2643, and the B-prefixed names start at 2644.
            return aoy[102] ?? aoz(102, 2435, 187);
        }

        public static string az()
        {
            return aoy[103] ?? aoz(103, 2622, 22);
        }

        /// <summary>
        /// From here on, every method whose second letter is uppercase has its return type and name
        /// on separate lines. This is layout only: the signature is the same as in the one-line
        /// declarations, and callers use the name as written.
        /// </summary>
        public static string
                             BA()
        {
            return aoy[104] ?? aoz(104, 2644, 5);
        }

        public static string Ba()
        {
            // Ba is slot 105. The 52 a-prefixed two-letter names fill slots 52 to 103, so BA and
            // Ba land on 104 and 105.
            return aoy[105] ?? aoz(105, 2649, 33);
        }

        public static string
                             BB()
        {
            return aoy[106] ?? aoz(106, 2682, 21);
        }

        public static string Bb()
        {
            return aoy[107] ?? aoz(107, 2703, 20);
        }

        public static string
                             BC()
        {
            // BC's 191 bytes start at 2723 = 2703 + 20, the end of Bb, and end at 2913, so Bc
            // starts at 2914.
            return aoy[108] ?? aoz(108, 2723, 191);
        }

        public static string Bc()
        {
            return aoy[109] ?? aoz(109, 2914, 8);
        }

        public static string
                             BD()
        {
            return aoy[110] ?? aoz(110, 2922, 19);
        }

        public static string Bd()
        {
            // Bd covers 2941 to 2993, so BE's large slice begins right after it, at 2994.
            return aoy[111] ?? aoz(111, 2941, 53);
        }

        public static string
                             BE()
        {
            // This is the largest slice, 434 bytes starting at 2994. It ends at 2994 + 434 = 3428,
            // which is where Be starts.
            return aoy[112] ?? aoz(112, 2994, 434);
        }

        public static string Be()
        {
            // Slots 113 to 120 are all 7 bytes long, so their offsets step by 7: 3428, 3435, 3442
            // and so on up to 3477. BI then ends at 3484, where Bi starts.
            return aoy[113] ?? aoz(113, 3428, 7);
        }

        public static string
                             BF()
        {
            // BF is the second of the eight 7-byte slots, at 3428 + 7 = 3435.
            return aoy[114] ?? aoz(114, 3435, 7);
        }

        public static string Bf()
        {
            return aoy[115] ?? aoz(115, 3442, 7);
        }

        public static string
                             BG()
        {
            return aoy[116] ?? aoz(116, 3449, 7);
        }

        public static string Bg()
        {
            return aoy[117] ?? aoz(117, 3456, 7);
        }

        public static string
                             BH()
        {
            return aoy[118] ?? aoz(118, 3463, 7);
        }

        public static string Bh()
        {
            return aoy[119] ?? aoz(119, 3470, 7);
        }

        public static string
                             BI()
        {
            return aoy[120] ?? aoz(120, 3477, 7);
        }

        public static string Bi()
        {
            // Bi ends the run of 7-byte slots and reads 12 bytes from 3484. BJ also reads 12
            // bytes, from 3496.
            return aoy[121] ?? aoz(121, 3484, 12);
        }

        public static string
                             BJ()
        {
            return aoy[122] ?? aoz(122, 3496, 12);
        }

        public static string Bj()
        {
            return aoy[123] ?? aoz(123, 3508, 8);
        }

        public static string
                             BK()
        {
            return aoy[124] ?? aoz(124, 3516, 8);
        }

        public static string Bk()
        {
            // Bk reads 22 bytes from 3524, which is 3516 + 8, the end of BK's slice.
            return aoy[125] ?? aoz(125, 3524, 22);
        }

        public static string
                             BL()
        {
            return aoy[126] ?? aoz(126, 3546, 6);
        }

        public static string Bl()
        {
            return aoy[127] ?? aoz(127, 3552, 13);
        }

        public static string
                             BM()
        {
            return aoy[128] ?? aoz(128, 3565, 15);
        }

        public static string Bm()
        {
            return aoy[129] ?? aoz(129, 3580, 16);
        }

        public static string
                             BN()
        {
            return aoy[130] ?? aoz(130, 3596, 7);
        }

        public static string Bn()
        {
            // Bn's 56 bytes run from 3603 to 3658, between BN's 7 and BO's 8.
            return aoy[131] ?? aoz(131, 3603, 56);
        }

        public static string
                             BO()
        {
            return aoy[132] ?? aoz(132, 3659, 8);
        }

        public static string Bo()
        {
            // Bo's 54 bytes end at 3720, and BP starts at 3721.
            return aoy[133] ?? aoz(133, 3667, 54);
        }

        public static string
                             BP()
        {
            return aoy[134] ?? aoz(134, 3721, 9);
        }

        public static string Bp()
        {
            return aoy[135] ?? aoz(135, 3730, 5);
        }

        public static string
                             BQ()
        {
            // Slots 136 to 146 span only one or two bytes each, from 3735 to 3748. A one-byte
            // slice can decode to at most one character.
            return aoy[136] ?? aoz(136, 3735, 1);
        }

        public static string Bq()
        {
            // Bq's single byte at 3736 is followed by BR at 3737. With one-byte slices, an offset
            // that is off by one would make a name return its neighbour's text instead of failing.
            return aoy[137] ?? aoz(137, 3736, 1);
        }

        public static string
                             BR()
        {
            return aoy[138] ?? aoz(138, 3737, 1);
        }

        public static string Br()
        {
            // Br is the first 2-byte slot in the short run. It reads 3738 and 3739, so BS skips to
            // 3740.
            return aoy[139] ?? aoz(139, 3738, 2);
        }

        public static string
                             BS()
        {
            return aoy[140] ?? aoz(140, 3740, 1);
        }

        public static string Bs()
        {
            return aoy[141] ?? aoz(141, 3741, 1);
        }

        public static string
                             BT()
        {
            return aoy[142] ?? aoz(142, 3742, 1);
        }

        public static string Bt()
        {
            return aoy[143] ?? aoz(143, 3743, 1);
        }

        public static string
                             BU()
        {
            return aoy[144] ?? aoz(144, 3744, 1);
        }

        public static string Bu()
        {
            return aoy[145] ?? aoz(145, 3745, 2);
        }

        public static string
                             BV()
        {
            return aoy[146] ?? aoz(146, 3747, 2);
        }

        public static string Bv()
        {
            // Bv follows the short run at 3747 + 2 = 3749 and reads 42 bytes, ending at 3790.
            return aoy[147] ?? aoz(147, 3749, 42);
        }

        public static string
                             BW()
        {
            return aoy[148] ?? aoz(148, 3791, 15);
        }

        public static string Bw()
        {
            return aoy[149] ?? aoz(149, 3806, 53);
        }

        public static string
                             BX()
        {
            return aoy[150] ?? aoz(150, 3859, 12);
        }

        public static string Bx()
        {
            return aoy[151] ?? aoz(151, 3871, 2);
        }

        public static string
                             BY()
        {
            return aoy[152] ?? aoz(152, 3873, 47);
        }

        public static string By()
        {
            return aoy[153] ?? aoz(153, 3920, 32);
        }

        public static string
                             BZ()
        {
            return aoy[154] ?? aoz(154, 3952, 8);
        }

        public static string Bz()
        {
            // Bz is the last B-prefixed slot, 114 bytes from 3960 to 4073. The b-prefixed names
            // start at slot 156, with bA at 4074.
            return aoy[155] ?? aoz(155, 3960, 114);
        }

        public static string
                             bA()
        {
            return aoy[156] ?? aoz(156, 4074, 26);
        }

        public static string ba()
        {
            return aoy[157] ?? aoz(157, 4100, 4);
        }

        public static string
                             bB()
        {
            return aoy[158] ?? aoz(158, 4104, 10);
        }

        public static string bb()
        {
            return aoy[159] ?? aoz(159, 4114, 8);
        }

        public static string
                             bC()
        {
            return aoy[160] ?? aoz(160, 4122, 7);
        }

        public static string bc()
        {
            return aoy[161] ?? aoz(161, 4129, 9);
        }

        public static string
                             bD()
        {
            return aoy[162] ?? aoz(162, 4138, 56);
        }

        public static string bd()
        {
            return aoy[163] ?? aoz(163, 4194, 7);
        }

        public static string
                             bE()
        {
            return aoy[164] ?? aoz(164, 4201, 50);
        }

        public static string be()
        {
            return aoy[165] ?? aoz(165, 4251, 12);
        }

        public static string
                             bF()
        {
            return aoy[166] ?? aoz(166, 4263, 5);
        }

        public static string bf()
        {
            // bf reads one byte, 4268, between bF's 5 bytes ending at 4267 and bG starting at
            // 4269.
            return aoy[167] ?? aoz(167, 4268, 1);
        }

        public static string
                             bG()
        {
            return aoy[168] ?? aoz(168, 4269, 12);
        }

        public static string bg()
        {
            return aoy[169] ?? aoz(169, 4281, 26);
        }

        public static string
                             bH()
        {
            return aoy[170] ?? aoz(170, 4307, 12);
        }

        public static string bh()
        {
            return aoy[171] ?? aoz(171, 4319, 32);
        }

        public static string
                             bI()
        {
            return aoy[172] ?? aoz(172, 4351, 9);
        }

        public static string bi()
        {
            // bi and bJ read 27 and 32 bytes, from 4360 and 4387.
            return aoy[173] ?? aoz(173, 4360, 27);
        }

        public static string
                             bJ()
        {
            return aoy[174] ?? aoz(174, 4387, 32);
        }

        public static string bj()
        {
            return aoy[175] ?? aoz(175, 4419, 5);
        }

        public static string
                             bK()
        {
            return aoy[176] ?? aoz(176, 4424, 46);
        }

        public static string bk()
        {
            return aoy[177] ?? aoz(177, 4470, 14);
        }

        public static string
                             bL()
        {
            return aoy[178] ?? aoz(178, 4484, 37);
        }

        public static string bl()
        {
            return aoy[179] ?? aoz(179, 4521, 11);
        }

        public static string
                             bM()
        {
            return aoy[180] ?? aoz(180, 4532, 22);
        }

        public static string bm()
        {
            return aoy[181] ?? aoz(181, 4554, 64);
        }

        public static string
                             bN()
        {
            // bm and bN are adjacent large slices: 64 bytes from 4554 and 68 bytes from 4618,
            // together ending at 4685.
            return aoy[182] ?? aoz(182, 4618, 68);
        }

        public static string bn()
        {
            return aoy[183] ?? aoz(183, 4686, 8);
        }

        public static string
                             bO()
        {
            return aoy[184] ?? aoz(184, 4694, 6);
        }

        public static string bo()
        {
            return aoy[185] ?? aoz(185, 4700, 4);
        }

        public static string
                             bP()
        {
            return aoy[186] ?? aoz(186, 4704, 11);
        }

        public static string bp()
        {
            return aoy[187] ?? aoz(187, 4715, 10);
        }

        public static string
                             bQ()
        {
            return aoy[188] ?? aoz(188, 4725, 16);
        }

        public static string bq()
        {
            return aoy[189] ?? aoz(189, 4741, 8);
        }

        public static string
                             bR()
        {
            return aoy[190] ?? aoz(190, 4749, 6);
        }

        public static string br()
        {
            return aoy[191] ?? aoz(191, 4755, 11);
        }

        public static string
                             bS()
        {
            return aoy[192] ?? aoz(192, 4766, 12);
        }

        public static string bs()
        {
            return aoy[193] ?? aoz(193, 4778, 13);
        }

        public static string
                             bT()
        {
            // bT covers 4791 to 4834, which is 44 bytes, and bt's 25 bytes follow.
            return aoy[194] ?? aoz(194, 4791, 44);
        }

        public static string bt()
        {
            return aoy[195] ?? aoz(195, 4835, 25);
        }

        public static string
                             bU()
        {
            // bU's 2 bytes, at 4860 and 4861, sit between bt's 25 and bu's 46.
            return aoy[196] ?? aoz(196, 4860, 2);
        }

        public static string bu()
        {
            return aoy[197] ?? aoz(197, 4862, 46);
        }

        public static string
                             bV()
        {
            return aoy[198] ?? aoz(198, 4908, 8);
        }

        public static string bv()
        {
            return aoy[199] ?? aoz(199, 4916, 41);
        }

        public static string
                             bW()
        {
            return aoy[200] ?? aoz(200, 4957, 8);
        }

        public static string bw()
        {
            return aoy[201] ?? aoz(201, 4965, 55);
        }

        public static string
                             bX()
        {
            return aoy[202] ?? aoz(202, 5020, 19);
        }

        public static string bx()
        {
            return aoy[203] ?? aoz(203, 5039, 31);
        }

        public static string
                             bY()
        {
            return aoy[204] ?? aoz(204, 5070, 10);
        }

        public static string by()
        {
            return aoy[205] ?? aoz(205, 5080, 9);
        }

        public static string
                             bZ()
        {
            return aoy[206] ?? aoz(206, 5089, 10);
        }

        public static string bz()
        {
            // bz is slot 207, the last b-prefixed name. Its 25 bytes end at 5123, and the
            // uppercase-C names begin at slot 208, offset 5124.
            return aoy[207] ?? aoz(207, 5099, 25);
        }

        public static string
                             CA()
        {
            // CA, Ca and CB are three long slices in a row, 185, 138 and 174 bytes, covering 5124
            // to 5620 before Cb's 10 bytes.
            return aoy[208] ?? aoz(208, 5124, 185);
        }

        public static string Ca()
        {
            return aoy[209] ?? aoz(209, 5309, 138);
        }

        public static string
                             CB()
        {
            return aoy[210] ?? aoz(210, 5447, 174);
        }

        public static string Cb()
        {
            return aoy[211] ?? aoz(211, 5621, 10);
        }

        public static string
                             CC()
        {
            // This 288-byte slice runs from 5631 to 5918. Cc picks up at 5631 + 288 = 5919.
            return aoy[212] ?? aoz(212, 5631, 288);
        }

        public static string Cc()
        {
            // Cc and CD each read 2 bytes, at 5919 and 5921, so Cd starts at 5923.
            return aoy[213] ?? aoz(213, 5919, 2);
        }

        public static string
                             CD()
        {
            return aoy[214] ?? aoz(214, 5921, 2);
        }

        public static string Cd()
        {
            return aoy[215] ?? aoz(215, 5923, 4);
        }

        public static string
                             CE()
        {
            return aoy[216] ?? aoz(216, 5927, 10);
        }

        public static string Ce()
        {
            return aoy[217] ?? aoz(217, 5937, 5);
        }

        public static string
                             CF()
        {
            // CF is one byte at 5942. Ce ends at 5941 and Cf starts at 5943, on either side of it.
            return aoy[218] ?? aoz(218, 5942, 1);
        }

        public static string Cf()
        {
            return aoy[219] ?? aoz(219, 5943, 3);
        }

        public static string
                             CG()
        {
            return aoy[220] ?? aoz(220, 5946, 4);
        }

        public static string Cg()
        {
            return aoy[221] ?? aoz(221, 5950, 5);
        }

        public static string
                             CH()
        {
            return aoy[222] ?? aoz(222, 5955, 5);
        }

        public static string Ch()
        {
            return aoy[223] ?? aoz(223, 5960, 10);
        }

        public static string
                             CI()
        {
            return aoy[224] ?? aoz(224, 5970, 3);
        }

        public static string Ci()
        {
            return aoy[225] ?? aoz(225, 5973, 4);
        }

        public static string
                             CJ()
        {
            return aoy[226] ?? aoz(226, 5977, 9);
        }

        public static string Cj()
        {
            return aoy[227] ?? aoz(227, 5986, 2);
        }

        public static string
                             CK()
        {
            return aoy[228] ?? aoz(228, 5988, 4);
        }

        public static string Ck()
        {
            return aoy[229] ?? aoz(229, 5992, 8);
        }

        public static string
                             CL()
        {
            return aoy[230] ?? aoz(230, 6000, 9);
        }

        public static string Cl()
        {
            // Cl reads 27 bytes from 6009, so CM begins at 6036.
            return aoy[231] ?? aoz(231, 6009, 27);
        }

        public static string
                             CM()
        {
            // CM reads 60 bytes from 6036 to 6095, so Cm begins at 6096.
            return aoy[232] ?? aoz(232, 6036, 60);
        }

        public static string Cm()
        {
            return aoy[233] ?? aoz(233, 6096, 8);
        }

        public static string
                             CN()
        {
            return aoy[234] ?? aoz(234, 6104, 7);
        }

        public static string Cn()
        {
            return aoy[235] ?? aoz(235, 6111, 5);
        }

        public static string
                             CO()
        {
            return aoy[236] ?? aoz(236, 6116, 12);
        }

        public static string Co()
        {
            return aoy[237] ?? aoz(237, 6128, 2);
        }

        public static string
                             CP()
        {
            return aoy[238] ?? aoz(238, 6130, 6);
        }

        public static string Cp()
        {
            return aoy[239] ?? aoz(239, 6136, 4);
        }

        public static string
                             CQ()
        {
            return aoy[240] ?? aoz(240, 6140, 3);
        }

        public static string Cq()
        {
            return aoy[241] ?? aoz(241, 6143, 5);
        }

        public static string
                             CR()
        {
            return aoy[242] ?? aoz(242, 6148, 2);
        }

        public static string Cr()
        {
            return aoy[243] ?? aoz(243, 6150, 8);
        }

        public static string
                             CS()
        {
            return aoy[244] ?? aoz(244, 6158, 5);
        }

        public static string Cs()
        {
            return aoy[245] ?? aoz(245, 6163, 4);
        }

        public static string
                             CT()
        {
            return aoy[246] ?? aoz(246, 6167, 4);
        }

        public static string Ct()
        {
            return aoy[247] ?? aoz(247, 6171, 6);
        }

        public static string
                             CU()
        {
            // CU and Cu are one byte each, at 6177 and 6178, directly before CV's 12 bytes at
            // 6179.
            return aoy[248] ?? aoz(248, 6177, 1);
        }

        public static string Cu()
        {
            return aoy[249] ?? aoz(249, 6178, 1);
        }

        public static string
                             CV()
        {
            return aoy[250] ?? aoz(250, 6179, 12);
        }

        public static string Cv()
        {
            return aoy[251] ?? aoz(251, 6191, 5);
        }

        public static string
                             CW()
        {
            return aoy[252] ?? aoz(252, 6196, 8);
        }

        public static string Cw()
        {
            return aoy[253] ?? aoz(253, 6204, 1);
        }

        public static string
                             CX()
        {
            return aoy[254] ?? aoz(254, 6205, 2);
        }

        public static string Cx()
        {
            return aoy[255] ?? aoz(255, 6207, 2);
        }

        public static string
                             CY()
        {
            return aoy[256] ?? aoz(256, 6209, 9);
        }

        public static string Cy()
        {
            return aoy[257] ?? aoz(257, 6218, 3);
        }

        public static string
                             CZ()
        {
            return aoy[258] ?? aoz(258, 6221, 2);
        }

        public static string Cz()
        {
            // Cz is the last uppercase-C slot, a single byte at 6223. cA, slot 260, follows at
            // 6224.
            return aoy[259] ?? aoz(259, 6223, 1);
        }

        public static string
                             cA()
        {
            return aoy[260] ?? aoz(260, 6224, 9);
        }

        public static string ca()
        {
            return aoy[261] ?? aoz(261, 6233, 2);
        }

        public static string
                             cB()
        {
            // cB is one byte at 6235, after ca's 2 bytes and before cb's 6.
            return aoy[262] ?? aoz(262, 6235, 1);
        }

        public static string cb()
        {
            return aoy[263] ?? aoz(263, 6236, 6);
        }

        public static string
                             cC()
        {
            return aoy[264] ?? aoz(264, 6242, 1);
        }

        public static string cc()
        {
            return aoy[265] ?? aoz(265, 6243, 6);
        }

        public static string
                             cD()
        {
            return aoy[266] ?? aoz(266, 6249, 2);
        }

        public static string cd()
        {
            return aoy[267] ?? aoz(267, 6251, 2);
        }

        public static string
                             cE()
        {
            return aoy[268] ?? aoz(268, 6253, 6);
        }

        public static string ce()
        {
            // ce is 13 bytes from 6259, longer than the 1- to 6-byte slices around it.
            return aoy[269] ?? aoz(269, 6259, 13);
        }

        public static string
                             cF()
        {
            return aoy[270] ?? aoz(270, 6272, 4);
        }

        public static string cf()
        {
            return aoy[271] ?? aoz(271, 6276, 6);
        }

        public static string
                             cG()
        {
            return aoy[272] ?? aoz(272, 6282, 2);
        }

        public static string cg()
        {
            return aoy[273] ?? aoz(273, 6284, 4);
        }

        public static string
                             cH()
        {
            return aoy[274] ?? aoz(274, 6288, 6);
        }

        public static string ch()
        {
            return aoy[275] ?? aoz(275, 6294, 2);
        }

        public static string
                             cI()
        {
            return aoy[276] ?? aoz(276, 6296, 4);
        }

        public static string ci()
        {
            return aoy[277] ?? aoz(277, 6300, 2);
        }

        public static string
                             cJ()
        {
            return aoy[278] ?? aoz(278, 6302, 1);
        }

        public static string cj()
        {
            return aoy[279] ?? aoz(279, 6303, 5);
        }

        public static string
                             cK()
        {
            return aoy[280] ?? aoz(280, 6308, 7);
        }

        public static string ck()
        {
            return aoy[281] ?? aoz(281, 6315, 15);
        }

        public static string
                             cL()
        {
            return aoy[282] ?? aoz(282, 6330, 2);
        }

        public static string cl()
        {
            return aoy[283] ?? aoz(283, 6332, 5);
        }

        public static string
                             cM()
        {
            return aoy[284] ?? aoz(284, 6337, 3);
        }

        public static string cm()
        {
            return aoy[285] ?? aoz(285, 6340, 3);
        }

        public static string
                             cN()
        {
            // cM, cm, cN and cn are four 3-byte slots in a row, at 6337, 6340, 6343 and 6346, so
            // cO starts at 6349.
            return aoy[286] ?? aoz(286, 6343, 3);
        }

        public static string cn()
        {
            return aoy[287] ?? aoz(287, 6346, 3);
        }

        public static string
                             cO()
        {
            return aoy[288] ?? aoz(288, 6349, 7);
        }

        public static string co()
        {
            // cO, co and cP are three 7-byte slots at 6349, 6356 and 6363, and cp follows at 6370.
            return aoy[289] ?? aoz(289, 6356, 7);
        }

        public static string
                             cP()
        {
            return aoy[290] ?? aoz(290, 6363, 7);
        }

        public static string cp()
        {
            return aoy[291] ?? aoz(291, 6370, 10);
        }

        public static string
                             cQ()
        {
            return aoy[292] ?? aoz(292, 6380, 8);
        }

        public static string cq()
        {
            return aoy[293] ?? aoz(293, 6388, 17);
        }

        public static string
                             cR()
        {
            return aoy[294] ?? aoz(294, 6405, 19);
        }

        public static string cr()
        {
            // cr's 33 bytes run from 6424 to 6456, and cS starts at 6457.
            return aoy[295] ?? aoz(295, 6424, 33);
        }

        public static string
                             cS()
        {
            return aoy[296] ?? aoz(296, 6457, 10);
        }

        public static string cs()
        {
            return aoy[297] ?? aoz(297, 6467, 24);
        }

        public static string
                             cT()
        {
            return aoy[298] ?? aoz(298, 6491, 30);
        }

        public static string ct()
        {
            return aoy[299] ?? aoz(299, 6521, 4);
        }

        public static string
                             cU()
        {
            return aoy[300] ?? aoz(300, 6525, 8);
        }

        public static string cu()
        {
            return aoy[301] ?? aoz(301, 6533, 5);
        }

        public static string
                             cV()
        {
            return aoy[302] ?? aoz(302, 6538, 5);
        }

        public static string cv()
        {
            return aoy[303] ?? aoz(303, 6543, 4);
        }

        public static string
                             cW()
        {
            return aoy[304] ?? aoz(304, 6547, 8);
        }

        public static string cw()
        {
            return aoy[305] ?? aoz(305, 6555, 7);
        }

        public static string
                             cX()
        {
            // cX reads 24 bytes from 6562, the same length as cs at 6467.
            return aoy[306] ?? aoz(306, 6562, 24);
        }

        public static string cx()
        {
            return aoy[307] ?? aoz(307, 6586, 6);
        }

        public static string
                             cY()
        {
            return aoy[308] ?? aoz(308, 6592, 4);
        }

        public static string cy()
        {
            return aoy[309] ?? aoz(309, 6596, 14);
        }

        public static string
                             cZ()
        {
            return aoy[310] ?? aoz(310, 6610, 13);
        }

        public static string cz()
        {
            // cz is the final c-prefixed slot, 2 bytes at 6623 and 6624. DA, at slot 312, starts
            // at 6625.
            return aoy[311] ?? aoz(311, 6623, 2);
        }

        public static string
                             DA()
        {
            return aoy[312] ?? aoz(312, 6625, 9);
        }

        public static string Da()
        {
            // Da reads 65 bytes from 6634 to 6698. Among the D-prefixed names, only Dm's 70 bytes
            // are longer.
            return aoy[313] ?? aoz(313, 6634, 65);
        }

        public static string
                             DB()
        {
            return aoy[314] ?? aoz(314, 6699, 19);
        }

        public static string Db()
        {
            return aoy[315] ?? aoz(315, 6718, 14);
        }

        public static string
                             DC()
        {
            // DC's 50 bytes start at 6732 = 6718 + 14, the end of Db.
            return aoy[316] ?? aoz(316, 6732, 50);
        }

        public static string Dc()
        {
            return aoy[317] ?? aoz(317, 6782, 27);
        }

        public static string
                             DD()
        {
            return aoy[318] ?? aoz(318, 6809, 5);
        }

        public static string Dd()
        {
            return aoy[319] ?? aoz(319, 6814, 5);
        }

        public static string
                             DE()
        {
            return aoy[320] ?? aoz(320, 6819, 3);
        }

        public static string De()
        {
            return aoy[321] ?? aoz(321, 6822, 3);
        }

        public static string
                             DF()
        {
            return aoy[322] ?? aoz(322, 6825, 6);
        }

        public static string Df()
        {
            return aoy[323] ?? aoz(323, 6831, 9);
        }

        public static string
                             DG()
        {
            return aoy[324] ?? aoz(324, 6840, 13);
        }

        public static string Dg()
        {
            return aoy[325] ?? aoz(325, 6853, 10);
        }

        public static string
                             DH()
        {
            return aoy[326] ?? aoz(326, 6863, 8);
        }

        public static string Dh()
        {
            return aoy[327] ?? aoz(327, 6871, 6);
        }

        public static string
                             DI()
        {
            return aoy[328] ?? aoz(328, 6877, 4);
        }

        public static string Di()
        {
            return aoy[329] ?? aoz(329, 6881, 8);
        }

        public static string
                             DJ()
        {
            return aoy[330] ?? aoz(330, 6889, 5);
        }

        public static string Dj()
        {
            return aoy[331] ?? aoz(331, 6894, 6);
        }

        public static string
                             DK()
        {
            return aoy[332] ?? aoz(332, 6900, 2);
        }

        public static string Dk()
        {
            return aoy[333] ?? aoz(333, 6902, 5);
        }

        public static string
                             DL()
        {
            return aoy[334] ?? aoz(334, 6907, 8);
        }

        public static string Dl()
        {
            return aoy[335] ?? aoz(335, 6915, 4);
        }

        public static string
                             DM()
        {
            return aoy[336] ?? aoz(336, 6919, 12);
        }

        public static string Dm()
        {
            // Dm is the largest D-prefixed slice, 70 bytes from 6931. It ends at 7000, and the
            // one-byte slots DN and Dn follow.
            return aoy[337] ?? aoz(337, 6931, 70);
        }

        public static string
                             DN()
        {
            // DN and Dn read bytes 7001 and 7002, one each.
            return aoy[338] ?? aoz(338, 7001, 1);
        }

        public static string Dn()
        {
            return aoy[339] ?? aoz(339, 7002, 1);
        }

        public static string
                             DO()
        {
            return aoy[340] ?? aoz(340, 7003, 5);
        }

        public static string Do()
        {
            return aoy[341] ?? aoz(341, 7008, 2);
        }

        public static string
                             DP()
        {
            return aoy[342] ?? aoz(342, 7010, 10);
        }

        public static string Dp()
        {
            return aoy[343] ?? aoz(343, 7020, 4);
        }

        public static string
                             DQ()
        {
            return aoy[344] ?? aoz(344, 7024, 8);
        }

        public static string Dq()
        {
            return aoy[345] ?? aoz(345, 7032, 3);
        }

        public static string
                             DR()
        {
            // DR's 15 bytes start at 7035 = 7032 + 3, right after Dq.
            return aoy[346] ?? aoz(346, 7035, 15);
        }

        public static string Dr()
        {
            return aoy[347] ?? aoz(347, 7050, 8);
        }

        public static string
                             DS()
        {
            return aoy[348] ?? aoz(348, 7058, 12);
        }

        public static string Ds()
        {
            return aoy[349] ?? aoz(349, 7070, 8);
        }

        public static string
                             DT()
        {
            return aoy[350] ?? aoz(350, 7078, 9);
        }

        public static string Dt()
        {
            // Dt reads 25 bytes from 7087. DU and Du then take 15 and 12, bringing the running
            // total to 7139 for DV.
            return aoy[351] ?? aoz(351, 7087, 25);
        }

        public static string
                             DU()
        {
            return aoy[352] ?? aoz(352, 7112, 15);
        }

        public static string Du()
        {
            // Du ends at 7138, the byte just before DV's slice. Any length change here or in an
            // earlier slot shifts DV's offset and the size aox must have.
            return aoy[353] ?? aoz(353, 7127, 12);
        }

        public static string
                             DV()
        {
            // This is the last slot, 354, covering bytes 7139 to 7142. A new fragment would need
            // slot 355 at offset 7143, and both arrays would have to grow by one entry and by the
            // new byte count respectively.
            return aoy[354] ?? aoz(354, 7139, 4);
        }
    }
}
