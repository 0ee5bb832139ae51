using System.Text;

namespace App.Strings
{
  /// <summary>
  /// The string table that ColorSpace/LabImage.cs reads its message suffix from. The table's data
  /// is not in this part, so EncodedData and Cache stay unassigned and the accessor fails on its
  /// first read, as the tables of the other parts do without their data.
  /// </summary>
  internal static partial class StringTable
  {
    internal static byte[] EncodedData = null!;

    internal static string[] Cache = null!;

    private static string DecodeAndCache(int index, int offset, int length)
    {
      string value = Encoding.UTF8.GetString(EncodedData, offset, length);
      Cache[index] = value;
      return value;
    }

    /// <summary>Its slot and byte range are not known, as the table itself is absent.</summary>
    public static string ImageRequiredSuffix() => Cache[0] ?? DecodeAndCache(0, 0, 0);
  }
}
