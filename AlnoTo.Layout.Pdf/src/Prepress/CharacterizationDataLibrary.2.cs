using System.Text;

namespace AlnoTo.Layout.Pdf.Prepress;

/// <summary>
/// Die gebündelten Charakterisierungsdatensätze (brand-neutrale SOPs, aggregierte Messwerte) —
/// in Druckereien geteiltes Wissen: einmal aufgelöst, danach ohne Pfad oder Netzwerk.
/// </summary>
public static class CharacterizationDataLibrary
{
    /// <summary>Lädt einen gebündelten Datensatz; ein unbekannter Name ist ein Fehler.</summary>
    public static IReadOnlyList<MeasurementPatch> Load(string name)
    {
        // Load throws on null or empty, while TryLoad returns false for them.
        ArgumentException.ThrowIfNullOrEmpty(name);
        if (!TryLoad(name, out IReadOnlyList<MeasurementPatch> patches))
        {
            throw new ArgumentException(
                $"Kein gebuendelter Charakterisierungsdatensatz '{name}'. Verfuegbar: {string.Join(", ", Available)}.",
                nameof(name));
        }
        return patches;
    }

    /// <summary>Lädt einen gebündelten Datensatz, ohne Groß- und Kleinschreibung zu beachten.</summary>
    public static bool TryLoad(string name, out IReadOnlyList<MeasurementPatch> patches)
    {
        // Assigned first so every false return leaves an empty list, never null.
        patches = Array.Empty<MeasurementPatch>();
        if (string.IsNullOrEmpty(name))
        {
            return false;
        }

        // Resource names are case-sensitive, so a match like "fogra51" is replaced by the
        // canonical spelling from Available.
        string? canonical = Available.FirstOrDefault(
            n => string.Equals(n, name, StringComparison.OrdinalIgnoreCase));
        if (canonical is null)
        {
            return false;
        }

        string resourceName = "AlnoTo.Layout.Pdf.Prepress.CharacterizationData." + canonical + ".txt";
        using Stream? stream = typeof(CharacterizationDataLibrary).Assembly.GetManifestResourceStream(resourceName);
        // A name listed in Available but without an embedded resource also yields false.
        if (stream is null)
        {
            return false;
        }

        using StreamReader reader = new(stream, Encoding.UTF8);
        // Nothing here catches parse errors, so TryLoad can still throw.
        patches = CgatsReader.Read(reader.ReadToEnd());
        return true;
    }

    /// <summary>Die verfügbaren Datensätze (z.B. "FOGRA51" für die Papiergruppe PSO Coated v3).</summary>
    public static IReadOnlyList<string> Available { get; } = ["FOGRA51", "FOGRA52"];
}
