using System;
using System.Collections.Generic;

namespace AlnoTo.Licensing;

/// <summary>
/// Der Auszug einer Lizenz: was freigegeben ist. Er wird im Schluessel signiert (<see cref="LicenseSigner"/>).
/// </summary>
/// <param name="Binding">Lizenzbindung: Person (Vorgabe) oder Maschine.</param>
/// <param name="MachineWhitelist">Bei Maschinen-Lizenz: freigegebene Maschinen.</param>
/// <param name="BlockedFeatures">Ausgeschlossene Freischaltungen (<see cref="Blocks"/>).</param>
/// <param name="AllowedGroups">
/// Gruppen, fuer die der Schluessel gilt. Ohne Angabe oder leer sind alle Gruppen offen (<see cref="GrantsGroup"/>).
/// </param>
/// <param name="AllowedTools">
/// Werkzeuge, fuer die der Schluessel gilt. Ohne Angabe oder leer ist alles durchgelassen (<see cref="GrantsTool"/>).
/// </param>
/// <param name="Editions">Ausgaben mit produktqualifizierter Kennung (<c>sql:standard</c>).</param>
/// <param name="Limits">Grenzwerte je Funktionsbereich (<c>sql:cpu.max-cores=8</c>), nicht negativ.</param>
/// <param name="LicenseId">Kennung der Aktivierung ([A-Za-z0-9._-]+).</param>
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
    /// <summary>Gibt der Schluessel das angefragte Merkmal frei?</summary>
    public bool Grants(string feature) => Features.Contains(feature);

    /// <summary>Ist die angefragte Freischaltung im Schluessel ausgeschlossen?</summary>
    public bool Blocks(string feature) => BlockedFeatures is { } gesperrt && gesperrt.Contains(feature);

    /// <summary>Der Schluessel legt <see cref="AllowedGroups"/> oder <see cref="AllowedTools"/> fest.</summary>
    public bool HasGroupOrToolRestrictions => AllowedGroups is { Count: > 0 }
        || AllowedTools is { Count: > 0 };

    /// <summary>
    /// Gruppenbindung: ohne Angabe im Schluessel offen; sonst muss die Gruppe (auch als <c>group:</c>-Kennung) genannt sein.
    /// </summary>
    public bool GrantsGroup(string group)
    {
        var erlaubt = AllowedGroups;
        // A null list and an empty list both mean no group restriction.
        if (erlaubt is not { Count: > 0 }) return true;   // nicht von Gruppen eingeschraenkt
        // The group matches by bare name or in "group:"-prefixed form. The argument itself is not
        // stripped, so passing "group:x" will not match a stored bare "x".
        return erlaubt.Contains(group) || erlaubt.Contains("group:" + group);
    }

    /// <summary>
    /// In-Werkzeug-Erlaubnis (<c>GrantsTool("mapping")</c>). Ist eine Werkzeug- oder Gruppen-Bedingung
    /// im Schluessel benannt, muss das Werkzeug oder die Gruppe genannt sein; fehlt die Angabe, ist alles durchgelassen.
    /// </summary>
    public bool GrantsTool(string tool, string? group = null)
    {
        // With neither list set, every tool is allowed, even when no group is passed.
        if (!HasGroupOrToolRestrictions) return true;
        // The tool and group lists are alternatives. A tool match, bare or "tool:"-prefixed, is
        // enough on its own.
        if (AllowedTools is { Count: > 0 } erlaubtTools && (erlaubtTools.Contains(tool) || erlaubtTools.Contains("tool:" + tool))) return true;
        // The group list is consulted only when the caller supplies a group. With only
        // AllowedGroups set and no group passed, the call falls through to false.
        if (group is not null && AllowedGroups is { Count: > 0 } erlaubtGruppen && (erlaubtGruppen.Contains(group) || erlaubtGruppen.Contains("group:" + group))) return true;
        // Restrictions exist but neither the tool nor the group matched.
        return false;
    }
}
