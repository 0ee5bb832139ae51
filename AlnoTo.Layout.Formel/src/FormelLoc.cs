namespace AlnoTo.Layout.Formel;

/// <summary>
/// The part's string table. Its data is not part of the source: <see cref="StringEntries.a"/> reads its entry
/// from <see cref="StringEntries.Table"/>, which holds no entries, so a call fails at run time.
/// </summary>
internal static class FormelLoc
{
    internal static class StringEntries
    {
        internal static string[] Table = [];

        internal static string a(int id) => Table[id];
    }
}
