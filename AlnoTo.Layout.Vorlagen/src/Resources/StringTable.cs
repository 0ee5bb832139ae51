namespace Resources;

/// <summary>
/// The part's string table, read by Ausdrucksbindung and DataOverlay.FormatStringValidator. Its data
/// is not part of the source: every accessor reads its slot from <see cref="Cache"/>, which holds no
/// entries, so a call fails at run time.
/// </summary>
internal static class StringTable
{
    internal static string[] Cache = [];

    public static string GetString0() => Cache[0];
    public static string GetString1() => Cache[1];
    public static string GetString2() => Cache[2];
    public static string GetString3() => Cache[3];
    public static string GetString5() => Cache[5];
    public static string GetString6() => Cache[6];
    public static string GetString7() => Cache[7];
    public static string GetString14() => Cache[14];
    public static string GetString15() => Cache[15];
    public static string GetString408() => Cache[408];
}
