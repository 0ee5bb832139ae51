namespace Wellavik.PDFTools.Archives.Apple;

/// <summary>
/// Eines der gemounteten Volumes eines APFS-Containers.
/// </summary>
/// <param name="Name">
/// Der Volumename (<see langword="null"/>, wenn er fehlt).
/// </param>
/// <param name="Eintraege">
/// Die Eintraege des Volumes.
/// </param>
internal sealed record ApfsBand(string? Name, IReadOnlyList<ArchiveEntry> Eintraege);
