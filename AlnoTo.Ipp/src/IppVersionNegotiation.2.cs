namespace AlnoTo.Ipp;

/// <summary>
/// Waehlt die Protokollversion einer Antwort anhand der Version der Anfrage.
/// </summary>
public static class IppVersionNegotiation
{
    private static readonly (int Major, int Minor)[] Unterstuetzt = [(1, 1), (2, 0)];

    /// <summary>
    /// Die Version fuer die Antwort: eine unterstuetzte Version der Anfrage wird uebernommen;
    /// sonst antwortet eine Anfrage mit Hauptversion 1 mit IPP/1.1, jede andere mit IPP/2.0.
    /// </summary>
    public static (int Major, int Minor) ForResponse(int major, int minor)
    {
        // Only exact 1.1 and 2.0 are echoed. For example, 1.0 gives 1.1, and both 2.1 and 3.0 give
        // 2.0.
        foreach (var (m, n) in Unterstuetzt)
        {
            if (m == major && n == minor)
            {
                return (m, n);
            }
        }

        return major != 1 ? (2, 0) : (1, 1);
    }
}
