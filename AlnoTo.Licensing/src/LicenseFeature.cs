using System.Runtime.CompilerServices;

namespace AlnoTo.Licensing;

/// <summary>
/// A licensable feature: a stable id, a human description, and its <see cref="LicenseRequirement"/>.
/// </summary>
public sealed record LicenseFeature(string Id, string Description, LicenseRequirement Requirement);

/// <summary>
/// A numeric operational allowance: an id, a description and its display unit.
/// </summary>
public sealed record LicenseLimit(string Id, string Description, string Unit);
