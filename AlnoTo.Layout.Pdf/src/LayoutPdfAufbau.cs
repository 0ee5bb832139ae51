/*
 * Holds the PDF output settings for one LayoutDocument and replays them onto a new
 * PdfDocumentBuilder each time the document is built. Instances come only from For, which keeps
 * one per document in a weak table. Plain settings are stored in fields and copied over in Apply.
 * One-off actions such as encryption, attachments, named destinations and portfolios are queued as
 * delegates, followed by caller callbacks. Every Build variant ends in BuildPdfCore, which checks
 * for content, settles page positions, applies settings, runs the document's pass over the output
 * and post-processes the bytes. The index variants build twice and check that the page numbers did
 * not move.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using AlnoTo.Fonts;
using AlnoTo.Imaging;
using AlnoTo.Pdf.Pages;
using AlnoTo.Pdf.Security;

namespace AlnoTo.Layout.Pdf;

/// <summary>Die PDF-Einstellungen eines <see cref="LayoutDocument"/>: je Dokument einmal angelegt und beim Erstellen
/// auf einen neuen <see cref="PdfDocumentBuilder"/> übertragen.</summary>
internal sealed class LayoutPdfAufbau {
	/// <summary>
	/// The document these settings belong to. Apply reads fonts, metadata, page labels and layers
	/// from it on every build.
	/// </summary>
	readonly LayoutDocument _document;
	PdfPageMode _pageMode;
	PageLayout _pageLayout;
	ViewerPreferences _viewerPreferences;
	PdfFont _formFieldFont;
	bool _formFieldsNeedAppearances;
	bool _includeXmpMetadata;
	string _xmpMetadata;
	OutputIntent _outputIntent;
	PdfXVersion? _pdfXConformance;
	string _pdfAPart;
	string _pdfAConformance;
	string _pdfUaPart;
	PdfXInfoKeyMode _pdfXInfoKey;
	bool? _trapped;
	IntendedColorSpace _intendedColorSpace;
	(double Dpi, int JpegQuality, JpegSubsampling Subsampling)? _imageDownsample;
	(int Target, double Left, double Right)? _openAt;
	/// <summary>
	/// Actions queued by Encrypt, OpenAtNamedDestination, AttachFile and MakePortfolio. They replay
	/// in the order they were added on every build, so calling AttachFile twice with the same name
	/// queues two calls.
	/// </summary>
	readonly List<Action<PdfDocumentBuilder>> _pdfMarkings = new();
	/// <summary>
	/// Callbacks from ConfigureBuilder. Apply runs them after everything else, so they see, and can
	/// change, the fully configured builder.
	/// </summary>
	readonly List<Action<PdfDocumentBuilder>> _customMarkings = new();
	/// <summary>
	/// On by default; turning it off only changes the flag passed to the builder.
	/// </summary>
	bool _compressStreams = true;
	/// <summary>
	/// Exposed directly through CalculationOrder, so callers edit this list in place. Apply copies
	/// its current contents into the builder at build time.
	/// </summary>
	readonly IList<string> _calculationOrder = new List<string>();
	/// <summary>
	/// Defaults of 300 and 450 are handed to the builder unchanged unless a caller sets them.
	/// </summary>
	double _minimumImageDpi = 300, _maximumImageDpi = 450;

	/// <summary>
	/// Private so that the weak table in For is the only way to create an instance, giving one
	/// settings object per document.
	/// </summary>
	LayoutPdfAufbau(LayoutDocument document) {
		_document = document;
	}

	internal LayoutDocument Document => _document;

	internal static LayoutPdfAufbau For(LayoutDocument document) {
		ArgumentNullException.ThrowIfNull(document);
		// GetValue returns the stored instance or creates it once. The table does not keep the
		// document alive, even though the value refers back to it through _document.
		return _aufbauten.GetValue(document, d => new LayoutPdfAufbau(d));
	}

	/// <summary><inheritdoc cref="PdfDocumentBuilder.PageMode"/></summary>
	internal PdfPageMode PageMode {
		get => _pageMode;
		set => _pageMode = value;
	}

	/// <summary>Die Darstellung des geöffneten Dokuments (<c>/Layout</c> im Dokumentkatalog).</summary>
	internal PageLayout PageLayout {
		get => _pageLayout;
		set => _pageLayout = value;
	}

	/// <summary>Die Darstellungsgrundsätze des Dokuments (Vorgabe <c>null</c>).</summary>
	internal ViewerPreferences ViewerPreferences {
		get => _viewerPreferences;
		set => _viewerPreferences = value;
	}

	/// <summary>Ob Datenströme komprimiert werden (Vorgabe <c>true</c>).</summary>
	internal bool CompressStreams {
		get => _compressStreams;
		set => _compressStreams = value;
	}

	internal PdfFont FormFieldFont {
		get => _formFieldFont;
		set => _formFieldFont = value;
	}

	/// <summary><inheritdoc cref="PdfDocumentBuilder.FormFieldsNeedAppearances"/></summary>
	internal bool FormFieldsNeedAppearances {
		get => _formFieldsNeedAppearances;
		set => _formFieldsNeedAppearances = value;
	}

	internal IList<string> CalculationOrder => _calculationOrder;

	/// <summary><inheritdoc cref="PdfDocumentBuilder.IncludeXmpMetadata"/></summary>
	internal bool IncludeXmpMetadata {
		get => _includeXmpMetadata;
		set => _includeXmpMetadata = value;
	}

	/// <summary><inheritdoc cref="PdfDocumentBuilder.XmpMetadata"/></summary>
	internal string XmpMetadata {
		get => _xmpMetadata;
		set => _xmpMetadata = value;
	}

	/// <summary><inheritdoc cref="PdfDocumentBuilder.OutputIntent"/></summary>
	internal OutputIntent OutputIntent {
		get => _outputIntent;
		set => _outputIntent = value;
	}

	/// <summary><inheritdoc cref="PdfDocumentBuilder.PdfXConformance"/></summary>
	internal PdfXVersion? PdfXConformance {
		get => _pdfXConformance;
		set => _pdfXConformance = value;
	}

	/// <summary><inheritdoc cref="PdfDocumentBuilder.PdfAPart"/></summary>
	internal string PdfAPart {
		get => _pdfAPart;
		set => _pdfAPart = value;
	}

	internal string PdfAConformance {
		get => _pdfAConformance;
		set => _pdfAConformance = value;
	}

	/// <summary>
	/// Defaults to part "1" and conformance "B". Only the output intent is checked for null; part
	/// and conformance are stored as given. Returns the document so calls can be chained.
	/// </summary>
	internal LayoutDocument SetPdfA(OutputIntent outputIntent, string part = "1", string conformance = "B") {
		ArgumentNullException.ThrowIfNull(outputIntent, nameof(outputIntent));
		OutputIntent = outputIntent;
		PdfAPart = part;
		PdfAConformance = conformance;
		return Document;
	}

	/// <summary><inheritdoc cref="PdfDocumentBuilder.PdfUaPart"/></summary>
	internal string PdfUaPart {
		get => _pdfUaPart;
		set => _pdfUaPart = value;
	}

	/// <summary>
	/// Both title and language must be non-blank. Sets the UA part to "1", writes the title onto
	/// the document and turns on tagging with the language. The tagging language later drives both
	/// builder.EnableTagging and the tagged flag of the output wrapper.
	/// </summary>
	internal LayoutDocument SetPdfUa(string title, string language) {
		ArgumentException.ThrowIfNullOrWhiteSpace(title, nameof(title));
		ArgumentException.ThrowIfNullOrWhiteSpace(language, nameof(language));

		PdfUaPart = "1";
		Document.Title = title;
		Document.EnableTagging(language);
		// Reuses existing viewer preferences and creates them only when none are set, so earlier
		// preference settings survive.
		ViewerPreferences ??= new ViewerPreferences();
		ViewerPreferences.DisplayDocTitle = true;
		return Document;
	}

	/// <summary><inheritdoc cref="PdfDocumentBuilder.PdfXInfoKey"/></summary>
	internal PdfXInfoKeyMode PdfXInfoKey {
		get => _pdfXInfoKey;
		set => _pdfXInfoKey = value;
	}

	/// <summary><inheritdoc cref="PdfDocumentBuilder.Trapped"/></summary>
	internal bool? Trapped {
		get => _trapped;
		set => _trapped = value;
	}

	/// <summary>Erstellt das Dokument ohne eingetragenes PDF/X und prüft es gegen <paramref name="version"/>.</summary>
	internal PdfXConformanceReport CheckPdfXConformance(PdfXVersion version) {
		// Saves the PDF/X setting and clears it, so the build runs without PDF/X entered, as the
		// summary says. The version to check against is passed separately.
		PdfXVersion? conformance = PdfXConformance;
		PdfXConformance = null;
		try {
			// The bytes are discarded. Only the builder is needed, and after Build it can run the
			// check.
			BuildPdfCore(out _, null, null, out _, out _, out PdfDocumentBuilder builder);
			return builder.CheckPdfXConformance(version);
		}
		finally {
			// Restored in finally, so the setting comes back even when the build or the check
			// throws.
			PdfXConformance = conformance;
		}
	}

	/// <summary><inheritdoc cref="PdfDocumentBuilder.IntendedColorSpace"/></summary>
	internal IntendedColorSpace IntendedColorSpace {
		get => _intendedColorSpace;
		set => _intendedColorSpace = value;
	}

	/// <summary><inheritdoc cref="PdfDocumentBuilder.MinimumImageDpi"/></summary>
	internal double MinimumImageDpi {
		get => _minimumImageDpi;
		set => _minimumImageDpi = value;
	}

	/// <summary><inheritdoc cref="PdfDocumentBuilder.MaximumImageDpi"/></summary>
	internal double MaximumImageDpi {
		get => _maximumImageDpi;
		set => _maximumImageDpi = value;
	}

	/// <summary>Reduziert beim Erstellen alle Bilder auf <paramref name="dpi"/> je Zoll und komprimiert sie mit
	/// <paramref name="jpegQuality"/> nach.</summary>
	internal LayoutDocument DownsampleImages(double dpi, int jpegQuality = 80, JpegSubsampling subsampling = JpegSubsampling.Color444) {
		// NaN, infinities, zero and negative values are rejected; for example, a dpi of 0 throws
		// here, before anything is stored.
		if (!double.IsFinite(dpi) || dpi <= 0) throw new ArgumentOutOfRangeException(nameof(dpi), dpi, "DPI-Größe ist nicht gültig.");
		if (jpegQuality < 1 || jpegQuality > 100) throw new ArgumentOutOfRangeException(nameof(jpegQuality), jpegQuality, "Kompression von 1 (starke Kompression) bis 100 (keine Kompression) ist zulässig.");
		// Stored as one tuple, so a later call replaces all three values from an earlier call.
		_imageDownsample = (dpi, jpegQuality, subsampling);
		return Document;
	}

	/// <summary>
	/// Runs a full build only to get the preflight report; the PDF bytes are thrown away.
	/// </summary>
	internal PreflightReport Preflight() {
		BuildPdf(out _, out _, out PreflightReport preflight, null);
		return preflight;
	}

	internal LayoutDocument Encrypt(PdfEncryption encryption) {
		ArgumentNullException.ThrowIfNull(encryption, nameof(encryption));
		// Queued rather than applied at once, so the encryption takes effect on every later build.
		// It runs after all plain settings have been copied.
		_pdfMarkings.Add(builder => builder.Encrypt(encryption));
		return Document;
	}

	/// <summary>
	/// Target and offsets are not checked here. A later call replaces the earlier one, and
	/// ClearOpenAt removes it.
	/// </summary>
	internal LayoutDocument OpenAtPage(int target, double left = 0, double right = 0) {
		_openAt = (target, left, right);
		return Document;
	}

	internal (int Target, double Left, double Right)? OpenAt => _openAt;

	internal void ClearOpenAt() => _openAt = null;

	internal LayoutDocument OpenAtNamedDestination(string name) {
		if (string.IsNullOrEmpty(name)) throw new ArgumentException("Ein Ziel der Namensverweisung ist erforderlich.", nameof(name));
		// Queued as an action, so in Apply this call always comes after any builder.OpenAt from
		// OpenAtPage.
		_pdfMarkings.Add(builder => builder.OpenAtNamedDestination(name));
		return Document;
	}

	/// <summary><inheritdoc cref="PdfDocumentBuilder.AttachFile"/></summary>
	internal LayoutDocument AttachFile(string name, ReadOnlyMemory<byte> content, string description = null, string mimeType = null, DateTimeOffset? modified = null) {
		// Only the name is required; description, MIME type and modification time may be null and
		// are passed through as given.
		if (string.IsNullOrEmpty(name)) throw new ArgumentException("Eine Dateinamensangabe ist für den Dateianhang erforderlich.", nameof(name));
		_pdfMarkings.Add(builder => builder.AttachFile(name, content, description, mimeType, modified));
		return Document;
	}

	internal LayoutDocument MakePortfolio(PortfolioView view = PortfolioView.Details) {
		_pdfMarkings.Add(builder => builder.MakePortfolio(view));
		return Document;
	}

	/// <summary>
	/// Callbacks run after every setting and queued action, in the order they were registered.
	/// </summary>
	internal LayoutDocument ConfigureBuilder(Action<PdfDocumentBuilder> configure) {
		ArgumentNullException.ThrowIfNull(configure, nameof(configure));
		_customMarkings.Add(configure);
		return Document;
	}

	/// <summary>
	/// The overloads chain down to BuildPdfCore with no collectors, discarding whichever reports
	/// the caller did not ask for.
	/// </summary>
	internal byte[] BuildPdf() => BuildPdf(out _);

	internal byte[] BuildPdf(out LayoutReport report) => BuildPdf(out report, null);

	internal byte[] BuildPdf(out LayoutReport report, Action<IZeichenflaeche, int, int> perPageAfterContent) =>
		BuildPdfCore(out report, perPageAfterContent, null, out _, out _, out _);

	internal byte[] BuildPdf(out LayoutReport report, out FontReport fontReport, out PreflightReport preflight,
		Action<IZeichenflaeche, int, int> perPageAfterContent = null) =>
		BuildPdfCore(out report, perPageAfterContent, null, out fontReport, out preflight, out _);

	/// <summary>
	/// The collector gathers index entries during the document's pass. Build then resolves each
	/// page to its label and its range ordinal through the document's page-label methods.
	/// </summary>
	internal byte[] BuildPdfWithIndex(out LayoutReport report, out DocumentIndex index,
		Action<IZeichenflaeche, int, int> perPageAfterContent = null) {
		var collector = new IndexCollector();
		byte[] pdf = BuildPdfCore(out report, perPageAfterContent, collector, out _, out _, out _);
		index = collector.Build(new Func<int, string>(Document.PageLabel), new Func<int, int>(Document.PageLabelRangeOrdinal));
		return pdf;
	}

	/// <summary>
	/// The cross-reference collector goes in the positional slot after the out parameters. The
	/// frame-page variants pass the same collector type by name as framePages, and only that slot
	/// tells them apart.
	/// </summary>
	internal byte[] BuildPdfWithCrossReferences(out LayoutReport report, out IReadOnlyDictionary<string, int> pagesByName,
		Action<IZeichenflaeche, int, int> perPageAfterContent) {
		var crossReferences = new CrossReferenceCollector();
		byte[] pdf = BuildPdfCore(out report, perPageAfterContent, null, out _, out _, out _, crossReferences);
		pagesByName = crossReferences.PagesByName;
		return pdf;
	}

	internal byte[] BuildPdfWithFramePages(out LayoutReport report, out IReadOnlyDictionary<string, int> pagesByName,
		Action<IZeichenflaeche, int, int> perPageAfterContent = null) {
		var framePages = new CrossReferenceCollector();
		byte[] pdf = BuildPdfCore(out report, perPageAfterContent, null, out _, out _, out _, framePages: framePages);
		pagesByName = framePages.PagesByName;
		return pdf;
	}

	/// <summary>
	/// Two separate collectors, so the frame and cross-reference page maps are recorded in one pass
	/// without mixing.
	/// </summary>
	internal byte[] BuildPdfWithPages(out LayoutReport report, out IReadOnlyDictionary<string, int> framePagesByName,
		out IReadOnlyDictionary<string, int> crossReferencePagesByName, Action<IZeichenflaeche, int, int> perPageAfterContent = null) {
		var framePages = new CrossReferenceCollector();
		var crossReferences = new CrossReferenceCollector();
		byte[] pdf = BuildPdfCore(out report, perPageAfterContent, null, out _, out _, out _, crossReferences, framePages: framePages);
		framePagesByName = framePages.PagesByName;
		crossReferencePagesByName = crossReferences.PagesByName;
		return pdf;
	}

	/// <summary>
	/// The heading collector records text, level and page during the pass; FlatEntries returns them
	/// as one list.
	/// </summary>
	internal byte[] BuildPdfWithHeadings(out LayoutReport report, out IReadOnlyList<(string Text, int Level, int Page)> headings,
		Action<IZeichenflaeche, int, int> perPageAfterContent) {
		var headingPages = new OutlineCollector();
		byte[] pdf = BuildPdfCore(out report, perPageAfterContent, null, out _, out _, out _, headingPages: headingPages);
		headings = headingPages.FlatEntries();
		return pdf;
	}

	/// <summary>
	/// The footnote collector records marks during the pass; ByPage groups them by page number.
	/// </summary>
	internal byte[] BuildPdfWithFootnotes(out LayoutReport report, out IReadOnlyDictionary<int, IReadOnlyList<FootnoteMark>> footnotesByPage,
		Action<IZeichenflaeche, int, int> perPageAfterContent) {
		var footnotes = new FootnoteCollector();
		byte[] pdf = BuildPdfCore(out report, perPageAfterContent, null, out _, out _, out _, footnotes: footnotes);
		footnotesByPage = footnotes.ByPage();
		return pdf;
	}

	/// <summary>
	/// A full build whose only use is the collected index; the PDF and layout report are discarded.
	/// </summary>
	internal DocumentIndex BuildIndex() {
		BuildPdfWithIndex(out _, out DocumentIndex index, null);
		return index;
	}

	/// <inheritdoc cref="IndexRenderer.CreateObjects" />
	internal byte[] AppendIndexAndBuildPdf(PageSize pageSize, double left, double top, double width, double height, IndexOptions options,
		out LayoutReport report, out DocumentIndex index, Action<IZeichenflaeche, int, int> perPageAfterContent = null) {
		// First pass, before the index pages exist, to learn which entries appear on which pages.
		DocumentIndex vorlauf = BuildIndex();
		IReadOnlyList<LayoutObject> objects = IndexRenderer.CreateObjects(vorlauf, width, options);
		// A flow region is added only when the rendered index has objects, so an empty index adds
		// no pages.
		if (objects.Count > 0) {
			FlowRegion region = Document.AddFlow(pageSize, left, top, width, height);
			foreach (LayoutObject o in objects) region.Add(o);
		}
		// Null options mean no auto-linking.
		var collector = new IndexCollector { AutoLink = options?.AutoLink ?? false };
		// Second pass over the document, which now includes the index pages.
		byte[] result = BuildPdfCore(out report, perPageAfterContent, collector, out _, out _, out _);
		DocumentIndex built = collector.Build(new Func<int, string>(Document.PageLabel), new Func<int, int>(Document.PageLabelRangeOrdinal));
		// If the added index pages moved any entry to another page, the page numbers printed in
		// the index would be wrong, so the build fails instead of returning them.
		if (!vorlauf.SamePageNumbers(built)) throw new InvalidOperationException("Das kompilierte Stichwortregister stimmt mit der erstellten Registerlayoutfolge nicht überein.");
		// The first-pass index is returned; the check above shows its page numbers agree with the
		// second pass.
		index = vorlauf;
		return result;
	}

	/// <inheritdoc cref="IndexRenderer.CreateObjects" />
	internal byte[] AppendIndexAndBuildPdf(PageSize pageSize, double left, double top, double width, double height, IReadOnlyList<IndexSection> sections,
		out LayoutReport report, out DocumentIndex index, Action<IZeichenflaeche, int, int> perPageAfterContent = null) {
		// Each section renders only the entries of its category. Sections with no objects are
		// skipped, and each remaining section gets its own flow region.
		ArgumentNullException.ThrowIfNull(sections, nameof(sections));
		DocumentIndex vorlauf = BuildIndex();
		foreach (IndexSection section in sections) {
			IReadOnlyList<LayoutObject> objects = IndexRenderer.CreateObjects(vorlauf.FilterByCategory(section.Category), width, section.Options);
			if (objects.Count == 0) continue;
			FlowRegion region = Document.AddFlow(pageSize, left, top, width, height);
			foreach (LayoutObject o in objects) region.Add(o);
		}
		// Auto-linking is on if any section asks for it. An empty section list adds no regions,
		// leaves it off and still runs the second build and check.
		var collector = new IndexCollector { AutoLink = sections.Any(s => s.Options?.AutoLink ?? false) };
		byte[] result = BuildPdfCore(out report, perPageAfterContent, collector, out _, out _, out _);
		DocumentIndex built = collector.Build(new Func<int, string>(Document.PageLabel), new Func<int, int>(Document.PageLabelRangeOrdinal));
		if (!vorlauf.SamePageNumbers(built)) throw new InvalidOperationException("Die gefilterten Stichwortregister stimmt mit der erstellten Registerlayoutfolge nicht überein.");
		index = vorlauf;
		return result;
	}

	byte[] BuildPdfCore(out LayoutReport report, Action<IZeichenflaeche, int, int> perPageAfterContent,
		IndexCollector index, out FontReport fontReport, out PreflightReport preflight, out PdfDocumentBuilder builder,
		CrossReferenceCollector crossReferences = null, OutlineCollector headingPages = null,
		FootnoteCollector footnotes = null, CrossReferenceCollector framePages = null) {
		LayoutDocument doc = Document;
		// A document with no pages, flow regions or column regions cannot be built.
		if (doc._pages.Count == 0 && doc._flowRegions.Count == 0 && doc._columnRegions.Count == 0)
			throw new InvalidOperationException("Das Dokument enthält keine Seite.");

		// These document steps run before any builder exists, using the same per-page callback the
		// later pass receives. Fonts are registered before Apply hands doc.Fonts to the builder.
		doc.EnsurePagePositions(perPageAfterContent);
		doc.EnsureRunCrossReferencePages(perPageAfterContent);
		doc.RegisterCarriedFonts();
		// A new builder on each build, so list settings such as calculation order and queued
		// actions are never applied twice. It is also returned to CheckPdfXConformance.
		var b = new PdfDocumentBuilder(); builder = b;
		Apply(b);
		Action<PdfDocumentBuilder> downsample = null;
		// Downsampling is passed to the output as a delegate only when DownsampleImages was
		// called; otherwise it stays null.
		if (_imageDownsample is { } img)
			downsample = target => target.DownsampleImages(img.Dpi, img.JpegQuality, img.Subsampling);
		// Tagged output is chosen by whether the document has a tagging language.
		var ausgabe = new PdfDokumentAusgabe(b, doc._taggingLanguage != null, downsample);
		doc.Durchlaufe(ausgabe, out report, perPageAfterContent, index, crossReferences, headingPages, footnotes, framePages);
		byte[] pdf = b.Build(out fontReport, out preflight);
		// Post-processing is skipped when the document is only counting pages.
		return doc._countingPagesOnly ? pdf : LayoutPdfNachbearbeitungen.Wende(pdf, doc);
	}

	/// <summary>
	/// Order of steps: fonts and print geometry, page labels and tagging, metadata, viewer
	/// settings, conformance settings, layers, then queued actions, then caller callbacks, which
	/// therefore see every earlier value.
	/// </summary>
	void Apply(PdfDocumentBuilder builder) {
		LayoutDocument doc = Document;
		builder.UseFonts(doc.Fonts);
		builder.DefaultBleed = doc.DefaultBleed;
		builder.DefaultPasteboard = doc.DefaultPasteboard;
		builder.PrinterMarks = doc.PrinterMarks;
		foreach (DieLineShape dieLine in doc.DieLines) builder.DieLines.Add(dieLine);
		// Page-label ranges are added in the order the document stored them.
		foreach (var (start, style, prefix, firstNumber) in doc._pageLabelRanges) builder.AddPageLabelRange(start, style, prefix, firstNumber);
		if (doc._taggingLanguage != null) builder.EnableTagging(doc._taggingLanguage);
		builder.Title = doc.Title; builder.Author = doc.Author; builder.Subject = doc.Subject; builder.Creator = doc.Creator;
		builder.Keywords = doc.Keywords; builder.Modified = doc.Modified;
		builder.PageMode = PageMode;
		// Only called when OpenAtPage was set; ClearOpenAt makes the builder skip it.
		if (_openAt is { } openAt) builder.OpenAt(openAt.Target, openAt.Left, openAt.Right);
		builder.Layout = PageLayout;
		builder.ViewerPreferences = ViewerPreferences;
		builder.CompressStreams = CompressStreams;
		builder.FormFieldFont = FormFieldFont;
		builder.FormFieldsNeedAppearances = FormFieldsNeedAppearances;
		// Adds to the new builder's list, so the stored order is copied once per build.
		builder.CalculationOrder.AddRange(CalculationOrder);
		builder.IncludeXmpMetadata = IncludeXmpMetadata;
		builder.XmpMetadata = XmpMetadata;
		builder.OutputIntent = OutputIntent;
		builder.PdfXConformance = PdfXConformance;
		builder.PdfAPart = PdfAPart;
		builder.PdfAConformance = PdfAConformance;
		builder.PdfUaPart = PdfUaPart;
		builder.PdfXInfoKey = PdfXInfoKey;
		builder.Trapped = Trapped;
		builder.IntendedColorSpace = IntendedColorSpace;
		builder.MinimumImageDpi = MinimumImageDpi;
		builder.MaximumImageDpi = MaximumImageDpi;
		foreach (PdfLayer layer in doc._layers) builder.RegisterLayer(layer);
		// Built-in queued actions run before custom callbacks, each list in insertion order.
		foreach (var marking in _pdfMarkings) marking(builder);
		foreach (var marking in _customMarkings) marking(builder);
	}

	/// <summary>
	/// Keyed weakly on the document, so a settings object lives exactly as long as its document.
	/// </summary>
	static readonly ConditionalWeakTable<LayoutDocument, LayoutPdfAufbau> _aufbauten = new();
}
