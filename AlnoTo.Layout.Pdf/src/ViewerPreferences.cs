namespace AlnoTo.Layout.Pdf;
/// <summary>
/// Die Betrachter-Vorlieben eines Dokuments (<c>/ViewerPreferences</c> im PDF-Katalog).
/// Ein Wert <c>null</c> fehlt; ein gesetzter Wert ueberschreibt den Standardwert des PDF-Betrachters.
/// </summary>
public sealed class ViewerPreferences {
	/// <summary>
	/// Every field is nullable. A null field is left out of the dictionary, so the viewer's own
	/// default applies. Only NumCopies checks its value; every other setter stores any value,
	/// including null.
	/// </summary>
	private int? _numCopies;
	private bool? _hideToolbar;
	private bool? _hideMenubar;
	private bool? _hideWindowUI;
	private bool? _fitWindow;
	private bool? _centerWindow;
	private bool? _displayDocTitle;
	private PdfPageMode? _nonFullScreenPageMode;
	private ReadingDirection? _direction;
	private PrintScaling? _printScaling;
	private DuplexMode? _duplex;
	/// <summary>
	/// Die Werkzeugleiste des Betrachters ausblenden (Schluessel <c>/HideToolbar</c>); <c>null</c> lässt den PDF-Standard gelten.
	/// </summary>
	public bool? HideToolbar {
		get => _hideToolbar;
		set => _hideToolbar = value;
	}
	/// <summary>
	/// Die Menueleiste des Betrachters ausblenden (Schluessel <c>/HideMenubar</c>); <c>null</c> lässt den PDF-Standard gelten.
	/// </summary>
	public bool? HideMenubar {
		get => _hideMenubar;
		set => _hideMenubar = value;
	}
	/// <summary>
	/// Die Bedienelemente des Fensters ausblenden (Schluessel <c>/HideWindowUI</c>); <c>null</c> lässt den PDF-Standard gelten.
	/// </summary>
	public bool? HideWindowUI {
		get => _hideWindowUI;
		set => _hideWindowUI = value;
	}
	/// <summary>
	/// Das Fenster an die Seitengroesse anpassen (Schluessel <c>/FitWindow</c>); <c>null</c> lässt den PDF-Standard gelten.
	/// </summary>
	public bool? FitWindow {
		get => _fitWindow;
		set => _fitWindow = value;
	}
	/// <summary>
	/// Das Fenster auf dem Bildschirm zentrieren (Schluessel <c>/CenterWindow</c>); <c>null</c> lässt den PDF-Standard gelten.
	/// </summary>
	public bool? CenterWindow {
		get => _centerWindow;
		set => _centerWindow = value;
	}
	/// <summary>
	/// Wahr: den Dokumenttitel in der Titelleiste des Fensters anzeigen. Falsch: den Dateinamen anzeigen. Schluessel <c>/DisplayDocTitle</c>.
	/// </summary>
	public bool? DisplayDocTitle {
		get => _displayDocTitle;
		set => _displayDocTitle = value;
	}
	/// <summary>
	/// Die Seitenanzeige nach dem Verlassen des Vollbilds, wenn <c>/PageMode</c> im PDF-Katalog <c>FullScreen</c> ist (Schluessel <c>/NonFullScreenPageMode</c>); <c>null</c> lässt den PDF-Standard gelten.
	/// </summary>
	public PdfPageMode? NonFullScreenPageMode {
		get => _nonFullScreenPageMode;
		set => _nonFullScreenPageMode = value;
	}
	/// <summary>
	/// Die Leserichtung: links nach rechts oder rechts nach links (Schluessel <c>/Direction</c>); <c>null</c> lässt den PDF-Standard gelten.
	/// </summary>
	public ReadingDirection? Direction {
		get => _direction;
		set => _direction = value;
	}
	/// <summary>
	/// Die bevorzugte Seitenanpassung im Druckdialog des Betrachters; <c>null</c> lässt den PDF-Standard gelten.
	/// </summary>
	public PrintScaling? PrintScaling {
		get => _printScaling;
		set => _printScaling = value;
	}
	/// <summary>
	/// Der bevorzugte Duplexmodus beim Drucken (Schluessel <c>/Duplex</c>); <c>null</c> lässt den PDF-Standard gelten.
	/// </summary>
	public DuplexMode? Duplex {
		get => _duplex;
		set => _duplex = value;
	}
	/// <summary>
	/// Die Anzahl der Druckexemplare (Schluessel <c>/NumCopies</c>); <c>null</c> lässt den PDF-Standard gelten. Ein gesetzter Wert muss >= 1 sein.
	/// </summary>
	public int? NumCopies {
		get => _numCopies;
		set {
			// The pattern matches only a non-null value, so null clears the setting while 0 or a
			// negative count throws. The check runs before assignment, so a rejected value leaves
			// the previous one in place.
			if (value is { } copies && copies < 1) { throw new ArgumentException(Strings.StringTable.Hp(), Strings.StringTable.HQ()); }
			_numCopies = value;
		}
	}
}
