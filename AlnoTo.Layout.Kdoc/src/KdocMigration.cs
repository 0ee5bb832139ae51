using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace AlnoTo.Layout.Kdoc;

/// <summary>
/// The <c>.kdoc</c> migration contract: each schema change ships a step that rewrites
/// the flat raw parts to the next version.
/// </summary>
public static class KdocMigration
{
    /// <summary>
    /// One shared empty list serves as the step set while no migration exists.
    /// </summary>
    private static readonly IReadOnlyList<IKdocMigrationStep> EmptySteps = [];

    /// <summary>The built-in migration steps (currently empty for version 1, which is current).</summary>
    public static IReadOnlyList<IKdocMigrationStep> Steps => EmptySteps;

    /// <summary>Upgrades parts from <paramref name="fromVersion"/> to the current format using the built-in steps.</summary>
    /// <param name="fromVersion">The document's source format version.</param>
    /// <param name="parts">The raw flat parts, modified in place.</param>
    /// <returns>Human-readable notes of the steps applied.</returns>
    /// <exception cref="KdocException">Throws when the version is unknown or no step chain exists.</exception>
    public static IReadOnlyList<string> Apply(int fromVersion, IDictionary<string, string> parts)
    {
        return Apply(fromVersion, parts, Steps);
    }

    /// <summary>Upgrades <paramref name="parts"/> from <paramref name="fromVersion"/> to the current format using <paramref name="steps"/>.</summary>
    /// <param name="fromVersion">The document's source format version.</param>
    /// <param name="parts">The raw flat parts, modified in place.</param>
    /// <param name="steps">The migration steps to apply in sequence.</param>
    /// <returns>Human-readable notes of the steps applied.</returns>
    /// <exception cref="KdocException">Throws when the version is unknown or no step chain exists.</exception>
    public static IReadOnlyList<string> Apply(
        int fromVersion,
        IDictionary<string, string> parts,
        IReadOnlyList<IKdocMigrationStep> steps)
    {
        ArgumentNullException.ThrowIfNull(parts);
        ArgumentNullException.ThrowIfNull(steps);

        // With no steps, version 1 is the only supported version; otherwise the highest target
        // wins, e.g. steps 1->2 and 2->3 give 3.
        var supported = steps.Count == 0 ? 1 : steps.Max(step => step.ToVersion);
        if (fromVersion > supported)
        {
            throw new KdocException(
                "the layout interchange format version " + Number(fromVersion)
                + " is newer than this program (" + Number(supported) + ')'
                + " and cannot be migrated down safely");
        }

        if (fromVersion < 1)
        {
            throw new KdocException(
                "the layout interchange format version " + Number(fromVersion)
                + " is unknown (versions start at " + Number(1) + ')');
        }

        var notes = new List<string>();
        var current = fromVersion;
        // A document already at the supported version runs no step and returns empty notes.
        while (current < supported)
        {
            // The first step registered for a version is used; later steps with the same
            // FromVersion are never reached.
            var step = steps.FirstOrDefault(candidate => candidate.FromVersion == current)
                ?? throw new KdocException(
                    "the layout interchange format version " + Number(current)
                    + " has no migration step to version " + Number(current + 1)
                    + " registered"
                    + " (rebuild or reinstall the tool)");

            // Requiring exactly one version per step makes each pass advance current by one, so
            // the loop ends at supported and no version is skipped, e.g. a 1->3 step is rejected.
            if (step.ToVersion != step.FromVersion + 1)
            {
                throw new KdocException(
                    "migration step "
                    + Number(step.FromVersion) + " -> " + Number(step.ToVersion)
                    + " does not advance one version");
            }

            // Parts are rewritten in place, so if a later step throws, the changes from earlier
            // steps stay in the dictionary.
            step.Upgrade(parts);
            notes.Add("migrated " + Number(step.FromVersion) + " -> " + Number(step.ToVersion));
            current = step.ToVersion;
        }

        return notes;
    }

    private static string Number(int value)
    {
        return value.ToString(CultureInfo.InvariantCulture);
    }
}
