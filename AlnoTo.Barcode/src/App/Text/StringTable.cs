/*
 * Serves a fixed set of text entries from one shared UTF-8 byte buffer, decoding each entry on its
 * first request and reusing the result on later calls. Each numbered getter pairs one slot of the
 * shared string array with a fixed byte offset and byte count in the buffer. On a miss, the getter
 * passes those three numbers to the private decoder, which decodes the slice, stores it in the
 * slot and returns it. Both static arrays must be assigned before the first getter runs: the
 * buffer needs at least 5092 bytes and the array at least 375 slots. The slices sit back to back
 * with no gap or overlap, each starting where the previous one ends.
 */
using System.Runtime.InteropServices;
using System.Text;

namespace App.Text
{
   [StructLayout(LayoutKind.Auto, CharSet = CharSet.Auto)]
   internal partial class StringTable
   {
      /// <summary>
      /// Holds every entry's bytes back to back. DecodeString is the only reader here, and it reads
      /// only on a cache miss, so a slot that is already filled never touches this buffer. The last
      /// slice read is 5083 plus 9, so the buffer must hold at least 5092 bytes, and bytes past
      /// that are never read. If the buffer is null when a miss happens, Encoding.GetString throws
      /// ArgumentNullException instead of returning text.
      /// </summary>
      internal static byte[] Utf8Bytes;
      /// <summary>
      /// Has one slot per getter, indexed by the number in the getter's name, so it needs at least
      /// 375 slots for indexes 0 through 374. A null slot means that entry has not been decoded
      /// yet, and a filled slot is returned as is on every later call. If the array itself is null,
      /// every getter throws NullReferenceException at the slot read, before any decoding.
      /// Assigning a fresh array makes each entry decode again on its next request.
      /// </summary>
      internal static string[] Cache;

      /// <summary>
      /// Decodes one entry and memoizes it: index picks the cache slot, and offset and count give
      /// the byte range inside Utf8Bytes. Count is in bytes, not characters. The returned string
      /// can be shorter than count when the slice holds multibyte sequences, but it is never
      /// longer, because UTF-8 never spends fewer bytes than the UTF-16 units it produces.
      /// </summary>
      private static string DecodeString(int index, int offset, int count)
      {
         // Encoding.UTF8 replaces malformed byte sequences with U+FFFD instead of throwing, so bad
         // bytes show up as replacement characters in the result. An offset or count that runs
         // past the end of Utf8Bytes throws ArgumentOutOfRangeException. In that case nothing is
         // stored, so the next call for that slot tries to decode again and fails the same way.
         string value = Encoding.UTF8.GetString(Utf8Bytes, offset, count);
         // The slot is written before returning so that the next call takes the fast path in its
         // getter. There is no lock. Two threads that miss the same slot at the same time each
         // decode and each store, and the later write wins. Both strings hold the same characters,
         // so callers see equal text, though not always the same instance.
         Cache[index] = value;
         // Returns the same instance that was just stored. The caller on the first-miss path and
         // every later caller reading the cache therefore share one reference, except in the
         // concurrent case above.
         return value;
      }
      /// <summary>
      /// Every getter follows one pattern: it reads its own slot and calls DecodeString with that
      /// entry's fixed index, offset and byte count only when the slot is null.
      /// </summary>
      public static string GetString0()
      {
         // The ?? operator evaluates DecodeString only when Cache[0] is null. The first call
         // decodes bytes 0 through 3, and every later call returns the stored string without
         // touching Utf8Bytes.
         return Cache[0] ?? DecodeString(0, 0, 4);
      }
      public static string GetString1()
      {
         // Starts at byte 4 because entry 0 covers bytes 0 through 3. One entry's offset plus its
         // count gives the next entry's offset: here 4 + 24 = 28, which is where GetString2
         // begins.
         return Cache[1] ?? DecodeString(1, 4, 24);
      }
      public static string GetString2()
      {
         // 28 + 49 = 77 gives the start of entry 3. Because the slices tile the buffer, changing
         // one count means shifting the offset of every later entry by the same difference.
         return Cache[2] ?? DecodeString(2, 28, 49);
      }
      public static string GetString3()
      {
         // 77 + 39 = 116, which is where the single-byte entries 4 and 5 begin.
         return Cache[3] ?? DecodeString(3, 77, 39);
      }
      public static string GetString4()
      {
         // A one-byte slice always decodes to exactly one character: the byte itself when it is
         // below 0x80, or U+FFFD when it cannot stand alone as a sequence.
         return Cache[4] ?? DecodeString(4, 116, 1);
      }
      public static string GetString5()
      {
         // Sits at 117 = 116 + 1, directly after entry 4, and is followed by the 60-byte entry 6
         // at 118.
         return Cache[5] ?? DecodeString(5, 117, 1);
      }
      public static string GetString6()
      {
         // 60 bytes from 118 end at 178, the offset shared by entries 7 and 8.
         return Cache[6] ?? DecodeString(6, 118, 60);
      }
      public static string GetString7()
      {
         // A zero count reads nothing and decodes to an empty string. That string is not null, so
         // it is stored and later calls skip DecodeString. Offset 178 is allowed even though entry
         // 8 starts there, because GetString only requires offset plus count to stay within the
         // buffer.
         return Cache[7] ?? DecodeString(7, 178, 0);
      }
      public static string GetString8()
      {
         // Also begins at 178, since entry 7 consumes no bytes. This is the only place where two
         // entries share an offset.
         return Cache[8] ?? DecodeString(8, 178, 1);
      }
      public static string GetString9()
      {
         // Entries 8, 9 and 10 take one byte each, at 178, 179 and 180, so entry 11 starts at 181.
         return Cache[9] ?? DecodeString(9, 179, 1);
      }
      public static string GetString10()
      {
         return Cache[10] ?? DecodeString(10, 180, 1);
      }
      public static string GetString11()
      {
         // 181 + 26 = 207, the start of entry 12, which then runs 25 bytes to 232.
         return Cache[11] ?? DecodeString(11, 181, 26);
      }
      public static string GetString12()
      {
         return Cache[12] ?? DecodeString(12, 207, 25);
      }
      public static string GetString13()
      {
         // Entries 13 through 16 are two-byte slices at 232, 234, 236 and 238. Two bytes decode to
         // one character when they form a valid two-byte sequence, and otherwise to one or two
         // replacement characters.
         return Cache[13] ?? DecodeString(13, 232, 2);
      }
      public static string GetString14()
      {
         return Cache[14] ?? DecodeString(14, 234, 2);
      }
      public static string GetString15()
      {
         return Cache[15] ?? DecodeString(15, 236, 2);
      }
      public static string GetString16()
      {
         return Cache[16] ?? DecodeString(16, 238, 2);
      }
      public static string GetString17()
      {
         // 240 + 6 = 246 starts entry 18. Entries 18 through 22 then advance by 5, 4, 7, 6 and 10
         // to reach 278.
         return Cache[17] ?? DecodeString(17, 240, 6);
      }
      public static string GetString18()
      {
         return Cache[18] ?? DecodeString(18, 246, 5);
      }
      public static string GetString19()
      {
         return Cache[19] ?? DecodeString(19, 251, 4);
      }
      public static string GetString20()
      {
         return Cache[20] ?? DecodeString(20, 255, 7);
      }
      public static string GetString21()
      {
         return Cache[21] ?? DecodeString(21, 262, 6);
      }
      public static string GetString22()
      {
         return Cache[22] ?? DecodeString(22, 268, 10);
      }
      public static string GetString23()
      {
         // 17 bytes from 278 end at 295, where entry 24 begins.
         return Cache[23] ?? DecodeString(23, 278, 17);
      }
      public static string GetString24()
      {
         return Cache[24] ?? DecodeString(24, 295, 6);
      }
      public static string GetString25()
      {
         return Cache[25] ?? DecodeString(25, 301, 3);
      }
      public static string GetString26()
      {
         return Cache[26] ?? DecodeString(26, 304, 7);
      }
      public static string GetString27()
      {
         return Cache[27] ?? DecodeString(27, 311, 10);
      }
      public static string GetString28()
      {
         // 321 + 5 = 326, and entry 29 then spans 16 bytes up to 342.
         return Cache[28] ?? DecodeString(28, 321, 5);
      }
      public static string GetString29()
      {
         return Cache[29] ?? DecodeString(29, 326, 16);
      }
      public static string GetString30()
      {
         return Cache[30] ?? DecodeString(30, 342, 3);
      }
      public static string GetString31()
      {
         return Cache[31] ?? DecodeString(31, 345, 4);
      }
      public static string GetString32()
      {
         return Cache[32] ?? DecodeString(32, 349, 6);
      }
      public static string GetString33()
      {
         return Cache[33] ?? DecodeString(33, 355, 10);
      }
      public static string GetString34()
      {
         return Cache[34] ?? DecodeString(34, 365, 11);
      }
      public static string GetString35()
      {
         return Cache[35] ?? DecodeString(35, 376, 6);
      }
      public static string GetString36()
      {
         return Cache[36] ?? DecodeString(36, 382, 1);
      }
      public static string GetString37()
      {
         return Cache[37] ?? DecodeString(37, 383, 6);
      }
      public static string GetString38()
      {
         return Cache[38] ?? DecodeString(38, 389, 7);
      }
      public static string GetString39()
      {
         return Cache[39] ?? DecodeString(39, 396, 3);
      }
      public static string GetString40()
      {
         return Cache[40] ?? DecodeString(40, 399, 2);
      }
      public static string GetString41()
      {
         return Cache[41] ?? DecodeString(41, 401, 7);
      }
      public static string GetString42()
      {
         return Cache[42] ?? DecodeString(42, 408, 7);
      }
      public static string GetString43()
      {
         // This 90-byte entry runs from 415 to 505, where entry 44 starts. The cache spares repeat
         // callers the whole 90-byte decode.
         return Cache[43] ?? DecodeString(43, 415, 90);
      }
      public static string GetString44()
      {
         return Cache[44] ?? DecodeString(44, 505, 9);
      }
      public static string GetString45()
      {
         return Cache[45] ?? DecodeString(45, 514, 23);
      }
      public static string GetString46()
      {
         return Cache[46] ?? DecodeString(46, 537, 2);
      }
      public static string GetString47()
      {
         return Cache[47] ?? DecodeString(47, 539, 8);
      }
      public static string GetString48()
      {
         // 547 + 55 = 602, and entry 49 follows with 12 bytes.
         return Cache[48] ?? DecodeString(48, 547, 55);
      }
      public static string GetString49()
      {
         return Cache[49] ?? DecodeString(49, 602, 12);
      }
      public static string GetString50()
      {
         return Cache[50] ?? DecodeString(50, 614, 22);
      }
      public static string GetString51()
      {
         return Cache[51] ?? DecodeString(51, 636, 44);
      }
      public static string GetString52()
      {
         return Cache[52] ?? DecodeString(52, 680, 12);
      }
      public static string GetString53()
      {
         return Cache[53] ?? DecodeString(53, 692, 6);
      }
      public static string GetString54()
      {
         return Cache[54] ?? DecodeString(54, 698, 16);
      }
      public static string GetString55()
      {
         // 141 bytes starting at 714 run to 855. Only entries 188 and 301 have more bytes than
         // this one.
         return Cache[55] ?? DecodeString(55, 714, 141);
      }
      public static string GetString56()
      {
         return Cache[56] ?? DecodeString(56, 855, 7);
      }
      public static string GetString57()
      {
         return Cache[57] ?? DecodeString(57, 862, 16);
      }
      public static string GetString58()
      {
         // 878 + 66 = 944, after which entry 59 takes 16 bytes up to 960.
         return Cache[58] ?? DecodeString(58, 878, 66);
      }
      public static string GetString59()
      {
         return Cache[59] ?? DecodeString(59, 944, 16);
      }
      public static string GetString60()
      {
         return Cache[60] ?? DecodeString(60, 960, 21);
      }
      public static string GetString61()
      {
         return Cache[61] ?? DecodeString(61, 981, 4);
      }
      public static string GetString62()
      {
         return Cache[62] ?? DecodeString(62, 985, 50);
      }
      public static string GetString63()
      {
         return Cache[63] ?? DecodeString(63, 1035, 13);
      }
      public static string GetString64()
      {
         // A single byte at 1048, so entry 65 starts at 1049 and spans 31 bytes to 1080.
         return Cache[64] ?? DecodeString(64, 1048, 1);
      }
      public static string GetString65()
      {
         return Cache[65] ?? DecodeString(65, 1049, 31);
      }
      public static string GetString66()
      {
         return Cache[66] ?? DecodeString(66, 1080, 8);
      }
      public static string GetString67()
      {
         return Cache[67] ?? DecodeString(67, 1088, 1);
      }
      public static string GetString68()
      {
         // 1089 + 30 = 1119, the start of the two-byte entry 69.
         return Cache[68] ?? DecodeString(68, 1089, 30);
      }
      public static string GetString69()
      {
         return Cache[69] ?? DecodeString(69, 1119, 2);
      }
      public static string GetString70()
      {
         return Cache[70] ?? DecodeString(70, 1121, 7);
      }
      public static string GetString71()
      {
         return Cache[71] ?? DecodeString(71, 1128, 6);
      }
      public static string GetString72()
      {
         return Cache[72] ?? DecodeString(72, 1134, 6);
      }
      public static string GetString73()
      {
         return Cache[73] ?? DecodeString(73, 1140, 5);
      }
      public static string GetString74()
      {
         // Entries 74 through 76 are four-byte slices at 1145, 1149 and 1153, each starting at the
         // previous start plus 4.
         return Cache[74] ?? DecodeString(74, 1145, 4);
      }
      public static string GetString75()
      {
         return Cache[75] ?? DecodeString(75, 1149, 4);
      }
      public static string GetString76()
      {
         return Cache[76] ?? DecodeString(76, 1153, 4);
      }
      public static string GetString77()
      {
         return Cache[77] ?? DecodeString(77, 1157, 10);
      }
      public static string GetString78()
      {
         return Cache[78] ?? DecodeString(78, 1167, 5);
      }
      public static string GetString79()
      {
         return Cache[79] ?? DecodeString(79, 1172, 7);
      }
      public static string GetString80()
      {
         return Cache[80] ?? DecodeString(80, 1179, 4);
      }
      public static string GetString81()
      {
         return Cache[81] ?? DecodeString(81, 1183, 6);
      }
      public static string GetString82()
      {
         return Cache[82] ?? DecodeString(82, 1189, 3);
      }
      public static string GetString83()
      {
         return Cache[83] ?? DecodeString(83, 1192, 7);
      }
      public static string GetString84()
      {
         return Cache[84] ?? DecodeString(84, 1199, 3);
      }
      public static string GetString85()
      {
         return Cache[85] ?? DecodeString(85, 1202, 6);
      }
      public static string GetString86()
      {
         return Cache[86] ?? DecodeString(86, 1208, 6);
      }
      public static string GetString87()
      {
         return Cache[87] ?? DecodeString(87, 1214, 3);
      }
      public static string GetString88()
      {
         return Cache[88] ?? DecodeString(88, 1217, 5);
      }
      public static string GetString89()
      {
         return Cache[89] ?? DecodeString(89, 1222, 5);
      }
      public static string GetString90()
      {
         return Cache[90] ?? DecodeString(90, 1227, 4);
      }
      public static string GetString91()
      {
         // 1231 + 12 = 1243, where the ten-byte entry 92 begins.
         return Cache[91] ?? DecodeString(91, 1231, 12);
      }
      public static string GetString92()
      {
         return Cache[92] ?? DecodeString(92, 1243, 10);
      }
      public static string GetString93()
      {
         return Cache[93] ?? DecodeString(93, 1253, 6);
      }
      public static string GetString94()
      {
         return Cache[94] ?? DecodeString(94, 1259, 8);
      }
      public static string GetString95()
      {
         return Cache[95] ?? DecodeString(95, 1267, 6);
      }
      public static string GetString96()
      {
         return Cache[96] ?? DecodeString(96, 1273, 9);
      }
      public static string GetString97()
      {
         return Cache[97] ?? DecodeString(97, 1282, 7);
      }
      public static string GetString98()
      {
         return Cache[98] ?? DecodeString(98, 1289, 8);
      }
      public static string GetString99()
      {
         // 1297 + 11 = 1308, followed by the seven-byte entries 100 and 101.
         return Cache[99] ?? DecodeString(99, 1297, 11);
      }
      public static string GetString100()
      {
         return Cache[100] ?? DecodeString(100, 1308, 7);
      }
      public static string GetString101()
      {
         return Cache[101] ?? DecodeString(101, 1315, 7);
      }
      public static string GetString102()
      {
         return Cache[102] ?? DecodeString(102, 1322, 4);
      }
      public static string GetString103()
      {
         return Cache[103] ?? DecodeString(103, 1326, 6);
      }
      public static string GetString104()
      {
         return Cache[104] ?? DecodeString(104, 1332, 7);
      }
      public static string GetString105()
      {
         return Cache[105] ?? DecodeString(105, 1339, 3);
      }
      public static string GetString106()
      {
         return Cache[106] ?? DecodeString(106, 1342, 7);
      }
      public static string GetString107()
      {
         return Cache[107] ?? DecodeString(107, 1349, 6);
      }
      public static string GetString108()
      {
         return Cache[108] ?? DecodeString(108, 1355, 6);
      }
      public static string GetString109()
      {
         return Cache[109] ?? DecodeString(109, 1361, 3);
      }
      public static string GetString110()
      {
         return Cache[110] ?? DecodeString(110, 1364, 4);
      }
      public static string GetString111()
      {
         return Cache[111] ?? DecodeString(111, 1368, 10);
      }
      public static string GetString112()
      {
         return Cache[112] ?? DecodeString(112, 1378, 7);
      }
      public static string GetString113()
      {
         // Entries 113 through 116 span 14, 15, 14 and 18 bytes, moving from 1385 to 1446.
         return Cache[113] ?? DecodeString(113, 1385, 14);
      }
      public static string GetString114()
      {
         return Cache[114] ?? DecodeString(114, 1399, 15);
      }
      public static string GetString115()
      {
         return Cache[115] ?? DecodeString(115, 1414, 14);
      }
      public static string GetString116()
      {
         return Cache[116] ?? DecodeString(116, 1428, 18);
      }
      public static string GetString117()
      {
         return Cache[117] ?? DecodeString(117, 1446, 7);
      }
      public static string GetString118()
      {
         // 92 bytes from 1453 end at 1545, where the 98-byte entry 119 begins and runs to 1643.
         return Cache[118] ?? DecodeString(118, 1453, 92);
      }
      public static string GetString119()
      {
         return Cache[119] ?? DecodeString(119, 1545, 98);
      }
      public static string GetString120()
      {
         return Cache[120] ?? DecodeString(120, 1643, 53);
      }
      public static string GetString121()
      {
         return Cache[121] ?? DecodeString(121, 1696, 50);
      }
      public static string GetString122()
      {
         return Cache[122] ?? DecodeString(122, 1746, 13);
      }
      public static string GetString123()
      {
         // 68 bytes from 1759 end at 1827, the start of the run of seven-byte entries.
         return Cache[123] ?? DecodeString(123, 1759, 68);
      }
      public static string GetString124()
      {
         // Entries 124 through 143 are twenty seven-byte slices starting at 1827. Entry n starts
         // at 1827 + 7 × (n − 124), so entry 130 starts at 1827 + 42 = 1869. The run ends at 1827
         // + 140 = 1967.
         return Cache[124] ?? DecodeString(124, 1827, 7);
      }
      public static string GetString125()
      {
         return Cache[125] ?? DecodeString(125, 1834, 7);
      }
      public static string GetString126()
      {
         return Cache[126] ?? DecodeString(126, 1841, 7);
      }
      public static string GetString127()
      {
         return Cache[127] ?? DecodeString(127, 1848, 7);
      }
      public static string GetString128()
      {
         return Cache[128] ?? DecodeString(128, 1855, 7);
      }
      public static string GetString129()
      {
         return Cache[129] ?? DecodeString(129, 1862, 7);
      }
      public static string GetString130()
      {
         // 1869, matching the run formula with n = 130.
         return Cache[130] ?? DecodeString(130, 1869, 7);
      }
      public static string GetString131()
      {
         return Cache[131] ?? DecodeString(131, 1876, 7);
      }
      public static string GetString132()
      {
         return Cache[132] ?? DecodeString(132, 1883, 7);
      }
      public static string GetString133()
      {
         return Cache[133] ?? DecodeString(133, 1890, 7);
      }
      public static string GetString134()
      {
         return Cache[134] ?? DecodeString(134, 1897, 7);
      }
      public static string GetString135()
      {
         return Cache[135] ?? DecodeString(135, 1904, 7);
      }
      public static string GetString136()
      {
         return Cache[136] ?? DecodeString(136, 1911, 7);
      }
      public static string GetString137()
      {
         return Cache[137] ?? DecodeString(137, 1918, 7);
      }
      public static string GetString138()
      {
         return Cache[138] ?? DecodeString(138, 1925, 7);
      }
      public static string GetString139()
      {
         return Cache[139] ?? DecodeString(139, 1932, 7);
      }
      public static string GetString140()
      {
         return Cache[140] ?? DecodeString(140, 1939, 7);
      }
      public static string GetString141()
      {
         return Cache[141] ?? DecodeString(141, 1946, 7);
      }
      public static string GetString142()
      {
         return Cache[142] ?? DecodeString(142, 1953, 7);
      }
      public static string GetString143()
      {
         // This is the last seven-byte entry of the run: 1960 + 7 = 1967, where the four-byte
         // entry 144 begins.
         return Cache[143] ?? DecodeString(143, 1960, 7);
      }
      public static string GetString144()
      {
         return Cache[144] ?? DecodeString(144, 1967, 4);
      }
      public static string GetString145()
      {
         // 1971 + 39 = 2010. Entries 146 and 147 then add 11 and 60 bytes to reach 2081.
         return Cache[145] ?? DecodeString(145, 1971, 39);
      }
      public static string GetString146()
      {
         return Cache[146] ?? DecodeString(146, 2010, 11);
      }
      public static string GetString147()
      {
         return Cache[147] ?? DecodeString(147, 2021, 60);
      }
      public static string GetString148()
      {
         return Cache[148] ?? DecodeString(148, 2081, 5);
      }
      public static string GetString149()
      {
         // This six-byte entry sits between the five-byte entry 148 and the five-byte run that
         // starts at 2092.
         return Cache[149] ?? DecodeString(149, 2086, 6);
      }
      public static string GetString150()
      {
         // Entries 150 through 160 are eleven five-byte slices. Entry n starts at 2092 + 5 × (n −
         // 150), so entry 155 starts at 2117 and the run ends at 2147.
         return Cache[150] ?? DecodeString(150, 2092, 5);
      }
      public static string GetString151()
      {
         return Cache[151] ?? DecodeString(151, 2097, 5);
      }
      public static string GetString152()
      {
         return Cache[152] ?? DecodeString(152, 2102, 5);
      }
      public static string GetString153()
      {
         return Cache[153] ?? DecodeString(153, 2107, 5);
      }
      public static string GetString154()
      {
         return Cache[154] ?? DecodeString(154, 2112, 5);
      }
      public static string GetString155()
      {
         return Cache[155] ?? DecodeString(155, 2117, 5);
      }
      public static string GetString156()
      {
         return Cache[156] ?? DecodeString(156, 2122, 5);
      }
      public static string GetString157()
      {
         return Cache[157] ?? DecodeString(157, 2127, 5);
      }
      public static string GetString158()
      {
         return Cache[158] ?? DecodeString(158, 2132, 5);
      }
      public static string GetString159()
      {
         return Cache[159] ?? DecodeString(159, 2137, 5);
      }
      public static string GetString160()
      {
         return Cache[160] ?? DecodeString(160, 2142, 5);
      }
      public static string GetString161()
      {
         // 76 bytes from 2147 end at 2223, where the six-byte entry 162 begins.
         return Cache[161] ?? DecodeString(161, 2147, 76);
      }
      public static string GetString162()
      {
         return Cache[162] ?? DecodeString(162, 2223, 6);
      }
      public static string GetString163()
      {
         return Cache[163] ?? DecodeString(163, 2229, 1);
      }
      public static string GetString164()
      {
         return Cache[164] ?? DecodeString(164, 2230, 6);
      }
      public static string GetString165()
      {
         return Cache[165] ?? DecodeString(165, 2236, 5);
      }
      public static string GetString166()
      {
         return Cache[166] ?? DecodeString(166, 2241, 2);
      }
      public static string GetString167()
      {
         return Cache[167] ?? DecodeString(167, 2243, 30);
      }
      public static string GetString168()
      {
         // 117 bytes from 2273 end at 2390.
         return Cache[168] ?? DecodeString(168, 2273, 117);
      }
      public static string GetString169()
      {
         return Cache[169] ?? DecodeString(169, 2390, 6);
      }
      public static string GetString170()
      {
         return Cache[170] ?? DecodeString(170, 2396, 1);
      }
      public static string GetString171()
      {
         return Cache[171] ?? DecodeString(171, 2397, 25);
      }
      public static string GetString172()
      {
         return Cache[172] ?? DecodeString(172, 2422, 56);
      }
      public static string GetString173()
      {
         // Entries 173 through 175 take eight bytes each (2478, 2486, 2494). Entries 176 through
         // 178 take seven, and entries 179 and 180 take eight again.
         return Cache[173] ?? DecodeString(173, 2478, 8);
      }
      public static string GetString174()
      {
         return Cache[174] ?? DecodeString(174, 2486, 8);
      }
      public static string GetString175()
      {
         return Cache[175] ?? DecodeString(175, 2494, 8);
      }
      public static string GetString176()
      {
         return Cache[176] ?? DecodeString(176, 2502, 7);
      }
      public static string GetString177()
      {
         return Cache[177] ?? DecodeString(177, 2509, 7);
      }
      public static string GetString178()
      {
         return Cache[178] ?? DecodeString(178, 2516, 7);
      }
      public static string GetString179()
      {
         return Cache[179] ?? DecodeString(179, 2523, 8);
      }
      public static string GetString180()
      {
         return Cache[180] ?? DecodeString(180, 2531, 8);
      }
      public static string GetString181()
      {
         // 27 bytes from 2539 end at 2566, where the single-byte entries 182 and 183 sit.
         return Cache[181] ?? DecodeString(181, 2539, 27);
      }
      public static string GetString182()
      {
         return Cache[182] ?? DecodeString(182, 2566, 1);
      }
      public static string GetString183()
      {
         return Cache[183] ?? DecodeString(183, 2567, 1);
      }
      public static string GetString184()
      {
         return Cache[184] ?? DecodeString(184, 2568, 24);
      }
      public static string GetString185()
      {
         return Cache[185] ?? DecodeString(185, 2592, 7);
      }
      public static string GetString186()
      {
         return Cache[186] ?? DecodeString(186, 2599, 76);
      }
      public static string GetString187()
      {
         // 130 bytes from 2675 end at 2805, the start of the largest entry.
         return Cache[187] ?? DecodeString(187, 2675, 130);
      }
      public static string GetString188()
      {
         // At 218 bytes, from 2805 to 3023, this is the largest slice in the table. Its string
         // holds at most 218 characters, and fewer if the slice contains multibyte sequences.
         return Cache[188] ?? DecodeString(188, 2805, 218);
      }
      public static string GetString189()
      {
         // Two bytes at 3023, so the six-byte run starts at 3025.
         return Cache[189] ?? DecodeString(189, 3023, 2);
      }
      public static string GetString190()
      {
         // Opens the longest run: entries 190 through 295, which are 106 slices of six bytes each.
         // Entry n starts at 3025 + 6 × (n − 190). For entry 250 that gives 3025 + 360 = 3385,
         // matching GetString250.
         return Cache[190] ?? DecodeString(190, 3025, 6);
      }
      public static string GetString191()
      {
         return Cache[191] ?? DecodeString(191, 3031, 6);
      }
      public static string GetString192()
      {
         return Cache[192] ?? DecodeString(192, 3037, 6);
      }
      public static string GetString193()
      {
         return Cache[193] ?? DecodeString(193, 3043, 6);
      }
      public static string GetString194()
      {
         return Cache[194] ?? DecodeString(194, 3049, 6);
      }
      public static string GetString195()
      {
         return Cache[195] ?? DecodeString(195, 3055, 6);
      }
      public static string GetString196()
      {
         return Cache[196] ?? DecodeString(196, 3061, 6);
      }
      public static string GetString197()
      {
         return Cache[197] ?? DecodeString(197, 3067, 6);
      }
      public static string GetString198()
      {
         return Cache[198] ?? DecodeString(198, 3073, 6);
      }
      public static string GetString199()
      {
         return Cache[199] ?? DecodeString(199, 3079, 6);
      }
      public static string GetString200()
      {
         return Cache[200] ?? DecodeString(200, 3085, 6);
      }
      public static string GetString201()
      {
         return Cache[201] ?? DecodeString(201, 3091, 6);
      }
      public static string GetString202()
      {
         return Cache[202] ?? DecodeString(202, 3097, 6);
      }
      public static string GetString203()
      {
         return Cache[203] ?? DecodeString(203, 3103, 6);
      }
      public static string GetString204()
      {
         return Cache[204] ?? DecodeString(204, 3109, 6);
      }
      public static string GetString205()
      {
         return Cache[205] ?? DecodeString(205, 3115, 6);
      }
      public static string GetString206()
      {
         return Cache[206] ?? DecodeString(206, 3121, 6);
      }
      public static string GetString207()
      {
         return Cache[207] ?? DecodeString(207, 3127, 6);
      }
      public static string GetString208()
      {
         return Cache[208] ?? DecodeString(208, 3133, 6);
      }
      public static string GetString209()
      {
         return Cache[209] ?? DecodeString(209, 3139, 6);
      }
      public static string GetString210()
      {
         return Cache[210] ?? DecodeString(210, 3145, 6);
      }
      public static string GetString211()
      {
         return Cache[211] ?? DecodeString(211, 3151, 6);
      }
      public static string GetString212()
      {
         return Cache[212] ?? DecodeString(212, 3157, 6);
      }
      public static string GetString213()
      {
         return Cache[213] ?? DecodeString(213, 3163, 6);
      }
      public static string GetString214()
      {
         return Cache[214] ?? DecodeString(214, 3169, 6);
      }
      public static string GetString215()
      {
         return Cache[215] ?? DecodeString(215, 3175, 6);
      }
      public static string GetString216()
      {
         return Cache[216] ?? DecodeString(216, 3181, 6);
      }
      public static string GetString217()
      {
         return Cache[217] ?? DecodeString(217, 3187, 6);
      }
      public static string GetString218()
      {
         return Cache[218] ?? DecodeString(218, 3193, 6);
      }
      public static string GetString219()
      {
         return Cache[219] ?? DecodeString(219, 3199, 6);
      }
      public static string GetString220()
      {
         return Cache[220] ?? DecodeString(220, 3205, 6);
      }
      public static string GetString221()
      {
         return Cache[221] ?? DecodeString(221, 3211, 6);
      }
      public static string GetString222()
      {
         return Cache[222] ?? DecodeString(222, 3217, 6);
      }
      public static string GetString223()
      {
         return Cache[223] ?? DecodeString(223, 3223, 6);
      }
      public static string GetString224()
      {
         return Cache[224] ?? DecodeString(224, 3229, 6);
      }
      public static string GetString225()
      {
         return Cache[225] ?? DecodeString(225, 3235, 6);
      }
      public static string GetString226()
      {
         return Cache[226] ?? DecodeString(226, 3241, 6);
      }
      public static string GetString227()
      {
         return Cache[227] ?? DecodeString(227, 3247, 6);
      }
      public static string GetString228()
      {
         return Cache[228] ?? DecodeString(228, 3253, 6);
      }
      public static string GetString229()
      {
         return Cache[229] ?? DecodeString(229, 3259, 6);
      }
      public static string GetString230()
      {
         return Cache[230] ?? DecodeString(230, 3265, 6);
      }
      public static string GetString231()
      {
         return Cache[231] ?? DecodeString(231, 3271, 6);
      }
      public static string GetString232()
      {
         return Cache[232] ?? DecodeString(232, 3277, 6);
      }
      public static string GetString233()
      {
         return Cache[233] ?? DecodeString(233, 3283, 6);
      }
      public static string GetString234()
      {
         return Cache[234] ?? DecodeString(234, 3289, 6);
      }
      public static string GetString235()
      {
         return Cache[235] ?? DecodeString(235, 3295, 6);
      }
      public static string GetString236()
      {
         return Cache[236] ?? DecodeString(236, 3301, 6);
      }
      public static string GetString237()
      {
         return Cache[237] ?? DecodeString(237, 3307, 6);
      }
      public static string GetString238()
      {
         return Cache[238] ?? DecodeString(238, 3313, 6);
      }
      public static string GetString239()
      {
         return Cache[239] ?? DecodeString(239, 3319, 6);
      }
      public static string GetString240()
      {
         return Cache[240] ?? DecodeString(240, 3325, 6);
      }
      public static string GetString241()
      {
         return Cache[241] ?? DecodeString(241, 3331, 6);
      }
      public static string GetString242()
      {
         return Cache[242] ?? DecodeString(242, 3337, 6);
      }
      public static string GetString243()
      {
         return Cache[243] ?? DecodeString(243, 3343, 6);
      }
      public static string GetString244()
      {
         return Cache[244] ?? DecodeString(244, 3349, 6);
      }
      public static string GetString245()
      {
         return Cache[245] ?? DecodeString(245, 3355, 6);
      }
      public static string GetString246()
      {
         return Cache[246] ?? DecodeString(246, 3361, 6);
      }
      public static string GetString247()
      {
         return Cache[247] ?? DecodeString(247, 3367, 6);
      }
      public static string GetString248()
      {
         return Cache[248] ?? DecodeString(248, 3373, 6);
      }
      public static string GetString249()
      {
         return Cache[249] ?? DecodeString(249, 3379, 6);
      }
      public static string GetString250()
      {
         // 3385, which is 60 entries of six bytes past 3025.
         return Cache[250] ?? DecodeString(250, 3385, 6);
      }
      public static string GetString251()
      {
         return Cache[251] ?? DecodeString(251, 3391, 6);
      }
      public static string GetString252()
      {
         return Cache[252] ?? DecodeString(252, 3397, 6);
      }
      public static string GetString253()
      {
         return Cache[253] ?? DecodeString(253, 3403, 6);
      }
      public static string GetString254()
      {
         return Cache[254] ?? DecodeString(254, 3409, 6);
      }
      public static string GetString255()
      {
         return Cache[255] ?? DecodeString(255, 3415, 6);
      }
      public static string GetString256()
      {
         return Cache[256] ?? DecodeString(256, 3421, 6);
      }
      public static string GetString257()
      {
         return Cache[257] ?? DecodeString(257, 3427, 6);
      }
      public static string GetString258()
      {
         return Cache[258] ?? DecodeString(258, 3433, 6);
      }
      public static string GetString259()
      {
         return Cache[259] ?? DecodeString(259, 3439, 6);
      }
      public static string GetString260()
      {
         return Cache[260] ?? DecodeString(260, 3445, 6);
      }
      public static string GetString261()
      {
         return Cache[261] ?? DecodeString(261, 3451, 6);
      }
      public static string GetString262()
      {
         return Cache[262] ?? DecodeString(262, 3457, 6);
      }
      public static string GetString263()
      {
         return Cache[263] ?? DecodeString(263, 3463, 6);
      }
      public static string GetString264()
      {
         return Cache[264] ?? DecodeString(264, 3469, 6);
      }
      public static string GetString265()
      {
         return Cache[265] ?? DecodeString(265, 3475, 6);
      }
      public static string GetString266()
      {
         return Cache[266] ?? DecodeString(266, 3481, 6);
      }
      public static string GetString267()
      {
         return Cache[267] ?? DecodeString(267, 3487, 6);
      }
      public static string GetString268()
      {
         return Cache[268] ?? DecodeString(268, 3493, 6);
      }
      public static string GetString269()
      {
         return Cache[269] ?? DecodeString(269, 3499, 6);
      }
      public static string GetString270()
      {
         return Cache[270] ?? DecodeString(270, 3505, 6);
      }
      public static string GetString271()
      {
         return Cache[271] ?? DecodeString(271, 3511, 6);
      }
      public static string GetString272()
      {
         return Cache[272] ?? DecodeString(272, 3517, 6);
      }
      public static string GetString273()
      {
         return Cache[273] ?? DecodeString(273, 3523, 6);
      }
      public static string GetString274()
      {
         return Cache[274] ?? DecodeString(274, 3529, 6);
      }
      public static string GetString275()
      {
         return Cache[275] ?? DecodeString(275, 3535, 6);
      }
      public static string GetString276()
      {
         return Cache[276] ?? DecodeString(276, 3541, 6);
      }
      public static string GetString277()
      {
         return Cache[277] ?? DecodeString(277, 3547, 6);
      }
      public static string GetString278()
      {
         return Cache[278] ?? DecodeString(278, 3553, 6);
      }
      public static string GetString279()
      {
         return Cache[279] ?? DecodeString(279, 3559, 6);
      }
      public static string GetString280()
      {
         return Cache[280] ?? DecodeString(280, 3565, 6);
      }
      public static string GetString281()
      {
         return Cache[281] ?? DecodeString(281, 3571, 6);
      }
      public static string GetString282()
      {
         return Cache[282] ?? DecodeString(282, 3577, 6);
      }
      public static string GetString283()
      {
         return Cache[283] ?? DecodeString(283, 3583, 6);
      }
      public static string GetString284()
      {
         return Cache[284] ?? DecodeString(284, 3589, 6);
      }
      public static string GetString285()
      {
         return Cache[285] ?? DecodeString(285, 3595, 6);
      }
      public static string GetString286()
      {
         return Cache[286] ?? DecodeString(286, 3601, 6);
      }
      public static string GetString287()
      {
         return Cache[287] ?? DecodeString(287, 3607, 6);
      }
      public static string GetString288()
      {
         return Cache[288] ?? DecodeString(288, 3613, 6);
      }
      public static string GetString289()
      {
         return Cache[289] ?? DecodeString(289, 3619, 6);
      }
      public static string GetString290()
      {
         return Cache[290] ?? DecodeString(290, 3625, 6);
      }
      public static string GetString291()
      {
         return Cache[291] ?? DecodeString(291, 3631, 6);
      }
      public static string GetString292()
      {
         return Cache[292] ?? DecodeString(292, 3637, 6);
      }
      public static string GetString293()
      {
         return Cache[293] ?? DecodeString(293, 3643, 6);
      }
      public static string GetString294()
      {
         return Cache[294] ?? DecodeString(294, 3649, 6);
      }
      public static string GetString295()
      {
         // This is the last six-byte entry: 3655 + 6 = 3661, which equals 3025 + 636 and is where
         // the seven-byte entry 296 starts.
         return Cache[295] ?? DecodeString(295, 3655, 6);
      }
      public static string GetString296()
      {
         return Cache[296] ?? DecodeString(296, 3661, 7);
      }
      public static string GetString297()
      {
         // Entries 297 through 299 span 32, 48 and 32 bytes, moving from 3668 to 3780.
         return Cache[297] ?? DecodeString(297, 3668, 32);
      }
      public static string GetString298()
      {
         return Cache[298] ?? DecodeString(298, 3700, 48);
      }
      public static string GetString299()
      {
         return Cache[299] ?? DecodeString(299, 3748, 32);
      }
      public static string GetString300()
      {
         return Cache[300] ?? DecodeString(300, 3780, 11);
      }
      public static string GetString301()
      {
         // At 200 bytes, from 3791 to 3991, this is the second-largest slice after entry 188.
         return Cache[301] ?? DecodeString(301, 3791, 200);
      }
      public static string GetString302()
      {
         // 3991 + 109 = 4100. Entries 303 and 304 then add 43 and 44 bytes to reach 4187.
         return Cache[302] ?? DecodeString(302, 3991, 109);
      }
      public static string GetString303()
      {
         return Cache[303] ?? DecodeString(303, 4100, 43);
      }
      public static string GetString304()
      {
         return Cache[304] ?? DecodeString(304, 4143, 44);
      }
      public static string GetString305()
      {
         // A single byte at 4187, followed by the 35-byte entry 306.
         return Cache[305] ?? DecodeString(305, 4187, 1);
      }
      public static string GetString306()
      {
         return Cache[306] ?? DecodeString(306, 4188, 35);
      }
      public static string GetString307()
      {
         return Cache[307] ?? DecodeString(307, 4223, 9);
      }
      public static string GetString308()
      {
         return Cache[308] ?? DecodeString(308, 4232, 2);
      }
      public static string GetString309()
      {
         return Cache[309] ?? DecodeString(309, 4234, 48);
      }
      public static string GetString310()
      {
         // A single byte at 4282, between the 48-byte entry 309 and the 44-byte entry 311.
         return Cache[310] ?? DecodeString(310, 4282, 1);
      }
      public static string GetString311()
      {
         return Cache[311] ?? DecodeString(311, 4283, 44);
      }
      public static string GetString312()
      {
         // 93 bytes from 4327 end at 4420.
         return Cache[312] ?? DecodeString(312, 4327, 93);
      }
      public static string GetString313()
      {
         return Cache[313] ?? DecodeString(313, 4420, 31);
      }
      public static string GetString314()
      {
         return Cache[314] ?? DecodeString(314, 4451, 30);
      }
      public static string GetString315()
      {
         return Cache[315] ?? DecodeString(315, 4481, 1);
      }
      public static string GetString316()
      {
         return Cache[316] ?? DecodeString(316, 4482, 63);
      }
      public static string GetString317()
      {
         return Cache[317] ?? DecodeString(317, 4545, 56);
      }
      public static string GetString318()
      {
         return Cache[318] ?? DecodeString(318, 4601, 31);
      }
      public static string GetString319()
      {
         // 138 bytes from 4632 end at 4770, where the two-byte entry 320 starts.
         return Cache[319] ?? DecodeString(319, 4632, 138);
      }
      public static string GetString320()
      {
         return Cache[320] ?? DecodeString(320, 4770, 2);
      }
      public static string GetString321()
      {
         // Entries 321 through 324 are single bytes at 4772, 4773, 4774 and 4775.
         return Cache[321] ?? DecodeString(321, 4772, 1);
      }
      public static string GetString322()
      {
         return Cache[322] ?? DecodeString(322, 4773, 1);
      }
      public static string GetString323()
      {
         return Cache[323] ?? DecodeString(323, 4774, 1);
      }
      public static string GetString324()
      {
         return Cache[324] ?? DecodeString(324, 4775, 1);
      }
      public static string GetString325()
      {
         // Entries 325 through 337 are thirteen two-byte slices starting at 4776. Entry n starts
         // at 4776 + 2 × (n − 325), and the run ends at 4802.
         return Cache[325] ?? DecodeString(325, 4776, 2);
      }
      public static string GetString326()
      {
         return Cache[326] ?? DecodeString(326, 4778, 2);
      }
      public static string GetString327()
      {
         return Cache[327] ?? DecodeString(327, 4780, 2);
      }
      public static string GetString328()
      {
         return Cache[328] ?? DecodeString(328, 4782, 2);
      }
      public static string GetString329()
      {
         return Cache[329] ?? DecodeString(329, 4784, 2);
      }
      public static string GetString330()
      {
         return Cache[330] ?? DecodeString(330, 4786, 2);
      }
      public static string GetString331()
      {
         return Cache[331] ?? DecodeString(331, 4788, 2);
      }
      public static string GetString332()
      {
         return Cache[332] ?? DecodeString(332, 4790, 2);
      }
      public static string GetString333()
      {
         return Cache[333] ?? DecodeString(333, 4792, 2);
      }
      public static string GetString334()
      {
         return Cache[334] ?? DecodeString(334, 4794, 2);
      }
      public static string GetString335()
      {
         return Cache[335] ?? DecodeString(335, 4796, 2);
      }
      public static string GetString336()
      {
         return Cache[336] ?? DecodeString(336, 4798, 2);
      }
      public static string GetString337()
      {
         return Cache[337] ?? DecodeString(337, 4800, 2);
      }
      public static string GetString338()
      {
         // A single byte at 4802 breaks the two-byte pattern. Entries 339 through 343 resume at
         // 4803 with two bytes each and end at 4813.
         return Cache[338] ?? DecodeString(338, 4802, 1);
      }
      public static string GetString339()
      {
         return Cache[339] ?? DecodeString(339, 4803, 2);
      }
      public static string GetString340()
      {
         return Cache[340] ?? DecodeString(340, 4805, 2);
      }
      public static string GetString341()
      {
         return Cache[341] ?? DecodeString(341, 4807, 2);
      }
      public static string GetString342()
      {
         return Cache[342] ?? DecodeString(342, 4809, 2);
      }
      public static string GetString343()
      {
         return Cache[343] ?? DecodeString(343, 4811, 2);
      }
      public static string GetString344()
      {
         // Starts the final run: entries 344 through 374, which are thirty-one nine-byte slices.
         // Entry n starts at 4813 + 9 × (n − 344), so entry 360 starts at 4813 + 144 = 4957.
         return Cache[344] ?? DecodeString(344, 4813, 9);
      }
      public static string GetString345()
      {
         return Cache[345] ?? DecodeString(345, 4822, 9);
      }
      public static string GetString346()
      {
         return Cache[346] ?? DecodeString(346, 4831, 9);
      }
      public static string GetString347()
      {
         return Cache[347] ?? DecodeString(347, 4840, 9);
      }
      public static string GetString348()
      {
         return Cache[348] ?? DecodeString(348, 4849, 9);
      }
      public static string GetString349()
      {
         return Cache[349] ?? DecodeString(349, 4858, 9);
      }
      public static string GetString350()
      {
         return Cache[350] ?? DecodeString(350, 4867, 9);
      }
      public static string GetString351()
      {
         return Cache[351] ?? DecodeString(351, 4876, 9);
      }
      public static string GetString352()
      {
         return Cache[352] ?? DecodeString(352, 4885, 9);
      }
      public static string GetString353()
      {
         return Cache[353] ?? DecodeString(353, 4894, 9);
      }
      public static string GetString354()
      {
         return Cache[354] ?? DecodeString(354, 4903, 9);
      }
      public static string GetString355()
      {
         return Cache[355] ?? DecodeString(355, 4912, 9);
      }
      public static string GetString356()
      {
         return Cache[356] ?? DecodeString(356, 4921, 9);
      }
      public static string GetString357()
      {
         return Cache[357] ?? DecodeString(357, 4930, 9);
      }
      public static string GetString358()
      {
         return Cache[358] ?? DecodeString(358, 4939, 9);
      }
      public static string GetString359()
      {
         return Cache[359] ?? DecodeString(359, 4948, 9);
      }
      public static string GetString360()
      {
         // 4957, matching the run formula with n = 360.
         return Cache[360] ?? DecodeString(360, 4957, 9);
      }
      public static string GetString361()
      {
         return Cache[361] ?? DecodeString(361, 4966, 9);
      }
      public static string GetString362()
      {
         return Cache[362] ?? DecodeString(362, 4975, 9);
      }
      public static string GetString363()
      {
         return Cache[363] ?? DecodeString(363, 4984, 9);
      }
      public static string GetString364()
      {
         return Cache[364] ?? DecodeString(364, 4993, 9);
      }
      public static string GetString365()
      {
         return Cache[365] ?? DecodeString(365, 5002, 9);
      }
      public static string GetString366()
      {
         return Cache[366] ?? DecodeString(366, 5011, 9);
      }
      public static string GetString367()
      {
         return Cache[367] ?? DecodeString(367, 5020, 9);
      }
      public static string GetString368()
      {
         return Cache[368] ?? DecodeString(368, 5029, 9);
      }
      public static string GetString369()
      {
         return Cache[369] ?? DecodeString(369, 5038, 9);
      }
      public static string GetString370()
      {
         return Cache[370] ?? DecodeString(370, 5047, 9);
      }
      public static string GetString371()
      {
         return Cache[371] ?? DecodeString(371, 5056, 9);
      }
      public static string GetString372()
      {
         return Cache[372] ?? DecodeString(372, 5065, 9);
      }
      public static string GetString373()
      {
         return Cache[373] ?? DecodeString(373, 5074, 9);
      }
      /// <summary>
      /// Slot 374 is the highest index any getter reads, which is why Cache needs at least 375
      /// slots.
      /// </summary>
      public static string GetString374()
      {
         // Reads bytes 5083 through 5091, so 5092 is the smallest Utf8Bytes length that lets every
         // getter decode. With a shorter buffer, this call and any other slice reaching past the
         // end throw ArgumentOutOfRangeException on first request.
         return Cache[374] ?? DecodeString(374, 5083, 9);
      }
   }
}
