namespace Wellavik.PDFTools.Archives.Iso;

/// <summary>
/// Einstellungen fuer <see cref="Iso9660Writer.Create(IReadOnlyList{IsoInputEntry}, IsoWriteOptions?)"/>:
/// Datentraegername, Joliet- und Rock-Ridge-Ebene und ein El-Torito-Boot-Abbild mit weiteren Abschnitten.
/// </summary>
public sealed record IsoWriteOptions(string VolumeId, bool Joliet, bool RockRidge)
{
    /// <summary>Der Vorgabeeintrag des Boot-Katalogs; ohne ihn entsteht kein Boot-Katalog.</summary>
    public IsoBootOptions? Boot { get; init; }

    /// <summary>Weitere Boot-Abschnitte hinter dem Vorgabeeintrag.</summary>
    public IReadOnlyList<IsoBootOptions> AlternateBoot { get; init; } = [];
}

/// <summary>Ein Eintrag fuer das ISO-Abbild: Datei, Ordner (Name auf '/' oder <see cref="IsDirectory"/>) oder Link.</summary>
public sealed record IsoInputEntry(string Name, byte[]? Inhalt, DateTimeOffset Geaendert)
{
    /// <summary>Der Eintrag ist ein Ordner.</summary>
    public bool IsDirectory { get; init; }

    /// <summary>Die Unix-Rechte fuer Rock Ridge.</summary>
    public UnixFileMode? UnixMode { get; init; }

    public int Uid { get; init; }

    public int Gid { get; init; }

    /// <summary>Das Ziel eines symbolischen Links (Rock Ridge); dann ohne Inhalt.</summary>
    public string? SymlinkTarget { get; init; }

    /// <summary>Ein Ordnereintrag.</summary>
    public static IsoInputEntry Ordner(string name, DateTimeOffset geaendert)
        => new(name, null, geaendert) { IsDirectory = true };
}

/// <summary>Die Kenndaten eines ISO-9660-Abbilds: Datentraegername, ob Joliet und Rock Ridge vorliegen, und die Zahl der Sektoren.</summary>
public sealed record IsoVolumeInfo(string VolumeId, bool Joliet, bool RockRidge, long VolumeSpaceSize);

/// <summary>Die Kenndaten eines UDF-Abbilds: Datentraegername, UDF-Revision, Blockgroesse und die Arten der Partitionszuordnungen.</summary>
public sealed record UdfVolumeInfo(string Label, int Revision, int BlockSize, IReadOnlyList<string> Zuordnungen);
