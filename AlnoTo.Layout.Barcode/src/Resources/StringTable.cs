namespace AlnoTo.Resources;

/// <summary>
/// The part's string table. Its data is not part of the source: every accessor reads its slot
/// from <see cref="Cache"/>, which holds no entries, so a call fails at run time.
/// </summary>
internal static class StringTable
{
    internal static string[] Cache = [];

    public static string GetString19() => Cache[19];
    public static string GetString20() => Cache[20];
    public static string GetString21() => Cache[21];
    public static string GetString22() => Cache[22];
    public static string GetString23() => Cache[23];
    public static string GetString24() => Cache[24];
    public static string GetString25() => Cache[25];
    public static string GetString26() => Cache[26];
    public static string GetString27() => Cache[27];
    public static string GetString28() => Cache[28];
    public static string GetString29() => Cache[29];
    public static string GetString30() => Cache[30];
    public static string GetString31() => Cache[31];
    public static string GetString32() => Cache[32];
    public static string GetString33() => Cache[33];
    public static string GetString34() => Cache[34];
    public static string GetString35() => Cache[35];
    public static string GetString36() => Cache[36];
    public static string GetString37() => Cache[37];
    public static string GetString38() => Cache[38];
    public static string GetString39() => Cache[39];
    public static string GetString40() => Cache[40];
    public static string GetString41() => Cache[41];
    public static string GetString42() => Cache[42];
    public static string GetString43() => Cache[43];
    public static string GetString44() => Cache[44];
}
