/*
 * Looks up a font program's bytes by name; known names default to empty.
 */
namespace AlnoTo.Fonts;

public interface IFontProvider
{
	bool TryGetFont(string name, out ReadOnlyMemory<byte> fontProgram);

	public IReadOnlyCollection<string> KnownNames => Array.Empty<string>();
}
