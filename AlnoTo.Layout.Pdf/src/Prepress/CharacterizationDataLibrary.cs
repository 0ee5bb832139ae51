/*
 * Maps a print-condition key to a CGATS resource embedded in this assembly and parses it with
 * CgatsReader. TryLoad resolves the key against a fixed list; Load wraps it and turns a false
 * result into an ArgumentException.
 */
using System.IO;

namespace AlnoTo.Layout.Pdf.Prepress;

/// <summary>
/// Eingebettete Charakterisierungsdaten, nachgeschlagen am Schlüssel der Druckbedingung (z. B.
/// "ISOcoated_v2_eci").
/// </summary>
public static class CharacterizationDataLibrary
{
    /// <summary>
    /// These spellings form part of the embedded resource names.
    /// </summary>
    private static readonly IReadOnlyList<string> AvailableList =
        new[] { "ISOcoated_v2_eci", "PSO_Coated_v3" };

    /// <summary>Namen der bereitstehenden Charakterisierungsdatenfelder.</summary>
    public static IReadOnlyList<string> Available => AvailableList;

    /// <summary>Lädt das benannte Charakterisierungsdatenfeld.</summary>
    public static IReadOnlyList<MeasurementPatch> Load(string name)
    {
        // Null or empty names throw here, so they get the null/empty argument exception instead of
        // the unknown-name message.
        ArgumentException.ThrowIfNullOrEmpty(name);
        if (!TryLoad(name, out IReadOnlyList<MeasurementPatch>? patches))
        {
            throw new ArgumentException(
                $"Unbekanntes Charakterisierungsdatenfeld \"{name}\". " +
                $"Verfügbar: {string.Join(", ", Available)}.",
                nameof(name));
        }
        return patches;
    }

    /// <summary>Versucht, das benannte Charakterisierungsdatenfeld zu laden.</summary>
    public static bool TryLoad(string name, out IReadOnlyList<MeasurementPatch> patches)
    {
        // Set before any early return, so callers get an empty list rather than null on false.
        patches = Array.Empty<MeasurementPatch>();
        if (string.IsNullOrEmpty(name))
        {
            return false;
        }
        // The canonical spelling from the list, not the caller's, builds the resource name:
        // "pso_coated_v3" resolves to the PSO_Coated_v3.cgats resource.
        string? resourceName = Available.FirstOrDefault(
            value => string.Equals(value, name, StringComparison.OrdinalIgnoreCase));
        if (resourceName is null)
        {
            return false;
        }
        string resource = "AlnoTo.Layout.Pdf.Prepress.CharacterizationData." + resourceName + ".cgats";
        using Stream? stream = typeof(CharacterizationDataLibrary).Assembly.GetManifestResourceStream(resource);
        // A listed key without an embedded resource reports false, so Load treats it as unknown.
        if (stream is null)
        {
            return false;
        }
        using StreamReader reader = new(stream, System.Text.Encoding.UTF8);
        // Each call reads and parses the resource again; CgatsReader's InvalidDataException
        // propagates instead of a false result.
        patches = CgatsReader.Read(reader.ReadToEnd());
        return true;
    }
}
