/*
 * The string table that FilterAusdruck, FilterGruppe, FilterNicht and FilterFormel read their
 * JSON keys, operator words, formula words and messages from. Its data is not part of the source:
 * the table keeps its shape (byte array, cache, one accessor per entry) and holds nothing, so an
 * accessor fails at run time.
 */
using System.Text;
namespace App.Strings
{
  [System.Runtime.InteropServices.StructLayoutAttribute(System.Runtime.InteropServices.LayoutKind.Auto, CharSet = System.Runtime.InteropServices.CharSet.Auto)]
  internal class StringTable
  {
    /// <summary>
    /// Holds the UTF-8 bytes that every entry is read from; an entry is the byte range given by an
    /// offset and a length, and all the accessors read from this one array.
    /// </summary>
    internal static byte[] EncodedData = null!;
    /// <summary>
    /// Has one slot per entry number, and each slot stays null until that entry is first read; the
    /// slot number doubles as the index into this array.
    /// </summary>
    internal static string[] Cache = null!;
    /// <summary>
    /// Decodes one entry's byte range and stores the resulting string in its cache slot, so each
    /// entry is decoded at most once while its slot stays filled.
    /// </summary>
    private static string DecodeAndCache(int index, int offset, int length)
    {
      // Encoding.UTF8.GetString throws when the offset and length do not lie within EncodedData,
      // or when EncodedData is null.
      string value = Encoding.UTF8.GetString(EncodedData, offset, length);
      // Storing the value before returning it is what lets the accessors' null check skip decoding
      // on later reads.
      Cache[index] = value;
      return value;
    }
    /// <summary>
    /// Every accessor follows one pattern: it returns the cached string when its slot is set, and
    /// the ?? operator sends it through DecodeAndCache only while the slot is null.
    /// </summary>
    public static string GetString1()
    {
      return Cache[1] ?? DecodeAndCache(1, 0, 0);
    }
    public static string GetString2()
    {
      return Cache[2] ?? DecodeAndCache(2, 0, 0);
    }
    public static string GetString3()
    {
      return Cache[3] ?? DecodeAndCache(3, 0, 0);
    }
    public static string GetString4()
    {
      return Cache[4] ?? DecodeAndCache(4, 0, 0);
    }
    public static string GetString5()
    {
      return Cache[5] ?? DecodeAndCache(5, 0, 0);
    }
    public static string GetString6()
    {
      return Cache[6] ?? DecodeAndCache(6, 0, 0);
    }
    public static string GetString7()
    {
      return Cache[7] ?? DecodeAndCache(7, 0, 0);
    }
    public static string GetString8()
    {
      return Cache[8] ?? DecodeAndCache(8, 0, 0);
    }
    public static string GetString9()
    {
      return Cache[9] ?? DecodeAndCache(9, 0, 0);
    }
    public static string GetString10()
    {
      return Cache[10] ?? DecodeAndCache(10, 0, 0);
    }
    public static string GetString11()
    {
      return Cache[11] ?? DecodeAndCache(11, 0, 0);
    }
    public static string GetString12()
    {
      return Cache[12] ?? DecodeAndCache(12, 0, 0);
    }
    public static string GetString13()
    {
      return Cache[13] ?? DecodeAndCache(13, 0, 0);
    }
    public static string GetString14()
    {
      return Cache[14] ?? DecodeAndCache(14, 0, 0);
    }
    public static string GetString15()
    {
      return Cache[15] ?? DecodeAndCache(15, 0, 0);
    }
    public static string GetString16()
    {
      return Cache[16] ?? DecodeAndCache(16, 0, 0);
    }
    public static string GetString17()
    {
      return Cache[17] ?? DecodeAndCache(17, 0, 0);
    }
    public static string GetString18()
    {
      return Cache[18] ?? DecodeAndCache(18, 0, 0);
    }
    public static string GetString19()
    {
      return Cache[19] ?? DecodeAndCache(19, 0, 0);
    }
    public static string GetString20()
    {
      return Cache[20] ?? DecodeAndCache(20, 0, 0);
    }
    public static string GetString21()
    {
      return Cache[21] ?? DecodeAndCache(21, 0, 0);
    }
    public static string GetString22()
    {
      return Cache[22] ?? DecodeAndCache(22, 0, 0);
    }
    public static string GetString23()
    {
      return Cache[23] ?? DecodeAndCache(23, 0, 0);
    }
    public static string GetString24()
    {
      return Cache[24] ?? DecodeAndCache(24, 0, 0);
    }
    public static string GetString25()
    {
      return Cache[25] ?? DecodeAndCache(25, 0, 0);
    }
    public static string GetString26()
    {
      return Cache[26] ?? DecodeAndCache(26, 0, 0);
    }
    public static string GetString27()
    {
      return Cache[27] ?? DecodeAndCache(27, 0, 0);
    }
    public static string GetString28()
    {
      return Cache[28] ?? DecodeAndCache(28, 0, 0);
    }
    public static string GetString29()
    {
      return Cache[29] ?? DecodeAndCache(29, 0, 0);
    }
    public static string GetString30()
    {
      return Cache[30] ?? DecodeAndCache(30, 0, 0);
    }
    public static string GetString31()
    {
      return Cache[31] ?? DecodeAndCache(31, 0, 0);
    }
    public static string GetString32()
    {
      return Cache[32] ?? DecodeAndCache(32, 0, 0);
    }
    public static string GetString33()
    {
      return Cache[33] ?? DecodeAndCache(33, 0, 0);
    }
    public static string GetString34()
    {
      return Cache[34] ?? DecodeAndCache(34, 0, 0);
    }
    public static string GetString35()
    {
      return Cache[35] ?? DecodeAndCache(35, 0, 0);
    }
    public static string GetString36()
    {
      return Cache[36] ?? DecodeAndCache(36, 0, 0);
    }
    /// <summary>
    /// Entry numbers are not contiguous: 46, 47 and 49 follow 36, so slots 37 to 45 and 48 are
    /// never read by any accessor here.
    /// </summary>
    public static string GetString46()
    {
      return Cache[46] ?? DecodeAndCache(46, 0, 0);
    }
    public static string GetString47()
    {
      return Cache[47] ?? DecodeAndCache(47, 0, 0);
    }
    public static string GetString49()
    {
      return Cache[49] ?? DecodeAndCache(49, 0, 0);
    }
    public static string GetString241()
    {
      return Cache[241] ?? DecodeAndCache(241, 0, 0);
    }
    public static string GetString242()
    {
      return Cache[242] ?? DecodeAndCache(242, 0, 0);
    }
    public static string GetString243()
    {
      return Cache[243] ?? DecodeAndCache(243, 0, 0);
    }
    /// <summary>
    /// 245 is the highest entry number read here, so Cache needs at least 246 slots, or this lookup
    /// throws IndexOutOfRangeException.
    /// </summary>
    public static string GetString245()
    {
      return Cache[245] ?? DecodeAndCache(245, 0, 0);
    }
  }
}
