/*
 * Bundles a PageSize with lists of SzenenBefehl, SzenenVerweis and SzenenWort records and an
 * optional FontLibrary. Each is stored as passed in and exposed unchanged through a read-only
 * property. Schriften stays null when no library is given.
 */
using AlnoTo.Fonts;

namespace AlnoTo.Layout;

public sealed class Seitenszene {
	private readonly PageSize _groesse;
	private readonly IReadOnlyList<SzenenBefehl> _befehle;
	private readonly IReadOnlyList<SzenenVerweis> _verweise;
	private readonly IReadOnlyList<SzenenWort> _woerter;
	private readonly FontLibrary? _schriften;

	public Seitenszene(PageSize groesse, IReadOnlyList<SzenenBefehl> befehle, IReadOnlyList<SzenenVerweis> verweise, IReadOnlyList<SzenenWort> woerter, FontLibrary? schriften = null) {
		_groesse = groesse;
		_befehle = befehle;
		_verweise = verweise;
		_woerter = woerter;
		_schriften = schriften;
	}

	public PageSize Groesse => _groesse;

	public IReadOnlyList<SzenenBefehl> Befehle => _befehle;

	public IReadOnlyList<SzenenVerweis> Verweise => _verweise;

	public IReadOnlyList<SzenenWort> Woerter => _woerter;

	public FontLibrary? Schriften => _schriften;
}
