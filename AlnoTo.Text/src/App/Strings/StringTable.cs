/*
 * The string table that SyntaxHighlighter (extension map, keyword lists), BidiClassTable and
 * IndicCategory (their packed Unicode data) read from. Its data is not part of the source: the
 * table keeps its shape (byte array, cache, one accessor per entry) and holds nothing, so an
 * accessor fails at run time.
 */
using System.Text;
namespace App.Strings
{
  /// <summary>
  /// Serves strings by fixed index. Each one is decoded from the shared UTF-8 array EncodedData the
  /// first time it is asked for, and the result is kept in Cache. Every public accessor checks its
  /// own Cache slot. Only while that slot is null does it call DecodeAndCache with the same index
  /// and an offset and length into EncodedData, which turns those bytes into a string, stores it in
  /// the slot and returns it. Both static arrays have to be assigned before the first accessor with
  /// an empty slot runs, and Cache must have more than 165 elements.
  /// </summary>
  [System.Runtime.InteropServices.StructLayoutAttribute(System.Runtime.InteropServices.LayoutKind.Auto, CharSet = System.Runtime.InteropServices.CharSet.Auto)]
  internal class StringTable
  {
    /// <summary>
    /// The bytes of all entries lie back to back in this array, and each entry is addressed by its
    /// offset and length. The class itself only reads it.
    /// </summary>
    internal static byte[] EncodedData = null!;
    /// <summary>
    /// One slot per entry index, null until that entry's first request. Nothing here clears a slot
    /// once it is set.
    /// </summary>
    internal static string[] Cache = null!;
    /// <summary>
    /// Decodes one entry and records it under index. No lock is taken, so two threads on the same
    /// empty slot may both decode; each writes an equal string, and either one may remain stored.
    /// </summary>
    private static string DecodeAndCache(int index, int offset, int length)
    {
      // Encoding.UTF8 decodes the bytes from offset up to offset plus length. Malformed sequences
      // come out as U+FFFD instead of an exception. A range beyond EncodedData throws
      // ArgumentOutOfRangeException before anything is cached.
      string value = Encoding.UTF8.GetString(EncodedData, offset, length);
      // Storing before returning is what lets later calls skip decoding. Without this line, every
      // accessor would decode on each call and still return equal text.
      Cache[index] = value;
      // The returned string is the same object now held in the slot, so the first caller and later
      // callers receive the same instance.
      return value;
    }
    /// <summary>
    /// This is the lowest index in the table. Slot 0 of Cache is neither read nor written by any
    /// accessor here.
    /// </summary>
    public static string CachedText001()
    {
      // The ?? short-circuits. For example, the first call finds Cache[1] null, runs
      // DecodeAndCache with index 1 and fills the slot; a second call returns Cache[1] directly.
      return Cache[1] ?? DecodeAndCache(1, 0, 0);
    }
    /// <summary>
    /// No accessors exist for indices 8 through 55, so those slots stay null unless other code in
    /// the assembly writes them.
    /// </summary>
    public static string CachedText007()
    {
      return Cache[7] ?? DecodeAndCache(7, 0, 0);
    }
    /// <summary>
    /// From 56 through 165 the accessors form one unbroken run, one per index.
    /// </summary>
    public static string CachedText056()
    {
      // The three-digit suffix in the method name is the Cache index without leading zeros, so
      // CachedText057 reads and fills slot 57.
      return Cache[56] ?? DecodeAndCache(56, 0, 0);
    }
    public static string CachedText057()
    {
      return Cache[57] ?? DecodeAndCache(57, 0, 0);
    }
    public static string CachedText058()
    {
      return Cache[58] ?? DecodeAndCache(58, 0, 0);
    }
    public static string CachedText059()
    {
      return Cache[59] ?? DecodeAndCache(59, 0, 0);
    }
    public static string CachedText060()
    {
      return Cache[60] ?? DecodeAndCache(60, 0, 0);
    }
    public static string CachedText061()
    {
      return Cache[61] ?? DecodeAndCache(61, 0, 0);
    }
    public static string CachedText062()
    {
      return Cache[62] ?? DecodeAndCache(62, 0, 0);
    }
    public static string CachedText063()
    {
      return Cache[63] ?? DecodeAndCache(63, 0, 0);
    }
    public static string CachedText064()
    {
      return Cache[64] ?? DecodeAndCache(64, 0, 0);
    }
    public static string CachedText065()
    {
      return Cache[65] ?? DecodeAndCache(65, 0, 0);
    }
    public static string CachedText066()
    {
      return Cache[66] ?? DecodeAndCache(66, 0, 0);
    }
    public static string CachedText067()
    {
      return Cache[67] ?? DecodeAndCache(67, 0, 0);
    }
    public static string CachedText068()
    {
      return Cache[68] ?? DecodeAndCache(68, 0, 0);
    }
    public static string CachedText069()
    {
      return Cache[69] ?? DecodeAndCache(69, 0, 0);
    }
    public static string CachedText070()
    {
      return Cache[70] ?? DecodeAndCache(70, 0, 0);
    }
    public static string CachedText071()
    {
      return Cache[71] ?? DecodeAndCache(71, 0, 0);
    }
    public static string CachedText072()
    {
      return Cache[72] ?? DecodeAndCache(72, 0, 0);
    }
    public static string CachedText073()
    {
      return Cache[73] ?? DecodeAndCache(73, 0, 0);
    }
    public static string CachedText074()
    {
      return Cache[74] ?? DecodeAndCache(74, 0, 0);
    }
    /// <summary>
    /// Each accessor passes its index twice, once to read Cache and once to DecodeAndCache. Keeping
    /// the two equal is what lets the stored value be found on the next call.
    /// </summary>
    public static string CachedText075()
    {
      return Cache[75] ?? DecodeAndCache(75, 0, 0);
    }
    public static string CachedText076()
    {
      return Cache[76] ?? DecodeAndCache(76, 0, 0);
    }
    public static string CachedText077()
    {
      return Cache[77] ?? DecodeAndCache(77, 0, 0);
    }
    public static string CachedText078()
    {
      return Cache[78] ?? DecodeAndCache(78, 0, 0);
    }
    public static string CachedText079()
    {
      return Cache[79] ?? DecodeAndCache(79, 0, 0);
    }
    public static string CachedText080()
    {
      return Cache[80] ?? DecodeAndCache(80, 0, 0);
    }
    public static string CachedText081()
    {
      return Cache[81] ?? DecodeAndCache(81, 0, 0);
    }
    public static string CachedText082()
    {
      return Cache[82] ?? DecodeAndCache(82, 0, 0);
    }
    public static string CachedText083()
    {
      return Cache[83] ?? DecodeAndCache(83, 0, 0);
    }
    public static string CachedText084()
    {
      return Cache[84] ?? DecodeAndCache(84, 0, 0);
    }
    public static string CachedText085()
    {
      return Cache[85] ?? DecodeAndCache(85, 0, 0);
    }
    public static string CachedText086()
    {
      return Cache[86] ?? DecodeAndCache(86, 0, 0);
    }
    public static string CachedText087()
    {
      return Cache[87] ?? DecodeAndCache(87, 0, 0);
    }
    public static string CachedText088()
    {
      return Cache[88] ?? DecodeAndCache(88, 0, 0);
    }
    public static string CachedText089()
    {
      return Cache[89] ?? DecodeAndCache(89, 0, 0);
    }
    public static string CachedText090()
    {
      return Cache[90] ?? DecodeAndCache(90, 0, 0);
    }
    public static string CachedText091()
    {
      return Cache[91] ?? DecodeAndCache(91, 0, 0);
    }
    public static string CachedText092()
    {
      return Cache[92] ?? DecodeAndCache(92, 0, 0);
    }
    public static string CachedText093()
    {
      return Cache[93] ?? DecodeAndCache(93, 0, 0);
    }
    public static string CachedText094()
    {
      return Cache[94] ?? DecodeAndCache(94, 0, 0);
    }
    public static string CachedText095()
    {
      return Cache[95] ?? DecodeAndCache(95, 0, 0);
    }
    public static string CachedText096()
    {
      return Cache[96] ?? DecodeAndCache(96, 0, 0);
    }
    public static string CachedText097()
    {
      return Cache[97] ?? DecodeAndCache(97, 0, 0);
    }
    public static string CachedText098()
    {
      return Cache[98] ?? DecodeAndCache(98, 0, 0);
    }
    public static string CachedText099()
    {
      return Cache[99] ?? DecodeAndCache(99, 0, 0);
    }
    /// <summary>
    /// From 100 on, the suffix has no leading zero, and the index still equals it.
    /// </summary>
    public static string CachedText100()
    {
      return Cache[100] ?? DecodeAndCache(100, 0, 0);
    }
    public static string CachedText101()
    {
      return Cache[101] ?? DecodeAndCache(101, 0, 0);
    }
    public static string CachedText102()
    {
      return Cache[102] ?? DecodeAndCache(102, 0, 0);
    }
    public static string CachedText103()
    {
      return Cache[103] ?? DecodeAndCache(103, 0, 0);
    }
    public static string CachedText104()
    {
      return Cache[104] ?? DecodeAndCache(104, 0, 0);
    }
    public static string CachedText105()
    {
      return Cache[105] ?? DecodeAndCache(105, 0, 0);
    }
    public static string CachedText106()
    {
      return Cache[106] ?? DecodeAndCache(106, 0, 0);
    }
    public static string CachedText107()
    {
      return Cache[107] ?? DecodeAndCache(107, 0, 0);
    }
    public static string CachedText108()
    {
      return Cache[108] ?? DecodeAndCache(108, 0, 0);
    }
    public static string CachedText109()
    {
      return Cache[109] ?? DecodeAndCache(109, 0, 0);
    }
    public static string CachedText110()
    {
      return Cache[110] ?? DecodeAndCache(110, 0, 0);
    }
    public static string CachedText111()
    {
      return Cache[111] ?? DecodeAndCache(111, 0, 0);
    }
    public static string CachedText112()
    {
      return Cache[112] ?? DecodeAndCache(112, 0, 0);
    }
    public static string CachedText113()
    {
      return Cache[113] ?? DecodeAndCache(113, 0, 0);
    }
    public static string CachedText114()
    {
      return Cache[114] ?? DecodeAndCache(114, 0, 0);
    }
    public static string CachedText115()
    {
      return Cache[115] ?? DecodeAndCache(115, 0, 0);
    }
    public static string CachedText116()
    {
      return Cache[116] ?? DecodeAndCache(116, 0, 0);
    }
    public static string CachedText117()
    {
      return Cache[117] ?? DecodeAndCache(117, 0, 0);
    }
    public static string CachedText118()
    {
      return Cache[118] ?? DecodeAndCache(118, 0, 0);
    }
    public static string CachedText119()
    {
      return Cache[119] ?? DecodeAndCache(119, 0, 0);
    }
    public static string CachedText120()
    {
      return Cache[120] ?? DecodeAndCache(120, 0, 0);
    }
    public static string CachedText121()
    {
      return Cache[121] ?? DecodeAndCache(121, 0, 0);
    }
    public static string CachedText122()
    {
      return Cache[122] ?? DecodeAndCache(122, 0, 0);
    }
    public static string CachedText123()
    {
      return Cache[123] ?? DecodeAndCache(123, 0, 0);
    }
    public static string CachedText124()
    {
      return Cache[124] ?? DecodeAndCache(124, 0, 0);
    }
    /// <summary>
    /// Replacing EncodedData after this slot is filled does not change what this returns, because
    /// the cached string is handed back without reading the bytes again.
    /// </summary>
    public static string CachedText125()
    {
      return Cache[125] ?? DecodeAndCache(125, 0, 0);
    }
    public static string CachedText126()
    {
      return Cache[126] ?? DecodeAndCache(126, 0, 0);
    }
    public static string CachedText127()
    {
      return Cache[127] ?? DecodeAndCache(127, 0, 0);
    }
    public static string CachedText128()
    {
      return Cache[128] ?? DecodeAndCache(128, 0, 0);
    }
    public static string CachedText129()
    {
      return Cache[129] ?? DecodeAndCache(129, 0, 0);
    }
    public static string CachedText130()
    {
      return Cache[130] ?? DecodeAndCache(130, 0, 0);
    }
    public static string CachedText131()
    {
      return Cache[131] ?? DecodeAndCache(131, 0, 0);
    }
    public static string CachedText132()
    {
      return Cache[132] ?? DecodeAndCache(132, 0, 0);
    }
    public static string CachedText133()
    {
      return Cache[133] ?? DecodeAndCache(133, 0, 0);
    }
    public static string CachedText134()
    {
      return Cache[134] ?? DecodeAndCache(134, 0, 0);
    }
    public static string CachedText135()
    {
      return Cache[135] ?? DecodeAndCache(135, 0, 0);
    }
    public static string CachedText136()
    {
      return Cache[136] ?? DecodeAndCache(136, 0, 0);
    }
    public static string CachedText137()
    {
      return Cache[137] ?? DecodeAndCache(137, 0, 0);
    }
    public static string CachedText138()
    {
      return Cache[138] ?? DecodeAndCache(138, 0, 0);
    }
    public static string CachedText139()
    {
      return Cache[139] ?? DecodeAndCache(139, 0, 0);
    }
    public static string CachedText140()
    {
      return Cache[140] ?? DecodeAndCache(140, 0, 0);
    }
    public static string CachedText141()
    {
      return Cache[141] ?? DecodeAndCache(141, 0, 0);
    }
    public static string CachedText142()
    {
      return Cache[142] ?? DecodeAndCache(142, 0, 0);
    }
    public static string CachedText143()
    {
      return Cache[143] ?? DecodeAndCache(143, 0, 0);
    }
    public static string CachedText144()
    {
      return Cache[144] ?? DecodeAndCache(144, 0, 0);
    }
    public static string CachedText145()
    {
      return Cache[145] ?? DecodeAndCache(145, 0, 0);
    }
    public static string CachedText146()
    {
      return Cache[146] ?? DecodeAndCache(146, 0, 0);
    }
    public static string CachedText147()
    {
      return Cache[147] ?? DecodeAndCache(147, 0, 0);
    }
    public static string CachedText148()
    {
      return Cache[148] ?? DecodeAndCache(148, 0, 0);
    }
    public static string CachedText149()
    {
      return Cache[149] ?? DecodeAndCache(149, 0, 0);
    }
    /// <summary>
    /// Assigning a fresh array to Cache resets this slot and every other, so each accessor decodes
    /// anew on its next call.
    /// </summary>
    public static string CachedText150()
    {
      return Cache[150] ?? DecodeAndCache(150, 0, 0);
    }
    public static string CachedText151()
    {
      return Cache[151] ?? DecodeAndCache(151, 0, 0);
    }
    public static string CachedText152()
    {
      return Cache[152] ?? DecodeAndCache(152, 0, 0);
    }
    public static string CachedText153()
    {
      return Cache[153] ?? DecodeAndCache(153, 0, 0);
    }
    public static string CachedText154()
    {
      return Cache[154] ?? DecodeAndCache(154, 0, 0);
    }
    public static string CachedText155()
    {
      return Cache[155] ?? DecodeAndCache(155, 0, 0);
    }
    public static string CachedText156()
    {
      return Cache[156] ?? DecodeAndCache(156, 0, 0);
    }
    public static string CachedText157()
    {
      return Cache[157] ?? DecodeAndCache(157, 0, 0);
    }
    public static string CachedText158()
    {
      return Cache[158] ?? DecodeAndCache(158, 0, 0);
    }
    public static string CachedText159()
    {
      return Cache[159] ?? DecodeAndCache(159, 0, 0);
    }
    public static string CachedText160()
    {
      return Cache[160] ?? DecodeAndCache(160, 0, 0);
    }
    public static string CachedText161()
    {
      return Cache[161] ?? DecodeAndCache(161, 0, 0);
    }
    public static string CachedText162()
    {
      return Cache[162] ?? DecodeAndCache(162, 0, 0);
    }
    public static string CachedText163()
    {
      return Cache[163] ?? DecodeAndCache(163, 0, 0);
    }
    public static string CachedText164()
    {
      return Cache[164] ?? DecodeAndCache(164, 0, 0);
    }
    /// <summary>
    /// This is the highest index here. Cache needs at least 166 elements, or this accessor throws
    /// IndexOutOfRangeException before any decoding takes place.
    /// </summary>
    public static string CachedText165()
    {
      return Cache[165] ?? DecodeAndCache(165, 0, 0);
    }
  }
}
