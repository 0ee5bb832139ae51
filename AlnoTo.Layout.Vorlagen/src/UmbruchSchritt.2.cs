/*
 * Break step of a placement sequence that carries an optional master page format name, which stays
 * null when omitted.
 */
namespace AlnoTo.Layout.Vorlagen;

/// <summary>
/// Umbruch: Musterseiten-Formatname.
/// </summary>
public sealed record UmbruchSchritt : AblaufSchritt
{
    public UmbruchSchritt(string? Musterseite = null)
    {
        this.Musterseite = Musterseite;
    }

    /// <summary>Musterseiten-Formatname.</summary>
    public string? Musterseite { get; init; }

    /// <summary>
    /// Enables positional patterns such as UmbruchSchritt(var m).
    /// </summary>
    public void Deconstruct(out string? Musterseite)
    {
        Musterseite = this.Musterseite;
    }
}
