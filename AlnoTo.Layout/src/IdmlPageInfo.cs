namespace AlnoTo.Layout;

/// <summary>
/// <para lang="de">Strukturelle IDML-Informationen einer Seite.</para>
/// <para lang="en">Structural IDML information of a page.</para>
/// </summary>
public sealed class IdmlPageInfo
{
    /// <summary>
    /// <para lang="de">`Self`-ID der Seite.</para>
    /// <para lang="en">`Self` ID of the page.</para>
    /// </summary>
    public string? Self { get; set; }

    /// <summary>
    /// <para lang="de">ID des Spreads, zu dem die Seite gehört.</para>
    /// <para lang="en">ID of the spread the page belongs to.</para>
    /// </summary>
    public string? SpreadId { get; set; }

    /// <summary>
    /// <para lang="de">Name der Seite.</para>
    /// <para lang="en">Name of the page.</para>
    /// </summary>
    public string? Name { get; set; }

    /// <summary>
    /// <para lang="de">Angewendete Musterseite.</para>
    /// <para lang="en">Applied master page.</para>
    /// </summary>
    public string? AppliedMaster { get; set; }

    /// <summary>
    /// <para lang="de">`true`, wenn keine Angabe gesetzt ist.</para>
    /// <para lang="en">`true` when no information is set.</para>
    /// </summary>
    public bool IsEmpty =>
        Self is null &&
        SpreadId is null &&
        Name is null &&
        AppliedMaster is null;
}
