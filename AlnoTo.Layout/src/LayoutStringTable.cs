/*
 * Returns fixed texts, each from its own getter, by decoding a slice of the shared static byte
 * array ctk as UTF-8 and keeping the result in the shared static string array ctl. A getter reads
 * its ctl slot first and calls ReadString only when that slot is null, so a text is normally
 * decoded once and then served from the cache. Both arrays are shared by every getter and are
 * filled outside this class, so they must be in place before the first getter runs. The class part
 * shown declares only static fields and static methods, so the StructLayout attribute, which
 * governs instance field layout and string marshaling, has nothing here to act on.
 */
namespace AlnoTo.Layout;

[global::System.Runtime.InteropServices.StructLayout(global::System.Runtime.InteropServices.LayoutKind.Auto, CharSet = global::System.Runtime.InteropServices.CharSet.Auto)]
internal partial class LayoutStringTable
{
	/// <summary>
	/// Holds the UTF-8 bytes of every text in this table, back to back, with no separators or
	/// length prefixes. Each getter carries its own byte offset and byte length, so this array and
	/// those number pairs must change together. The last getter reads bytes 4309 to 4316, so the
	/// array needs at least 4317 bytes. Nothing in this class assigns it. It has to be filled
	/// before the first getter runs, or that call throws a NullReferenceException.
	/// </summary>
	internal static byte[] ctk;

	/// <summary>
	/// Cache of decoded texts, one slot per getter, slots 0 to 354, so it needs at least 355
	/// elements. A null slot means the text has not been decoded yet. Like ctk, it is not assigned
	/// here and must exist before any getter is called. Setting a slot back to null makes the next
	/// call decode again. Writing another string into a slot makes that getter return it instead of
	/// the bytes.
	/// </summary>
	internal static string[] ctl;

	/// <summary>
	/// Decodes length bytes starting at offset, stores the result in slot index and returns it.
	/// Offset and length count bytes, not characters, so a 2-byte entry can decode to a single
	/// character when it holds one two-byte UTF-8 sequence. A zero-length range would decode to an
	/// empty string, which is not null, so even that would be cached after the first call.
	/// </summary>
	private static string ReadString(int index, int offset, int length)
	{
		// Encoding.UTF8 does not throw on malformed input. Any invalid sequence becomes U+FFFD,
		// including one cut in half by a wrong offset or length. A range that runs past the end of
		// ctk throws ArgumentOutOfRangeException, and in that case nothing is cached. GetString
		// never returns null, so once the result is stored, the ?? in the getter stops any further
		// decoding.
		string text = global::System.Text.Encoding.UTF8.GetString(ctk, offset, length);
		// There is no lock. Two threads that miss the cache at the same moment each decode and
		// each store. The texts are equal and the later store wins, but the two callers may hold
		// different string instances, so results should be compared with string equality, not
		// reference equality.
		ctl[index] = text;
		// Returning the local rather than reading ctl[index] again means the caller gets the text
		// it just decoded, even if another thread writes the same slot between the store and the
		// return.
		return text;
	}

	/// <summary>
	/// Every getter follows one pattern: return slot N if it is filled, otherwise decode the
	/// getter's byte range into slot N. The index passed to ReadString must be the same slot the
	/// getter checks. If the two differ, this getter decodes on every call and overwrites the text
	/// another getter returns.
	/// </summary>
	public static string A()
	{
		// The ranges are contiguous: each offset is the previous offset plus the previous length.
		// This entry covers bytes 0 to 12, so the next getter starts at 0 + 13 = 13, and the one
		// after that at 13 + 3 = 16. Changing any length in the middle shifts every later offset.
		return ctl[0] ?? ReadString(0, 0, 13);
	}

	/// <summary>
	/// Methods appear in slot order, and slot order is also offset order. The alternating upper-
	/// and lower-case names take consecutive slots, so the slot number in the body is the only
	/// reliable key, not the name.
	/// </summary>
	public static string a()
	{
		// Slot 1 sits directly after slot 0. Its offset 13 equals A's 0 + 13, and 13 + 3 = 16 is
		// where B begins. Three bytes hold at most three ASCII characters, or fewer characters if
		// any of them use multi-byte UTF-8.
		return ctl[1] ?? ReadString(1, 13, 3);
	}

	public static string B()
	{
		// Bytes 16 to 27. 16 + 12 = 28 is b's offset. The slot number appears twice on this line,
		// once in the ctl read and once as ReadString's first argument, so moving the entry means
		// changing both.
		return ctl[2] ?? ReadString(2, 16, 12);
	}

	public static string b()
	{
		return ctl[3] ?? ReadString(3, 28, 15);
	}

	public static string C()
	{
		// C and c both take 16 bytes, at 43 and 59. 59 + 16 = 75 is where D starts.
		return ctl[4] ?? ReadString(4, 43, 16);
	}

	public static string c()
	{
		return ctl[5] ?? ReadString(5, 59, 16);
	}

	public static string D()
	{
		return ctl[6] ?? ReadString(6, 75, 17);
	}

	public static string d()
	{
		return ctl[7] ?? ReadString(7, 92, 18);
	}

	public static string E()
	{
		return ctl[8] ?? ReadString(8, 110, 15);
	}

	public static string e()
	{
		return ctl[9] ?? ReadString(9, 125, 14);
	}

	public static string F()
	{
		return ctl[10] ?? ReadString(10, 139, 15);
	}

	public static string f()
	{
		return ctl[11] ?? ReadString(11, 154, 15);
	}

	public static string G()
	{
		return ctl[12] ?? ReadString(12, 169, 17);
	}

	public static string g()
	{
		return ctl[13] ?? ReadString(13, 186, 22);
	}

	public static string H()
	{
		return ctl[14] ?? ReadString(14, 208, 20);
	}

	public static string h()
	{
		return ctl[15] ?? ReadString(15, 228, 21);
	}

	public static string I()
	{
		return ctl[16] ?? ReadString(16, 249, 22);
	}

	public static string i()
	{
		return ctl[17] ?? ReadString(17, 271, 22);
	}

	public static string J()
	{
		return ctl[18] ?? ReadString(18, 293, 18);
	}

	public static string j()
	{
		return ctl[19] ?? ReadString(19, 311, 19);
	}

	public static string K()
	{
		return ctl[20] ?? ReadString(20, 330, 20);
	}

	public static string k()
	{
		// The length drops to 10 here, so k spans 350 to 359 and L begins at 360. Neighbouring
		// lengths vary freely. Only the running sum of lengths fixes each offset.
		return ctl[21] ?? ReadString(21, 350, 10);
	}

	public static string L()
	{
		return ctl[22] ?? ReadString(22, 360, 11);
	}

	public static string l()
	{
		return ctl[23] ?? ReadString(23, 371, 15);
	}

	public static string M()
	{
		return ctl[24] ?? ReadString(24, 386, 15);
	}

	public static string m()
	{
		return ctl[25] ?? ReadString(25, 401, 16);
	}

	public static string N()
	{
		// If ctk is shorter than 429 bytes, GetString throws ArgumentOutOfRangeException and slot
		// 26 stays null. A later call then tries the decode again, so it can succeed once ctk has
		// been given enough bytes.
		return ctl[26] ?? ReadString(26, 417, 12);
	}

	public static string n()
	{
		return ctl[27] ?? ReadString(27, 429, 9);
	}

	public static string O()
	{
		// If ctl has fewer than 29 elements, reading ctl[28] throws IndexOutOfRangeException
		// before ctk is touched. A cache array that is too short therefore fails even when the
		// bytes are present.
		return ctl[28] ?? ReadString(28, 438, 10);
	}

	public static string o()
	{
		return ctl[29] ?? ReadString(29, 448, 13);
	}

	public static string P()
	{
		return ctl[30] ?? ReadString(30, 461, 10);
	}

	public static string p()
	{
		return ctl[31] ?? ReadString(31, 471, 14);
	}

	public static string Q()
	{
		return ctl[32] ?? ReadString(32, 485, 8);
	}

	public static string q()
	{
		return ctl[33] ?? ReadString(33, 493, 9);
	}

	public static string R()
	{
		return ctl[34] ?? ReadString(34, 502, 11);
	}

	public static string r()
	{
		// Six bytes, 513 to 518. From S at 519 through u at 554, the six getters in slots 36 to 41
		// take 7 bytes each, so their offsets climb by 7: 519, 526, 533, 540, 547 and 554.
		return ctl[35] ?? ReadString(35, 513, 6);
	}

	public static string S()
	{
		return ctl[36] ?? ReadString(36, 519, 7);
	}

	public static string s()
	{
		return ctl[37] ?? ReadString(37, 526, 7);
	}

	public static string T()
	{
		return ctl[38] ?? ReadString(38, 533, 7);
	}

	public static string t()
	{
		return ctl[39] ?? ReadString(39, 540, 7);
	}

	public static string U()
	{
		return ctl[40] ?? ReadString(40, 547, 7);
	}

	public static string u()
	{
		return ctl[41] ?? ReadString(41, 554, 7);
	}

	public static string V()
	{
		return ctl[42] ?? ReadString(42, 561, 13);
	}

	public static string v()
	{
		return ctl[43] ?? ReadString(43, 574, 13);
	}

	public static string W()
	{
		return ctl[44] ?? ReadString(44, 587, 13);
	}

	public static string w()
	{
		return ctl[45] ?? ReadString(45, 600, 10);
	}

	public static string X()
	{
		return ctl[46] ?? ReadString(46, 610, 12);
	}

	public static string x()
	{
		return ctl[47] ?? ReadString(47, 622, 11);
	}

	public static string Y()
	{
		return ctl[48] ?? ReadString(48, 633, 11);
	}

	public static string y()
	{
		return ctl[49] ?? ReadString(49, 644, 11);
	}

	public static string Z()
	{
		return ctl[50] ?? ReadString(50, 655, 11);
	}

	public static string z()
	{
		return ctl[51] ?? ReadString(51, 666, 10);
	}

	/// <summary>
	/// Slot 52 follows z at slot 51. The two-letter names begin here, but the numbering does not
	/// restart. The offset is z's 666 + 10 = 676.
	/// </summary>
	public static string aA()
	{
		return ctl[52] ?? ReadString(52, 676, 14);
	}

	public static string aa()
	{
		return ctl[53] ?? ReadString(53, 690, 8);
	}

	public static string aB()
	{
		return ctl[54] ?? ReadString(54, 698, 22);
	}

	public static string ab()
	{
		return ctl[55] ?? ReadString(55, 720, 20);
	}

	public static string aC()
	{
		return ctl[56] ?? ReadString(56, 740, 12);
	}

	public static string ac()
	{
		// Four bytes, 752 to 755. Apart from a's 3, this is the shortest range so far. aD then
		// starts at 756.
		return ctl[57] ?? ReadString(57, 752, 4);
	}

	public static string aD()
	{
		return ctl[58] ?? ReadString(58, 756, 6);
	}

	public static string ad()
	{
		return ctl[59] ?? ReadString(59, 762, 6);
	}

	public static string aE()
	{
		return ctl[60] ?? ReadString(60, 768, 13);
	}

	public static string ae()
	{
		// Four bytes again, 781 to 784, so aF begins at 785. aF, af, aG and ag then take 6 bytes
		// each.
		return ctl[61] ?? ReadString(61, 781, 4);
	}

	public static string aF()
	{
		return ctl[62] ?? ReadString(62, 785, 6);
	}

	public static string af()
	{
		return ctl[63] ?? ReadString(63, 791, 6);
	}

	public static string aG()
	{
		return ctl[64] ?? ReadString(64, 797, 6);
	}

	public static string ag()
	{
		return ctl[65] ?? ReadString(65, 803, 6);
	}

	public static string aH()
	{
		return ctl[66] ?? ReadString(66, 809, 15);
	}

	public static string ah()
	{
		return ctl[67] ?? ReadString(67, 824, 11);
	}

	public static string aI()
	{
		return ctl[68] ?? ReadString(68, 835, 11);
	}

	public static string ai()
	{
		return ctl[69] ?? ReadString(69, 846, 11);
	}

	public static string aJ()
	{
		return ctl[70] ?? ReadString(70, 857, 17);
	}

	public static string aj()
	{
		return ctl[71] ?? ReadString(71, 874, 16);
	}

	public static string aK()
	{
		return ctl[72] ?? ReadString(72, 890, 16);
	}

	public static string ak()
	{
		return ctl[73] ?? ReadString(73, 906, 15);
	}

	public static string aL()
	{
		return ctl[74] ?? ReadString(74, 921, 16);
	}

	public static string al()
	{
		return ctl[75] ?? ReadString(75, 937, 14);
	}

	public static string aM()
	{
		return ctl[76] ?? ReadString(76, 951, 15);
	}

	public static string am()
	{
		return ctl[77] ?? ReadString(77, 966, 11);
	}

	public static string aN()
	{
		return ctl[78] ?? ReadString(78, 977, 17);
	}

	public static string an()
	{
		return ctl[79] ?? ReadString(79, 994, 16);
	}

	public static string aO()
	{
		return ctl[80] ?? ReadString(80, 1010, 10);
	}

	public static string ao()
	{
		// Five bytes, 1020 to 1024, so aP starts at 1025. Slots 82 to 87, aP through ar, take 11
		// bytes each, at 1025, 1036, 1047, 1058, 1069 and 1080. That run ends at 1090, and aS
		// picks up at 1091.
		return ctl[81] ?? ReadString(81, 1020, 5);
	}

	public static string aP()
	{
		return ctl[82] ?? ReadString(82, 1025, 11);
	}

	public static string ap()
	{
		return ctl[83] ?? ReadString(83, 1036, 11);
	}

	public static string aQ()
	{
		return ctl[84] ?? ReadString(84, 1047, 11);
	}

	public static string aq()
	{
		return ctl[85] ?? ReadString(85, 1058, 11);
	}

	public static string aR()
	{
		return ctl[86] ?? ReadString(86, 1069, 11);
	}

	public static string ar()
	{
		return ctl[87] ?? ReadString(87, 1080, 11);
	}

	public static string aS()
	{
		return ctl[88] ?? ReadString(88, 1091, 8);
	}

	public static string @as()
	{
		return ctl[89] ?? ReadString(89, 1099, 8);
	}

	public static string aT()
	{
		return ctl[90] ?? ReadString(90, 1107, 8);
	}

	public static string at()
	{
		return ctl[91] ?? ReadString(91, 1115, 8);
	}

	public static string aU()
	{
		return ctl[92] ?? ReadString(92, 1123, 8);
	}

	public static string au()
	{
		return ctl[93] ?? ReadString(93, 1131, 9);
	}

	public static string aV()
	{
		return ctl[94] ?? ReadString(94, 1140, 9);
	}

	public static string av()
	{
		return ctl[95] ?? ReadString(95, 1149, 9);
	}

	public static string aW()
	{
		return ctl[96] ?? ReadString(96, 1158, 9);
	}

	public static string aw()
	{
		return ctl[97] ?? ReadString(97, 1167, 9);
	}

	public static string aX()
	{
		return ctl[98] ?? ReadString(98, 1176, 16);
	}

	public static string ax()
	{
		return ctl[99] ?? ReadString(99, 1192, 16);
	}

	public static string aY()
	{
		return ctl[100] ?? ReadString(100, 1208, 16);
	}

	public static string ay()
	{
		return ctl[101] ?? ReadString(101, 1224, 7);
	}

	public static string aZ()
	{
		return ctl[102] ?? ReadString(102, 1231, 7);
	}

	public static string az()
	{
		return ctl[103] ?? ReadString(103, 1238, 7);
	}

	public static string BA()
	{
		return ctl[104] ?? ReadString(104, 1245, 7);
	}

	public static string Ba()
	{
		// Ba through BD, slots 105 to 110, are six 14-byte entries at 1252, 1266, 1280, 1294, 1308
		// and 1322. They end at 1335.
		return ctl[105] ?? ReadString(105, 1252, 14);
	}

	public static string BB()
	{
		return ctl[106] ?? ReadString(106, 1266, 14);
	}

	public static string Bb()
	{
		return ctl[107] ?? ReadString(107, 1280, 14);
	}

	public static string BC()
	{
		return ctl[108] ?? ReadString(108, 1294, 14);
	}

	public static string Bc()
	{
		return ctl[109] ?? ReadString(109, 1308, 14);
	}

	public static string BD()
	{
		return ctl[110] ?? ReadString(110, 1322, 14);
	}

	public static string Bd()
	{
		// Four bytes, 1336 to 1339, break up the 14-byte run before them. The seven 12-byte
		// entries BE through BH, slots 112 to 118, follow from 1340 and end at 1423.
		return ctl[111] ?? ReadString(111, 1336, 4);
	}

	public static string BE()
	{
		return ctl[112] ?? ReadString(112, 1340, 12);
	}

	public static string Be()
	{
		return ctl[113] ?? ReadString(113, 1352, 12);
	}

	public static string BF()
	{
		return ctl[114] ?? ReadString(114, 1364, 12);
	}

	public static string Bf()
	{
		return ctl[115] ?? ReadString(115, 1376, 12);
	}

	public static string BG()
	{
		return ctl[116] ?? ReadString(116, 1388, 12);
	}

	public static string Bg()
	{
		return ctl[117] ?? ReadString(117, 1400, 12);
	}

	public static string BH()
	{
		return ctl[118] ?? ReadString(118, 1412, 12);
	}

	public static string Bh()
	{
		// Bh through Bj, slots 119 to 123, are 13 bytes each, starting at 1424 and ending at 1488.
		// BK then begins at 1489.
		return ctl[119] ?? ReadString(119, 1424, 13);
	}

	public static string BI()
	{
		return ctl[120] ?? ReadString(120, 1437, 13);
	}

	public static string Bi()
	{
		return ctl[121] ?? ReadString(121, 1450, 13);
	}

	public static string BJ()
	{
		return ctl[122] ?? ReadString(122, 1463, 13);
	}

	public static string Bj()
	{
		return ctl[123] ?? ReadString(123, 1476, 13);
	}

	public static string BK()
	{
		return ctl[124] ?? ReadString(124, 1489, 15);
	}

	public static string Bk()
	{
		return ctl[125] ?? ReadString(125, 1504, 15);
	}

	public static string BL()
	{
		return ctl[126] ?? ReadString(126, 1519, 15);
	}

	public static string Bl()
	{
		return ctl[127] ?? ReadString(127, 1534, 10);
	}

	public static string BM()
	{
		return ctl[128] ?? ReadString(128, 1544, 10);
	}

	public static string Bm()
	{
		return ctl[129] ?? ReadString(129, 1554, 10);
	}

	public static string BN()
	{
		return ctl[130] ?? ReadString(130, 1564, 10);
	}

	public static string Bn()
	{
		return ctl[131] ?? ReadString(131, 1574, 10);
	}

	public static string BO()
	{
		// Five bytes, 1584 to 1588. Bo, BP and Bp then take 6 bytes each at 1589, 1595 and 1601,
		// so BQ starts at 1607.
		return ctl[132] ?? ReadString(132, 1584, 5);
	}

	public static string Bo()
	{
		return ctl[133] ?? ReadString(133, 1589, 6);
	}

	public static string BP()
	{
		return ctl[134] ?? ReadString(134, 1595, 6);
	}

	public static string Bp()
	{
		return ctl[135] ?? ReadString(135, 1601, 6);
	}

	public static string BQ()
	{
		return ctl[136] ?? ReadString(136, 1607, 18);
	}

	public static string Bq()
	{
		return ctl[137] ?? ReadString(137, 1625, 18);
	}

	public static string BR()
	{
		return ctl[138] ?? ReadString(138, 1643, 18);
	}

	public static string Br()
	{
		// 25 bytes, 1661 to 1685. The three 18-byte entries before it, at 1607, 1625 and 1643, add
		// up to 54, which is why this one starts at 1607 + 54 = 1661.
		return ctl[139] ?? ReadString(139, 1661, 25);
	}

	public static string BS()
	{
		return ctl[140] ?? ReadString(140, 1686, 17);
	}

	public static string Bs()
	{
		// A 65-byte range, 1703 to 1767. If these bytes include multi-byte UTF-8 sequences, the
		// decoded string is shorter than 65 characters, so its Length need not match the byte
		// count given here.
		return ctl[141] ?? ReadString(141, 1703, 65);
	}

	public static string BT()
	{
		return ctl[142] ?? ReadString(142, 1768, 14);
	}

	public static string Bt()
	{
		return ctl[143] ?? ReadString(143, 1782, 28);
	}

	public static string BU()
	{
		// 46 bytes, 1810 to 1855. 1810 + 46 = 1856 is Bu's offset.
		return ctl[144] ?? ReadString(144, 1810, 46);
	}

	public static string Bu()
	{
		return ctl[145] ?? ReadString(145, 1856, 10);
	}

	public static string BV()
	{
		return ctl[146] ?? ReadString(146, 1866, 21);
	}

	public static string Bv()
	{
		// 45 bytes, 1887 to 1931, so BW starts at 1932.
		return ctl[147] ?? ReadString(147, 1887, 45);
	}

	public static string BW()
	{
		return ctl[148] ?? ReadString(148, 1932, 9);
	}

	public static string Bw()
	{
		return ctl[149] ?? ReadString(149, 1941, 8);
	}

	public static string BX()
	{
		return ctl[150] ?? ReadString(150, 1949, 6);
	}

	public static string Bx()
	{
		return ctl[151] ?? ReadString(151, 1955, 6);
	}

	public static string BY()
	{
		return ctl[152] ?? ReadString(152, 1961, 7);
	}

	public static string By()
	{
		return ctl[153] ?? ReadString(153, 1968, 7);
	}

	public static string BZ()
	{
		return ctl[154] ?? ReadString(154, 1975, 10);
	}

	public static string Bz()
	{
		return ctl[155] ?? ReadString(155, 1985, 10);
	}

	public static string bA()
	{
		return ctl[156] ?? ReadString(156, 1995, 10);
	}

	public static string ba()
	{
		return ctl[157] ?? ReadString(157, 2005, 10);
	}

	public static string bB()
	{
		return ctl[158] ?? ReadString(158, 2015, 9);
	}

	public static string bb()
	{
		return ctl[159] ?? ReadString(159, 2024, 9);
	}

	public static string bC()
	{
		return ctl[160] ?? ReadString(160, 2033, 9);
	}

	public static string bc()
	{
		return ctl[161] ?? ReadString(161, 2042, 9);
	}

	public static string bD()
	{
		// Three bytes, 2051 to 2053. bd starts at 2054.
		return ctl[162] ?? ReadString(162, 2051, 3);
	}

	public static string bd()
	{
		return ctl[163] ?? ReadString(163, 2054, 5);
	}

	public static string bE()
	{
		return ctl[164] ?? ReadString(164, 2059, 9);
	}

	public static string be()
	{
		return ctl[165] ?? ReadString(165, 2068, 6);
	}

	public static string bF()
	{
		return ctl[166] ?? ReadString(166, 2074, 10);
	}

	public static string bf()
	{
		return ctl[167] ?? ReadString(167, 2084, 11);
	}

	public static string bG()
	{
		return ctl[168] ?? ReadString(168, 2095, 9);
	}

	public static string bg()
	{
		return ctl[169] ?? ReadString(169, 2104, 15);
	}

	public static string bH()
	{
		return ctl[170] ?? ReadString(170, 2119, 13);
	}

	public static string bh()
	{
		// A one-byte entry can hold only a single ASCII character, because every non-ASCII
		// character takes at least two bytes in UTF-8. A lone non-ASCII byte here would decode to
		// U+FFFD.
		return ctl[171] ?? ReadString(171, 2132, 1);
	}

	public static string bI()
	{
		// bh, bI and bi, slots 171 to 173, take single bytes at 2132, 2133 and 2134. bJ therefore
		// starts at 2135.
		return ctl[172] ?? ReadString(172, 2133, 1);
	}

	public static string bi()
	{
		return ctl[173] ?? ReadString(173, 2134, 1);
	}

	public static string bJ()
	{
		// 51 bytes, 2135 to 2185. 2135 + 51 = 2186 is bj's offset.
		return ctl[174] ?? ReadString(174, 2135, 51);
	}

	public static string bj()
	{
		return ctl[175] ?? ReadString(175, 2186, 6);
	}

	public static string bK()
	{
		return ctl[176] ?? ReadString(176, 2192, 12);
	}

	public static string bk()
	{
		return ctl[177] ?? ReadString(177, 2204, 13);
	}

	public static string bL()
	{
		return ctl[178] ?? ReadString(178, 2217, 13);
	}

	public static string bl()
	{
		return ctl[179] ?? ReadString(179, 2230, 19);
	}

	public static string bM()
	{
		return ctl[180] ?? ReadString(180, 2249, 18);
	}

	public static string bm()
	{
		return ctl[181] ?? ReadString(181, 2267, 13);
	}

	public static string bN()
	{
		return ctl[182] ?? ReadString(182, 2280, 4);
	}

	public static string bn()
	{
		return ctl[183] ?? ReadString(183, 2284, 14);
	}

	public static string bO()
	{
		return ctl[184] ?? ReadString(184, 2298, 6);
	}

	public static string bo()
	{
		return ctl[185] ?? ReadString(185, 2304, 8);
	}

	public static string bP()
	{
		return ctl[186] ?? ReadString(186, 2312, 14);
	}

	public static string bp()
	{
		return ctl[187] ?? ReadString(187, 2326, 14);
	}

	public static string bQ()
	{
		return ctl[188] ?? ReadString(188, 2340, 12);
	}

	public static string bq()
	{
		return ctl[189] ?? ReadString(189, 2352, 13);
	}

	public static string bR()
	{
		return ctl[190] ?? ReadString(190, 2365, 11);
	}

	public static string br()
	{
		return ctl[191] ?? ReadString(191, 2376, 7);
	}

	public static string bS()
	{
		return ctl[192] ?? ReadString(192, 2383, 11);
	}

	public static string bs()
	{
		return ctl[193] ?? ReadString(193, 2394, 10);
	}

	public static string bT()
	{
		return ctl[194] ?? ReadString(194, 2404, 9);
	}

	public static string bt()
	{
		return ctl[195] ?? ReadString(195, 2413, 14);
	}

	public static string bU()
	{
		return ctl[196] ?? ReadString(196, 2427, 12);
	}

	public static string bu()
	{
		return ctl[197] ?? ReadString(197, 2439, 16);
	}

	public static string bV()
	{
		return ctl[198] ?? ReadString(198, 2455, 11);
	}

	public static string bv()
	{
		return ctl[199] ?? ReadString(199, 2466, 11);
	}

	public static string bW()
	{
		return ctl[200] ?? ReadString(200, 2477, 11);
	}

	public static string bw()
	{
		return ctl[201] ?? ReadString(201, 2488, 14);
	}

	public static string bX()
	{
		return ctl[202] ?? ReadString(202, 2502, 17);
	}

	public static string bx()
	{
		return ctl[203] ?? ReadString(203, 2519, 16);
	}

	public static string bY()
	{
		return ctl[204] ?? ReadString(204, 2535, 14);
	}

	public static string by()
	{
		return ctl[205] ?? ReadString(205, 2549, 20);
	}

	public static string bZ()
	{
		return ctl[206] ?? ReadString(206, 2569, 15);
	}

	public static string bz()
	{
		return ctl[207] ?? ReadString(207, 2584, 14);
	}

	public static string CA()
	{
		return ctl[208] ?? ReadString(208, 2598, 14);
	}

	public static string Ca()
	{
		return ctl[209] ?? ReadString(209, 2612, 18);
	}

	public static string CB()
	{
		return ctl[210] ?? ReadString(210, 2630, 11);
	}

	public static string Cb()
	{
		return ctl[211] ?? ReadString(211, 2641, 9);
	}

	public static string CC()
	{
		return ctl[212] ?? ReadString(212, 2650, 9);
	}

	public static string Cc()
	{
		return ctl[213] ?? ReadString(213, 2659, 9);
	}

	public static string CD()
	{
		return ctl[214] ?? ReadString(214, 2668, 11);
	}

	public static string Cd()
	{
		return ctl[215] ?? ReadString(215, 2679, 15);
	}

	public static string CE()
	{
		return ctl[216] ?? ReadString(216, 2694, 12);
	}

	public static string Ce()
	{
		return ctl[217] ?? ReadString(217, 2706, 16);
	}

	public static string CF()
	{
		return ctl[218] ?? ReadString(218, 2722, 17);
	}

	public static string Cf()
	{
		return ctl[219] ?? ReadString(219, 2739, 19);
	}

	public static string CG()
	{
		return ctl[220] ?? ReadString(220, 2758, 13);
	}

	public static string Cg()
	{
		return ctl[221] ?? ReadString(221, 2771, 17);
	}

	public static string CH()
	{
		return ctl[222] ?? ReadString(222, 2788, 18);
	}

	public static string Ch()
	{
		return ctl[223] ?? ReadString(223, 2806, 14);
	}

	public static string CI()
	{
		return ctl[224] ?? ReadString(224, 2820, 7);
	}

	public static string Ci()
	{
		return ctl[225] ?? ReadString(225, 2827, 10);
	}

	public static string CJ()
	{
		return ctl[226] ?? ReadString(226, 2837, 11);
	}

	public static string Cj()
	{
		return ctl[227] ?? ReadString(227, 2848, 9);
	}

	public static string CK()
	{
		return ctl[228] ?? ReadString(228, 2857, 14);
	}

	public static string Ck()
	{
		return ctl[229] ?? ReadString(229, 2871, 10);
	}

	public static string CL()
	{
		return ctl[230] ?? ReadString(230, 2881, 14);
	}

	public static string Cl()
	{
		return ctl[231] ?? ReadString(231, 2895, 13);
	}

	public static string CM()
	{
		return ctl[232] ?? ReadString(232, 2908, 11);
	}

	public static string Cm()
	{
		return ctl[233] ?? ReadString(233, 2919, 12);
	}

	public static string CN()
	{
		return ctl[234] ?? ReadString(234, 2931, 14);
	}

	public static string Cn()
	{
		return ctl[235] ?? ReadString(235, 2945, 17);
	}

	public static string CO()
	{
		return ctl[236] ?? ReadString(236, 2962, 9);
	}

	public static string Co()
	{
		return ctl[237] ?? ReadString(237, 2971, 8);
	}

	public static string CP()
	{
		return ctl[238] ?? ReadString(238, 2979, 8);
	}

	public static string Cp()
	{
		return ctl[239] ?? ReadString(239, 2987, 19);
	}

	public static string CQ()
	{
		return ctl[240] ?? ReadString(240, 3006, 19);
	}

	public static string Cq()
	{
		return ctl[241] ?? ReadString(241, 3025, 18);
	}

	public static string CR()
	{
		return ctl[242] ?? ReadString(242, 3043, 12);
	}

	public static string Cr()
	{
		return ctl[243] ?? ReadString(243, 3055, 16);
	}

	public static string CS()
	{
		return ctl[244] ?? ReadString(244, 3071, 12);
	}

	public static string Cs()
	{
		return ctl[245] ?? ReadString(245, 3083, 14);
	}

	public static string CT()
	{
		return ctl[246] ?? ReadString(246, 3097, 22);
	}

	public static string Ct()
	{
		return ctl[247] ?? ReadString(247, 3119, 11);
	}

	public static string CU()
	{
		return ctl[248] ?? ReadString(248, 3130, 12);
	}

	public static string Cu()
	{
		// Two bytes, 3142 and 3143. They decode either to two ASCII characters or to one character
		// from a two-byte sequence. Which one depends only on the bytes in ctk.
		return ctl[249] ?? ReadString(249, 3142, 2);
	}

	public static string CV()
	{
		return ctl[250] ?? ReadString(250, 3144, 1);
	}

	public static string Cv()
	{
		return ctl[251] ?? ReadString(251, 3145, 7);
	}

	public static string CW()
	{
		return ctl[252] ?? ReadString(252, 3152, 8);
	}

	public static string Cw()
	{
		// This is the first of eleven consecutive one-byte entries, slots 253 through 263, at
		// bytes 3160 through 3170. cC at slot 264 resumes at 3171 with two bytes.
		return ctl[253] ?? ReadString(253, 3160, 1);
	}

	public static string CX()
	{
		return ctl[254] ?? ReadString(254, 3161, 1);
	}

	public static string Cx()
	{
		return ctl[255] ?? ReadString(255, 3162, 1);
	}

	public static string CY()
	{
		return ctl[256] ?? ReadString(256, 3163, 1);
	}

	public static string Cy()
	{
		return ctl[257] ?? ReadString(257, 3164, 1);
	}

	public static string CZ()
	{
		return ctl[258] ?? ReadString(258, 3165, 1);
	}

	public static string Cz()
	{
		return ctl[259] ?? ReadString(259, 3166, 1);
	}

	public static string cA()
	{
		return ctl[260] ?? ReadString(260, 3167, 1);
	}

	public static string ca()
	{
		return ctl[261] ?? ReadString(261, 3168, 1);
	}

	public static string cB()
	{
		return ctl[262] ?? ReadString(262, 3169, 1);
	}

	public static string cb()
	{
		return ctl[263] ?? ReadString(263, 3170, 1);
	}

	public static string cC()
	{
		return ctl[264] ?? ReadString(264, 3171, 2);
	}

	public static string cc()
	{
		// Three bytes, 3173 to 3175. cD starts at 3176.
		return ctl[265] ?? ReadString(265, 3173, 3);
	}

	public static string cD()
	{
		return ctl[266] ?? ReadString(266, 3176, 2);
	}

	public static string cd()
	{
		return ctl[267] ?? ReadString(267, 3178, 2);
	}

	public static string cE()
	{
		// Four bytes, 3180 to 3183, so ce starts at 3184.
		return ctl[268] ?? ReadString(268, 3180, 4);
	}

	public static string ce()
	{
		return ctl[269] ?? ReadString(269, 3184, 2);
	}

	public static string cF()
	{
		return ctl[270] ?? ReadString(270, 3186, 1);
	}

	public static string cf()
	{
		return ctl[271] ?? ReadString(271, 3187, 2);
	}

	public static string cG()
	{
		// Five bytes, 3189 to 3193. cg starts at 3194.
		return ctl[272] ?? ReadString(272, 3189, 5);
	}

	public static string cg()
	{
		return ctl[273] ?? ReadString(273, 3194, 2);
	}

	public static string cH()
	{
		return ctl[274] ?? ReadString(274, 3196, 2);
	}

	public static string ch()
	{
		return ctl[275] ?? ReadString(275, 3198, 1);
	}

	public static string cI()
	{
		return ctl[276] ?? ReadString(276, 3199, 9);
	}

	public static string ci()
	{
		return ctl[277] ?? ReadString(277, 3208, 14);
	}

	public static string cJ()
	{
		return ctl[278] ?? ReadString(278, 3222, 13);
	}

	public static string cj()
	{
		return ctl[279] ?? ReadString(279, 3235, 10);
	}

	public static string cK()
	{
		return ctl[280] ?? ReadString(280, 3245, 12);
	}

	public static string ck()
	{
		return ctl[281] ?? ReadString(281, 3257, 17);
	}

	public static string cL()
	{
		return ctl[282] ?? ReadString(282, 3274, 10);
	}

	public static string cl()
	{
		return ctl[283] ?? ReadString(283, 3284, 14);
	}

	public static string cM()
	{
		return ctl[284] ?? ReadString(284, 3298, 8);
	}

	public static string cm()
	{
		return ctl[285] ?? ReadString(285, 3306, 19);
	}

	public static string cN()
	{
		return ctl[286] ?? ReadString(286, 3325, 8);
	}

	public static string cn()
	{
		return ctl[287] ?? ReadString(287, 3333, 14);
	}

	public static string cO()
	{
		return ctl[288] ?? ReadString(288, 3347, 6);
	}

	public static string co()
	{
		return ctl[289] ?? ReadString(289, 3353, 6);
	}

	public static string cP()
	{
		return ctl[290] ?? ReadString(290, 3359, 21);
	}

	public static string cp()
	{
		// 56 bytes, 3380 to 3435. 3380 + 56 = 3436 is cQ's offset.
		return ctl[291] ?? ReadString(291, 3380, 56);
	}

	public static string cQ()
	{
		return ctl[292] ?? ReadString(292, 3436, 8);
	}

	public static string cq()
	{
		// 50 bytes, 3444 to 3493, so cR starts at 3494.
		return ctl[293] ?? ReadString(293, 3444, 50);
	}

	public static string cR()
	{
		return ctl[294] ?? ReadString(294, 3494, 5);
	}

	public static string cr()
	{
		return ctl[295] ?? ReadString(295, 3499, 5);
	}

	public static string cS()
	{
		// cS, cs, cT and ct, slots 296 to 299, take 2 bytes each at 3504, 3506, 3508 and 3510.
		// They end at 3511, so cU starts at 3512.
		return ctl[296] ?? ReadString(296, 3504, 2);
	}

	public static string cs()
	{
		return ctl[297] ?? ReadString(297, 3506, 2);
	}

	public static string cT()
	{
		return ctl[298] ?? ReadString(298, 3508, 2);
	}

	public static string ct()
	{
		return ctl[299] ?? ReadString(299, 3510, 2);
	}

	public static string cU()
	{
		return ctl[300] ?? ReadString(300, 3512, 7);
	}

	public static string cu()
	{
		// 29 bytes, 3519 to 3547. cV starts at 3548.
		return ctl[301] ?? ReadString(301, 3519, 29);
	}

	public static string cV()
	{
		return ctl[302] ?? ReadString(302, 3548, 20);
	}

	public static string cv()
	{
		// 55 bytes, 3568 to 3622. 3568 + 55 = 3623 is exactly where cW begins.
		return ctl[303] ?? ReadString(303, 3568, 55);
	}

	public static string cW()
	{
		// Largest range in the table, 99 bytes, covering 3623 to 3721. The next getter starts at
		// 3623 + 99 = 3722.
		return ctl[304] ?? ReadString(304, 3623, 99);
	}

	public static string cw()
	{
		return ctl[305] ?? ReadString(305, 3722, 19);
	}

	public static string cX()
	{
		return ctl[306] ?? ReadString(306, 3741, 11);
	}

	public static string cx()
	{
		return ctl[307] ?? ReadString(307, 3752, 7);
	}

	public static string cY()
	{
		return ctl[308] ?? ReadString(308, 3759, 6);
	}

	public static string cy()
	{
		// 39 bytes, 3765 to 3803. cZ takes the next two bytes, 3804 and 3805.
		return ctl[309] ?? ReadString(309, 3765, 39);
	}

	public static string cZ()
	{
		return ctl[310] ?? ReadString(310, 3804, 2);
	}

	public static string cz()
	{
		// 55 bytes, 3806 to 3860. DA starts at 3861.
		return ctl[311] ?? ReadString(311, 3806, 55);
	}

	public static string DA()
	{
		return ctl[312] ?? ReadString(312, 3861, 7);
	}

	public static string Da()
	{
		// 48 bytes, 3868 to 3915. DB starts at 3916.
		return ctl[313] ?? ReadString(313, 3868, 48);
	}

	public static string DB()
	{
		return ctl[314] ?? ReadString(314, 3916, 13);
	}

	public static string Db()
	{
		return ctl[315] ?? ReadString(315, 3929, 16);
	}

	public static string DC()
	{
		return ctl[316] ?? ReadString(316, 3945, 16);
	}

	public static string Dc()
	{
		return ctl[317] ?? ReadString(317, 3961, 4);
	}

	public static string DD()
	{
		return ctl[318] ?? ReadString(318, 3965, 5);
	}

	public static string Dd()
	{
		// A single byte at 3970, between DD, which ends at 3969, and DE, which starts at 3971.
		return ctl[319] ?? ReadString(319, 3970, 1);
	}

	public static string DE()
	{
		return ctl[320] ?? ReadString(320, 3971, 6);
	}

	public static string De()
	{
		return ctl[321] ?? ReadString(321, 3977, 18);
	}

	public static string DF()
	{
		return ctl[322] ?? ReadString(322, 3995, 12);
	}

	public static string Df()
	{
		return ctl[323] ?? ReadString(323, 4007, 10);
	}

	public static string DG()
	{
		return ctl[324] ?? ReadString(324, 4017, 5);
	}

	public static string Dg()
	{
		return ctl[325] ?? ReadString(325, 4022, 20);
	}

	public static string DH()
	{
		return ctl[326] ?? ReadString(326, 4042, 7);
	}

	public static string Dh()
	{
		return ctl[327] ?? ReadString(327, 4049, 16);
	}

	public static string DI()
	{
		return ctl[328] ?? ReadString(328, 4065, 19);
	}

	public static string Di()
	{
		// Three bytes, 4084 to 4086. DJ then takes 4087 and 4088.
		return ctl[329] ?? ReadString(329, 4084, 3);
	}

	public static string DJ()
	{
		return ctl[330] ?? ReadString(330, 4087, 2);
	}

	public static string Dj()
	{
		// Dj, DK and Dk take single bytes at 4089, 4090 and 4091. DL then takes two bytes, 4092
		// and 4093.
		return ctl[331] ?? ReadString(331, 4089, 1);
	}

	public static string DK()
	{
		return ctl[332] ?? ReadString(332, 4090, 1);
	}

	public static string Dk()
	{
		return ctl[333] ?? ReadString(333, 4091, 1);
	}

	public static string DL()
	{
		return ctl[334] ?? ReadString(334, 4092, 2);
	}

	public static string Dl()
	{
		return ctl[335] ?? ReadString(335, 4094, 1);
	}

	public static string DM()
	{
		return ctl[336] ?? ReadString(336, 4095, 1);
	}

	public static string Dm()
	{
		// Two bytes, 4096 and 4097. The offset is an ordinary int, so crossing 4096 needs no
		// special handling. DN takes the single byte 4098.
		return ctl[337] ?? ReadString(337, 4096, 2);
	}

	public static string DN()
	{
		return ctl[338] ?? ReadString(338, 4098, 1);
	}

	public static string Dn()
	{
		return ctl[339] ?? ReadString(339, 4099, 7);
	}

	public static string DO()
	{
		return ctl[340] ?? ReadString(340, 4106, 12);
	}

	public static string Do()
	{
		return ctl[341] ?? ReadString(341, 4118, 19);
	}

	public static string DP()
	{
		return ctl[342] ?? ReadString(342, 4137, 18);
	}

	public static string Dp()
	{
		return ctl[343] ?? ReadString(343, 4155, 12);
	}

	public static string DQ()
	{
		return ctl[344] ?? ReadString(344, 4167, 11);
	}

	public static string Dq()
	{
		return ctl[345] ?? ReadString(345, 4178, 16);
	}

	public static string DR()
	{
		// 25 bytes, 4194 to 4218. Dr starts at 4219.
		return ctl[346] ?? ReadString(346, 4194, 25);
	}

	public static string Dr()
	{
		return ctl[347] ?? ReadString(347, 4219, 13);
	}

	public static string DS()
	{
		// 24 bytes, 4232 to 4255. Ds starts at 4256.
		return ctl[348] ?? ReadString(348, 4232, 24);
	}

	public static string Ds()
	{
		return ctl[349] ?? ReadString(349, 4256, 10);
	}

	public static string DT()
	{
		return ctl[350] ?? ReadString(350, 4266, 7);
	}

	public static string Dt()
	{
		return ctl[351] ?? ReadString(351, 4273, 14);
	}

	public static string DU()
	{
		return ctl[352] ?? ReadString(352, 4287, 11);
	}

	public static string Du()
	{
		// Eleven bytes, 4298 to 4308. 4298 + 11 = 4309 is the offset of DV, the final entry.
		return ctl[353] ?? ReadString(353, 4298, 11);
	}

	public static string DV()
	{
		// Last entry: 4309 + 8 = 4317. That sum is the minimum length of ctk, and it is also the
		// offset a new entry appended after this one would use. That new entry would take slot
		// 355, so ctl would then need 356 elements.
		return ctl[354] ?? ReadString(354, 4309, 8);
	}
}
