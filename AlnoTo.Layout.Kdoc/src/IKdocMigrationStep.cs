/*
 * Contract for one step that upgrades named string parts from one format version to the next.
 */
using System.Collections.Generic;
using System.Text.Json;

namespace AlnoTo.Layout.Kdoc;

public interface IKdocMigrationStep {
    int FromVersion { get; }
    int ToVersion { get; }

    void Upgrade( IDictionary<string, string> parts );
}
