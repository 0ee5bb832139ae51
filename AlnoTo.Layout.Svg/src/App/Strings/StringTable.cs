/*
 * The string table that SvgNamedColors (the keys of its colour-keyword map) reads from. Its data is
 * not part of the source: the table keeps its shape (byte array, cache, one accessor per entry) and
 * holds nothing, so an accessor fails at run time.
 */
using System.Text;
namespace App.Strings
{
  /// <summary>
  /// The class has only static members: two arrays shared by every accessor and one helper that
  /// fills the second from the first.
  /// </summary>
  [System.Runtime.InteropServices.StructLayoutAttribute(System.Runtime.InteropServices.LayoutKind.Auto, CharSet = System.Runtime.InteropServices.CharSet.Auto)]
  internal class StringTable
  {
    /// <summary>
    /// The UTF-8 bytes that DecodeAndCache reads; a slice given by offset and length must lie
    /// inside the array, or Encoding.GetString throws ArgumentOutOfRangeException.
    /// </summary>
    internal static byte[] EncodedData = null!;
    /// <summary>
    /// Slot i holds the text for the accessor bound to index i, or null until that accessor first
    /// runs; the accessors use indexes 0 through 147, so the array needs at least 148 elements, and
    /// a shorter one makes the higher accessors throw IndexOutOfRangeException.
    /// </summary>
    internal static string[] Cache = null!;
    /// <summary>
    /// Decodes one slice, stores it in its slot and returns it, so the caller's ?? finds a non-null
    /// value on the next call and the same slot is never decoded twice.
    /// </summary>
    private static string DecodeAndCache(int index, int offset, int length)
    {
      // Encoding.UTF8 replaces malformed byte sequences with U+FFFD rather than throwing, so a
      // damaged slice still gives a string.
      string value = Encoding.UTF8.GetString(EncodedData, offset, length);
      // No lock guards this write: two threads that miss the same slot at once both decode and
      // store equal strings, and the later write wins.
      Cache[index] = value;
      return value;
    }
    /// <summary>
    /// Accessors come in pairs, upper-case second letter first, with indexes rising by one: CI
    /// reads slot 0 and Ci slot 1, and each later pair takes the next two.
    /// </summary>
    public static string CI()
    {
      // Every accessor repeats this shape: the ?? returns the cached slot when it is set and
      // otherwise decodes and stores it, so only the first call for a slot touches EncodedData.
      return Cache[0] ?? DecodeAndCache(0, 0, 0);
    }
    public static string Ci()
    {
      return Cache[1] ?? DecodeAndCache(1, 0, 0);
    }
    public static string CJ()
    {
      return Cache[2] ?? DecodeAndCache(2, 0, 0);
    }
    public static string Cj()
    {
      return Cache[3] ?? DecodeAndCache(3, 0, 0);
    }
    public static string CK()
    {
      return Cache[4] ?? DecodeAndCache(4, 0, 0);
    }
    public static string Ck()
    {
      return Cache[5] ?? DecodeAndCache(5, 0, 0);
    }
    public static string CL()
    {
      return Cache[6] ?? DecodeAndCache(6, 0, 0);
    }
    public static string Cl()
    {
      return Cache[7] ?? DecodeAndCache(7, 0, 0);
    }
    public static string CM()
    {
      return Cache[8] ?? DecodeAndCache(8, 0, 0);
    }
    /// <summary>
    /// M is four places after I, so CM takes 8 and Cm 9.
    /// </summary>
    public static string Cm()
    {
      return Cache[9] ?? DecodeAndCache(9, 0, 0);
    }
    public static string CN()
    {
      return Cache[10] ?? DecodeAndCache(10, 0, 0);
    }
    public static string Cn()
    {
      return Cache[11] ?? DecodeAndCache(11, 0, 0);
    }
    /// <summary>
    /// O is six places after I, so CO takes 12 and Co 13.
    /// </summary>
    public static string CO()
    {
      return Cache[12] ?? DecodeAndCache(12, 0, 0);
    }
    public static string Co()
    {
      return Cache[13] ?? DecodeAndCache(13, 0, 0);
    }
    public static string CP()
    {
      return Cache[14] ?? DecodeAndCache(14, 0, 0);
    }
    public static string Cp()
    {
      return Cache[15] ?? DecodeAndCache(15, 0, 0);
    }
    public static string CQ()
    {
      return Cache[16] ?? DecodeAndCache(16, 0, 0);
    }
    public static string Cq()
    {
      return Cache[17] ?? DecodeAndCache(17, 0, 0);
    }
    /// <summary>
    /// R is nine places after I, so CR takes 18 and Cr 19.
    /// </summary>
    public static string CR()
    {
      return Cache[18] ?? DecodeAndCache(18, 0, 0);
    }
    public static string Cr()
    {
      return Cache[19] ?? DecodeAndCache(19, 0, 0);
    }
    public static string CS()
    {
      return Cache[20] ?? DecodeAndCache(20, 0, 0);
    }
    /// <summary>
    /// Cs sits at 21, the odd slot of the S pair; every lower-case second letter takes the odd slot
    /// of its pair.
    /// </summary>
    public static string Cs()
    {
      return Cache[21] ?? DecodeAndCache(21, 0, 0);
    }
    public static string CT()
    {
      return Cache[22] ?? DecodeAndCache(22, 0, 0);
    }
    public static string Ct()
    {
      return Cache[23] ?? DecodeAndCache(23, 0, 0);
    }
    public static string CU()
    {
      return Cache[24] ?? DecodeAndCache(24, 0, 0);
    }
    public static string Cu()
    {
      return Cache[25] ?? DecodeAndCache(25, 0, 0);
    }
    public static string CV()
    {
      return Cache[26] ?? DecodeAndCache(26, 0, 0);
    }
    public static string Cv()
    {
      return Cache[27] ?? DecodeAndCache(27, 0, 0);
    }
    /// <summary>
    /// W is fourteen places after I, so CW takes 28 and Cw 29.
    /// </summary>
    public static string CW()
    {
      return Cache[28] ?? DecodeAndCache(28, 0, 0);
    }
    public static string Cw()
    {
      return Cache[29] ?? DecodeAndCache(29, 0, 0);
    }
    public static string CX()
    {
      return Cache[30] ?? DecodeAndCache(30, 0, 0);
    }
    public static string Cx()
    {
      return Cache[31] ?? DecodeAndCache(31, 0, 0);
    }
    public static string CY()
    {
      return Cache[32] ?? DecodeAndCache(32, 0, 0);
    }
    public static string Cy()
    {
      return Cache[33] ?? DecodeAndCache(33, 0, 0);
    }
    public static string CZ()
    {
      return Cache[34] ?? DecodeAndCache(34, 0, 0);
    }
    public static string Cz()
    {
      return Cache[35] ?? DecodeAndCache(35, 0, 0);
    }
    /// <summary>
    /// The c group follows at 36 and runs through all 26 letters, so a pair whose second letter
    /// sits p places after A uses 36 + 2p and 37 + 2p.
    /// </summary>
    public static string cA()
    {
      return Cache[36] ?? DecodeAndCache(36, 0, 0);
    }
    public static string ca()
    {
      return Cache[37] ?? DecodeAndCache(37, 0, 0);
    }
    public static string cB()
    {
      return Cache[38] ?? DecodeAndCache(38, 0, 0);
    }
    public static string cb()
    {
      return Cache[39] ?? DecodeAndCache(39, 0, 0);
    }
    public static string cC()
    {
      return Cache[40] ?? DecodeAndCache(40, 0, 0);
    }
    public static string cc()
    {
      return Cache[41] ?? DecodeAndCache(41, 0, 0);
    }
    public static string cD()
    {
      return Cache[42] ?? DecodeAndCache(42, 0, 0);
    }
    public static string cd()
    {
      return Cache[43] ?? DecodeAndCache(43, 0, 0);
    }
    public static string cE()
    {
      return Cache[44] ?? DecodeAndCache(44, 0, 0);
    }
    public static string ce()
    {
      return Cache[45] ?? DecodeAndCache(45, 0, 0);
    }
    public static string cF()
    {
      return Cache[46] ?? DecodeAndCache(46, 0, 0);
    }
    public static string cf()
    {
      return Cache[47] ?? DecodeAndCache(47, 0, 0);
    }
    /// <summary>
    /// G sits six places after A, so cG reads 36 + 12 = 48 and cg 49.
    /// </summary>
    public static string cG()
    {
      return Cache[48] ?? DecodeAndCache(48, 0, 0);
    }
    public static string cg()
    {
      return Cache[49] ?? DecodeAndCache(49, 0, 0);
    }
    public static string cH()
    {
      return Cache[50] ?? DecodeAndCache(50, 0, 0);
    }
    public static string ch()
    {
      return Cache[51] ?? DecodeAndCache(51, 0, 0);
    }
    public static string cI()
    {
      return Cache[52] ?? DecodeAndCache(52, 0, 0);
    }
    public static string ci()
    {
      return Cache[53] ?? DecodeAndCache(53, 0, 0);
    }
    public static string cJ()
    {
      return Cache[54] ?? DecodeAndCache(54, 0, 0);
    }
    public static string cj()
    {
      return Cache[55] ?? DecodeAndCache(55, 0, 0);
    }
    public static string cK()
    {
      return Cache[56] ?? DecodeAndCache(56, 0, 0);
    }
    public static string ck()
    {
      return Cache[57] ?? DecodeAndCache(57, 0, 0);
    }
    public static string cL()
    {
      return Cache[58] ?? DecodeAndCache(58, 0, 0);
    }
    public static string cl()
    {
      return Cache[59] ?? DecodeAndCache(59, 0, 0);
    }
    /// <summary>
    /// M sits twelve places after A, so cM reads 36 + 24 = 60 and cm 61.
    /// </summary>
    public static string cM()
    {
      return Cache[60] ?? DecodeAndCache(60, 0, 0);
    }
    public static string cm()
    {
      return Cache[61] ?? DecodeAndCache(61, 0, 0);
    }
    public static string cN()
    {
      return Cache[62] ?? DecodeAndCache(62, 0, 0);
    }
    public static string cn()
    {
      return Cache[63] ?? DecodeAndCache(63, 0, 0);
    }
    public static string cO()
    {
      return Cache[64] ?? DecodeAndCache(64, 0, 0);
    }
    public static string co()
    {
      return Cache[65] ?? DecodeAndCache(65, 0, 0);
    }
    public static string cP()
    {
      return Cache[66] ?? DecodeAndCache(66, 0, 0);
    }
    public static string cp()
    {
      return Cache[67] ?? DecodeAndCache(67, 0, 0);
    }
    public static string cQ()
    {
      return Cache[68] ?? DecodeAndCache(68, 0, 0);
    }
    public static string cq()
    {
      return Cache[69] ?? DecodeAndCache(69, 0, 0);
    }
    /// <summary>
    /// R sits seventeen places after A, so cR reads 36 + 34 = 70 and cr 71.
    /// </summary>
    public static string cR()
    {
      return Cache[70] ?? DecodeAndCache(70, 0, 0);
    }
    public static string cr()
    {
      return Cache[71] ?? DecodeAndCache(71, 0, 0);
    }
    public static string cS()
    {
      return Cache[72] ?? DecodeAndCache(72, 0, 0);
    }
    public static string cs()
    {
      return Cache[73] ?? DecodeAndCache(73, 0, 0);
    }
    public static string cT()
    {
      return Cache[74] ?? DecodeAndCache(74, 0, 0);
    }
    public static string ct()
    {
      return Cache[75] ?? DecodeAndCache(75, 0, 0);
    }
    public static string cU()
    {
      return Cache[76] ?? DecodeAndCache(76, 0, 0);
    }
    public static string cu()
    {
      return Cache[77] ?? DecodeAndCache(77, 0, 0);
    }
    public static string cV()
    {
      return Cache[78] ?? DecodeAndCache(78, 0, 0);
    }
    public static string cv()
    {
      return Cache[79] ?? DecodeAndCache(79, 0, 0);
    }
    public static string cW()
    {
      return Cache[80] ?? DecodeAndCache(80, 0, 0);
    }
    public static string cw()
    {
      return Cache[81] ?? DecodeAndCache(81, 0, 0);
    }
    public static string cX()
    {
      return Cache[82] ?? DecodeAndCache(82, 0, 0);
    }
    public static string cx()
    {
      return Cache[83] ?? DecodeAndCache(83, 0, 0);
    }
    public static string cY()
    {
      return Cache[84] ?? DecodeAndCache(84, 0, 0);
    }
    public static string cy()
    {
      return Cache[85] ?? DecodeAndCache(85, 0, 0);
    }
    public static string cZ()
    {
      return Cache[86] ?? DecodeAndCache(86, 0, 0);
    }
    /// <summary>
    /// cz reads 36 + 2 × 25 + 1 = 87, the last of the c group's 52 slots.
    /// </summary>
    public static string cz()
    {
      return Cache[87] ?? DecodeAndCache(87, 0, 0);
    }
    /// <summary>
    /// The D group starts at 88, right after the c group, with the same layout: a second letter p
    /// places after A uses 88 + 2p and 89 + 2p.
    /// </summary>
    public static string DA()
    {
      return Cache[88] ?? DecodeAndCache(88, 0, 0);
    }
    public static string Da()
    {
      return Cache[89] ?? DecodeAndCache(89, 0, 0);
    }
    public static string DB()
    {
      return Cache[90] ?? DecodeAndCache(90, 0, 0);
    }
    public static string Db()
    {
      return Cache[91] ?? DecodeAndCache(91, 0, 0);
    }
    public static string DC()
    {
      return Cache[92] ?? DecodeAndCache(92, 0, 0);
    }
    public static string Dc()
    {
      return Cache[93] ?? DecodeAndCache(93, 0, 0);
    }
    public static string DD()
    {
      return Cache[94] ?? DecodeAndCache(94, 0, 0);
    }
    public static string Dd()
    {
      return Cache[95] ?? DecodeAndCache(95, 0, 0);
    }
    public static string DE()
    {
      return Cache[96] ?? DecodeAndCache(96, 0, 0);
    }
    public static string De()
    {
      return Cache[97] ?? DecodeAndCache(97, 0, 0);
    }
    /// <summary>
    /// F sits five places after A, so DF reads 88 + 10 = 98 and Df 99.
    /// </summary>
    public static string DF()
    {
      return Cache[98] ?? DecodeAndCache(98, 0, 0);
    }
    public static string Df()
    {
      return Cache[99] ?? DecodeAndCache(99, 0, 0);
    }
    public static string DG()
    {
      return Cache[100] ?? DecodeAndCache(100, 0, 0);
    }
    public static string Dg()
    {
      return Cache[101] ?? DecodeAndCache(101, 0, 0);
    }
    public static string DH()
    {
      return Cache[102] ?? DecodeAndCache(102, 0, 0);
    }
    public static string Dh()
    {
      return Cache[103] ?? DecodeAndCache(103, 0, 0);
    }
    public static string DI()
    {
      return Cache[104] ?? DecodeAndCache(104, 0, 0);
    }
    public static string Di()
    {
      return Cache[105] ?? DecodeAndCache(105, 0, 0);
    }
    public static string DJ()
    {
      return Cache[106] ?? DecodeAndCache(106, 0, 0);
    }
    public static string Dj()
    {
      return Cache[107] ?? DecodeAndCache(107, 0, 0);
    }
    /// <summary>
    /// K sits ten places after A, so DK reads 88 + 20 = 108 and Dk 109.
    /// </summary>
    public static string DK()
    {
      return Cache[108] ?? DecodeAndCache(108, 0, 0);
    }
    public static string Dk()
    {
      return Cache[109] ?? DecodeAndCache(109, 0, 0);
    }
    public static string DL()
    {
      return Cache[110] ?? DecodeAndCache(110, 0, 0);
    }
    public static string Dl()
    {
      return Cache[111] ?? DecodeAndCache(111, 0, 0);
    }
    public static string DM()
    {
      return Cache[112] ?? DecodeAndCache(112, 0, 0);
    }
    public static string Dm()
    {
      return Cache[113] ?? DecodeAndCache(113, 0, 0);
    }
    public static string DN()
    {
      return Cache[114] ?? DecodeAndCache(114, 0, 0);
    }
    public static string Dn()
    {
      return Cache[115] ?? DecodeAndCache(115, 0, 0);
    }
    /// <summary>
    /// O sits fourteen places after A, so DO reads 88 + 28 = 116 and Do 117.
    /// </summary>
    public static string DO()
    {
      return Cache[116] ?? DecodeAndCache(116, 0, 0);
    }
    public static string Do()
    {
      return Cache[117] ?? DecodeAndCache(117, 0, 0);
    }
    public static string DP()
    {
      return Cache[118] ?? DecodeAndCache(118, 0, 0);
    }
    public static string Dp()
    {
      return Cache[119] ?? DecodeAndCache(119, 0, 0);
    }
    public static string DQ()
    {
      return Cache[120] ?? DecodeAndCache(120, 0, 0);
    }
    public static string Dq()
    {
      return Cache[121] ?? DecodeAndCache(121, 0, 0);
    }
    public static string DR()
    {
      return Cache[122] ?? DecodeAndCache(122, 0, 0);
    }
    public static string Dr()
    {
      return Cache[123] ?? DecodeAndCache(123, 0, 0);
    }
    public static string DS()
    {
      return Cache[124] ?? DecodeAndCache(124, 0, 0);
    }
    public static string Ds()
    {
      return Cache[125] ?? DecodeAndCache(125, 0, 0);
    }
    /// <summary>
    /// T sits nineteen places after A, so DT reads 88 + 38 = 126 and Dt 127.
    /// </summary>
    public static string DT()
    {
      return Cache[126] ?? DecodeAndCache(126, 0, 0);
    }
    public static string Dt()
    {
      return Cache[127] ?? DecodeAndCache(127, 0, 0);
    }
    public static string DU()
    {
      return Cache[128] ?? DecodeAndCache(128, 0, 0);
    }
    public static string Du()
    {
      return Cache[129] ?? DecodeAndCache(129, 0, 0);
    }
    public static string DV()
    {
      return Cache[130] ?? DecodeAndCache(130, 0, 0);
    }
    public static string Dv()
    {
      return Cache[131] ?? DecodeAndCache(131, 0, 0);
    }
    public static string DW()
    {
      return Cache[132] ?? DecodeAndCache(132, 0, 0);
    }
    public static string Dw()
    {
      return Cache[133] ?? DecodeAndCache(133, 0, 0);
    }
    public static string DX()
    {
      return Cache[134] ?? DecodeAndCache(134, 0, 0);
    }
    public static string Dx()
    {
      return Cache[135] ?? DecodeAndCache(135, 0, 0);
    }
    public static string DY()
    {
      return Cache[136] ?? DecodeAndCache(136, 0, 0);
    }
    public static string Dy()
    {
      return Cache[137] ?? DecodeAndCache(137, 0, 0);
    }
    public static string DZ()
    {
      return Cache[138] ?? DecodeAndCache(138, 0, 0);
    }
    /// <summary>
    /// Dz at 139 closes the D group, whose 52 slots run from 88 to 139.
    /// </summary>
    public static string Dz()
    {
      return Cache[139] ?? DecodeAndCache(139, 0, 0);
    }
    /// <summary>
    /// The d group starts at 140 with the same layout, 140 + 2p and 141 + 2p, but only the letters
    /// A to D exist, which makes four pairs or eight slots.
    /// </summary>
    public static string dA()
    {
      return Cache[140] ?? DecodeAndCache(140, 0, 0);
    }
    public static string da()
    {
      return Cache[141] ?? DecodeAndCache(141, 0, 0);
    }
    public static string dB()
    {
      return Cache[142] ?? DecodeAndCache(142, 0, 0);
    }
    /// <summary>
    /// db takes the odd slot of the B pair, 140 + 2 + 1 = 143.
    /// </summary>
    public static string db()
    {
      return Cache[143] ?? DecodeAndCache(143, 0, 0);
    }
    public static string dC()
    {
      return Cache[144] ?? DecodeAndCache(144, 0, 0);
    }
    public static string dc()
    {
      return Cache[145] ?? DecodeAndCache(145, 0, 0);
    }
    /// <summary>
    /// D sits three places after A, so dD reads 140 + 6 = 146.
    /// </summary>
    public static string dD()
    {
      return Cache[146] ?? DecodeAndCache(146, 0, 0);
    }
    /// <summary>
    /// dd at 147 is the highest index any accessor uses, and this is where the 148-element minimum
    /// for Cache comes from: 36 + 52 + 52 + 8 = 148 slots.
    /// </summary>
    public static string dd()
    {
      return Cache[147] ?? DecodeAndCache(147, 0, 0);
    }
  }
}
