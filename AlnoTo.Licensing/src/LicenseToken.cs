using App.Strings;

namespace AlnoTo.Licensing;

/// <summary>
/// The licence claims (<c>Licensee, Features, IssuedAt, Expiry, Binding, MachineId, MachineWhitelist, LicenseId</c>,
/// plus the group/tool restriction, edition and limit fields). An immutable value set — never a store and never
/// signing code.
/// </summary>
/// <remarks>
/// Set semantics: <see cref="Features"/> names GRANTED feature ids; set-shaped claims whose absence means
/// "unconstrained" stay NULLABLE (null = not restricted). Editions and limits are licence-scoped named
/// attachments, NOT features.
/// </remarks>
public sealed record LicenseToken(
    string Licensee,
    IReadOnlySet<string> Features,
    DateOnly IssuedAt,
    DateOnly? Expiry,
    LicenseBinding Binding = LicenseBinding.Person,
    string? MachineId = null,
    IReadOnlySet<string>? MachineWhitelist = null,
    IReadOnlySet<string>? BlockedFeatures = null,
    IReadOnlySet<string>? AllowedGroups = null,
    IReadOnlySet<string>? AllowedTools = null,
    IReadOnlySet<string>? Editions = null,
    IReadOnlyDictionary<string, long>? Limits = null,
    string? LicenseId = null)
{
    /// <summary>Whether <see cref="Features"/> names <paramref name="feature"/>.</summary>
    public bool Grants(string feature) => Features.Contains(feature);

    /// <summary>Whether the holder's <see cref="BlockedFeatures"/> names <paramref name="feature"/>.</summary>
    public bool Blocks(string feature) => BlockedFeatures?.Contains(feature) == true;

    /// <summary>
    /// Whether a <see cref="GrantsTool"/> call for a tool in this licence is a meaningful decision: the
    /// licence carries at least one non-empty group/tool restriction list (<see cref="AllowedGroups"/> or
    /// <see cref="AllowedTools"/>). When neither is present, <see cref="GrantsTool"/> simply returns
    /// <c>true</c> without restriction.
    /// </summary>
    public bool HasGroupOrToolRestrictions => AllowedGroups?.Count > 0 || AllowedTools?.Count > 0;

    /// <summary>
    /// Whether this token permits the explicit <paramref name="group"/> id — the holder's
    /// <see cref="AllowedGroups"/> is either unconstrained (<c>null</c> or empty, every group permitted) or
    /// contains it. No wildcard/glob support: exact group ids only.
    /// </summary>
    public bool GrantsGroup(string group)
    {
        // A null or empty AllowedGroups permits every group. Otherwise the id matches either as
        // listed or with the GetString120 prefix in front.
        return AllowedGroups is not { Count: > 0 } groups ||
            groups.Contains(group) ||
            groups.Contains(StringTable.GetString120() + group);
    }

    /// <summary>
    /// Whether this token permits the tool with the given <paramref name="tool"/> id (and, optionally,
    /// its <paramref name="group"/>) — the holder's <see cref="AllowedTools"/> is checked first; otherwise
    /// the group grant decides. No wildcards: exact ids only.
    /// </summary>
    public bool GrantsTool(string tool, string? group = null)
    {
        // With both lists null or empty, every tool is granted, whatever group is passed.
        if (!HasGroupOrToolRestrictions)
        {
            return true; // no restrictions → unconstrained grant
        }

        // Tool restriction is the more specific claim — evaluated first so the tool list
        // decides even when the group does not appear in AllowedGroups.
        if (AllowedTools is { Count: > 0 } tools && (tools.Contains(tool) || tools.Contains(StringTable.GetString121() + tool)))
        {
            // Tool ids match either as listed or with the GetString121 prefix, mirroring the group
            // check.
            return true;
        }

        // Once any restriction exists, an unlisted tool needs a group and a non-empty
        // AllowedGroups that holds it. Unlike GrantsGroup, a null or empty AllowedGroups denies
        // here.
        return group is not null &&
            AllowedGroups is { Count: > 0 } g &&
            (g.Contains(group) || g.Contains(StringTable.GetString120() + group));
    }
}
