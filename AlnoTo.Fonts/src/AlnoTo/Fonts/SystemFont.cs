namespace AlnoTo.Fonts;

/// <summary>
/// A font installed on the host system: the metadata (<see cref="Family"/>, <see cref="Subfamily"/>,
/// <see cref="PostScriptName"/>) comes from the face's naming records, and the font bytes are loaded
/// on demand from <see cref="FilePath"/>.
/// </summary>
public sealed record SystemFont(string Family, string Subfamily, string PostScriptName, string FilePath) {
    /// <summary>Read the font file's bytes, ready for <see cref="TrueTypeFont.Parse"/>.</summary>
    public byte[] Load() => File.ReadAllBytes(FilePath);
}
