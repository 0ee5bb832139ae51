namespace Wellavik.Data.Sqlite.BBaum;

/// <summary>Die Nutzlastformel, fileformat2.html 1.6.</summary>
internal static class Nutzlastformel
{
    /// <summary>
    /// Die Obergrenze der Nutzlast einer Zelle eines B-Baums, fileformat2.html 1.6.
    /// <paramref name="u" /> ist die nutzbare Größe der Seite, also die Seiten­größe
    /// ohne den feststehenden Anhang.
    /// </summary>
    internal static int X(int u, bool tabelle) => tabelle ? u - 35 : (u - 12) * 64 / 255 - 23;

    /// <summary>
    /// Der Wert <c>M</c> der Formel, fileformat2.html 1.6: die kleinste Zahl lokaler Bytes einer
    /// Nutzlast, die über die Obergrenze hinausreicht.
    /// </summary>
    internal static int M(int u) => (u - 12) * 32 / 255 - 23;

    /// <summary>
    /// Die Zahl der Bytes der Nutzlast, die ihre Seite trägt, fileformat2.html 1.6. Reicht die
    /// Nutzlast über die Obergrenze hinaus, folgt diesen Bytes noch der Zeiger auf die erste
    /// Übertrag­seite, der hier nicht mitgezählt ist. <paramref name="u" /> ist die nutzbare
    /// Größe der Seite.
    /// </summary>
    internal static int Lokal(long p, int u, bool tabelle)
    {
        int x = X(u, tabelle);
        if (p <= x)
            return (int)p;

        int m = M(u);
        // Example with u = 4096 in a table: X = 4061 and M = 489. For p = 5000, k = 489 + 4511 %
        // 4092 = 908, which fits under X.
        long k = m + (p - m) % (u - 4);
        // If the remainder would exceed X, only M bytes stay local.
        return k <= x ? (int)k : m;
    }
}
