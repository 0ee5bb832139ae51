namespace AlnoTo.Layout.Kdoc;

/// <summary>Hebt die gelesenen Teile einer Datei vom Stand ihrer Formatversion Schritt fuer
/// Schritt auf den hoechsten bekannten.</summary>
public static class KdocMigration
{
  /// <summary>Die Schritte, in Reihenfolge. Ohne Schritte ist der hoechste bekannte Stand
  /// Version 1.</summary>
  public static IReadOnlyList<IKdocMigrationStep> Steps { get; } = [];

  public static IReadOnlyList<string> Apply(int fromVersion, IDictionary<string, string> parts) => Apply(fromVersion, parts, Steps);

  /// <summary>Ueberfuehrt die gelesenen Teile vom Stand <paramref name="fromVersion"/> auf den
  /// hoechsten bekannten. Eine Datei von einem <i>neueren</i> Stand lehnt sie ab — was dieser
  /// Stand nicht kennt, verschwaende beim Weiterschreiben spurlos; eine halb gelesene Datei
  /// darf nicht entstehen. Gibt die ausgefuehrten Schritte in Reihenfolge zurueck.</summary>
  public static IReadOnlyList<string> Apply(int fromVersion, IDictionary<string, string> parts, IReadOnlyList<IKdocMigrationStep> steps)
  {
    ArgumentNullException.ThrowIfNull(parts);
    ArgumentNullException.ThrowIfNull(steps);
    // The highest known version is the largest ToVersion, not the number of steps.
    var currentVersion = steps.Count == 0 ? 1 : steps.Max(s => s.ToVersion);
    // Both version checks run before any step, so a rejected file leaves parts unchanged.
    if (fromVersion > currentVersion) throw new KdocException($"Diese Datei ist in Formatversion {Invariant(fromVersion)} geschrieben, dieser Stand kennt hoechstens Version {Invariant(currentVersion)}. Eine neuere Datei wird abgelehnt, nicht halb gelesen — was dieser Stand nicht kennt, waere danach spurlos verschwunden. Aktualisiere die Anwendung.");
    if (fromVersion < 1) throw new KdocException($"Diese Datei ist in Formatversion {Invariant(fromVersion)} geschrieben; die aelteste noch lesbare Version ist {Invariant(1)}.");
    var applied = new List<string>();
    // From version 1 with steps up to 3, this runs 1→2 and 2→3 and returns "v1→v2", "v2→v3". A
    // file already at the current version runs nothing and gets an empty list.
    for (var version = fromVersion; version < currentVersion; version++)
    {
      // If two steps start from the same version, the first in the list is used.
      var step = steps.FirstOrDefault(s => s.FromVersion == version) ?? throw new KdocException($"In der Migrationskette fehlt das Glied von Version {Invariant(version)} nach {Invariant(version + 1)}. Ohne dieses Glied laesst sich die Datei nicht sicher heben; sie wird deshalb abgelehnt statt teilweise uebernommen.");
      if (step.ToVersion != step.FromVersion + 1) throw new KdocException($"Der Migrationsschritt von Version {Invariant(step.FromVersion)} springt nach {Invariant(step.ToVersion)}. Ein Schritt hebt genau um eine Version.");
      // Steps change parts in place. A missing or jumping link found later leaves the earlier
      // upgrades applied when the exception is thrown.
      step.Upgrade(parts);
      applied.Add($"v{Invariant(step.FromVersion)}→v{Invariant(step.ToVersion)}");
    }
    return applied;
  }

  private static string Invariant(int value) => value.ToString(System.Globalization.CultureInfo.InvariantCulture);
}
