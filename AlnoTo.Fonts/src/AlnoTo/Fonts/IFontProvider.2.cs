namespace AlnoTo.Fonts;

/// <summary>
/// Liefert Font-Programme zu einem Namen.
/// </summary>
public interface IFontProvider
{
    bool TryGetFont(string name, out ReadOnlyMemory<byte> fontProgram);

    IReadOnlyCollection<string> KnownNames => Array.Empty<string>();
}
