namespace AlnoTo.Ipp;

/// <summary>
/// Chooses the version of a response (RFC 8011 §5.1.5). A request at one of the implemented versions is answered at
/// that same version; any other request gets 1.1 when its major is 1 and 2.0 otherwise.
/// </summary>
public static class IppVersionNegotiation
{
    /// <summary>
    /// Only exact major.minor matches are echoed back, so list order does not matter.
    /// </summary>
    private static readonly (int Major, int Minor)[] ImplementedVersions = [(1, 1), (2, 0)];

    /// <summary>Chooses the response version for a request that announced <paramref name="major"/>.<paramref name="minor"/>.</summary>
    public static (int Major, int Minor) ForResponse(int major, int minor)
    {
        // Unmatched versions fall through: 1.0 gives 1.1, while 2.1, 3.0 and 0.9 all give 2.0.
        foreach ((int Major, int Minor) supported in ImplementedVersions)
        {
            if (supported.Major == major && supported.Minor == minor)
            {
                return supported;
            }
        }
        // Major 1 → 1.1; any other major → 2.0.
        return major != 1 ? (2, 0) : (1, 1);
    }
}
