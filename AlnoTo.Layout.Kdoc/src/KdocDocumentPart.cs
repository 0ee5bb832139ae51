namespace AlnoTo.Layout.Kdoc;

using AlnoTo.Fonts;

/// <summary>
/// Die klassenbasierte Form des <c>document</c>-Eintrags im Hauptteil: Dokumenteigenschaften,
/// Abschnitte, Dokumentfelder und die weiteren Angaben, die fuer das ganze Dokument gelten.
/// </summary>
public sealed class KdocDocumentPart
{
  public string? Category { get; set; }
  public string? Comments { get; set; }
  public string? Company { get; set; }
  public string? ContentStatus { get; set; }
  public DateTimeOffset? Created { get; set; }
  public string? LastModifiedBy { get; set; }
  public string? Title { get; set; }
  public string? Author { get; set; }
  public string? Subject { get; set; }
  public string? Creator { get; set; }
  /// <summary>Die Stichwoerter des Dokuments.</summary>
  public string? Keywords { get; set; }
  public bool IncludeXmpMetadata { get; set; }
  /// <summary>Der beim Oeffnen des Dokuments ausgefuehrte Eintrag; <see langword="null"/>
  /// heisst keiner.</summary>
  public KdocOpenAction? OpenAction { get; set; }
  /// <summary>Die Sprache der Tagstruktur.</summary>
  public string? TaggingLanguage { get; set; }
  /// <summary>
  /// A nullable flag keeps three states, so "not set" stays apart from false.
  /// </summary>
  public bool? Trapped { get; set; }
  /// <summary>
  /// No range is enforced here for the rotation.
  /// </summary>
  public int DefaultPageRotation { get; set; }
  /// <summary>Der Beschnitt aller Seiten; <see langword="null"/> ist kein Beschnitt.</summary>
  public KdocBleed? DefaultBleed { get; set; }
  public KdocBleed? DefaultPasteboard { get; set; }
  public double EditorPasteboardMargin { get; set; }
  /// <summary>Die Sprache der Silbentrennung.</summary>
  public string? HyphenationLanguage { get; set; }
  public bool? HyphenationEnabled { get; set; }
  public string? DefaultMasterPage { get; set; }
  public string? OutputIntentCondition { get; set; }
  public KdocWatermark? Watermark { get; set; }
  public KdocPrintMarks? PrintMarks { get; set; }
  public StandardFont? FormFieldFont { get; set; }
  public string? OriginalPartsFormat { get; set; }
  public KdocPptxTheme? PptxTheme { get; set; }
  public XlsxWorkbookInfo? XlsxWorkbook { get; set; }
  public IdmlResourcesInfo? IdmlResources { get; set; }
  public string? EmbeddedFormFieldFont { get; set; }
  public string? XmpMetadata { get; set; }
  public string? PdfAPart { get; set; }
  public string? PdfAConformance { get; set; }
  public string? PdfUaPart { get; set; }
  public bool FormFieldsNeedAppearances { get; set; }
  /// <summary>Das Lesezeichenverzeichnis in Darstellungsreihenfolge; leer ist eine Datei ohne
  /// Lesezeichen.</summary>
  public List<KdocOutlineItem> Outline { get; } = [];
  public bool GenerateOutline { get; set; }
  public DateTimeOffset? Modified { get; set; }
  public TabStopSettings? DefaultTabStops { get; set; }
  public KdocOutputIntent? OutputIntentFull { get; set; }
  public KdocLineNumbering? LineNumbering { get; set; }
  public List<KdocSection> Sections { get; } = [];
  /// <summary>Die Dokument-Feldwerte.</summary>
  public List<KdocDocumentField> DocumentFields { get; } = [];
  /// <summary>Die Formatversion des Hauptteils; 1 fuer eine Datei ohne Angabe.</summary>
  public int FormatVersion { get; set; } = 1;
  public List<KdocPageLabel> PageLabels { get; } = [];
  /// <summary>
  /// The default string comparer is ordinal, like the one TextVariables names, so keys differing
  /// only in case are separate entries.
  /// </summary>
  public Dictionary<string, string> MasterData { get; } = new();
  public List<KdocEmbeddedFont> EmbeddedFonts { get; } = [];
  public List<string> OriginalParts { get; } = [];
  public List<KdocPptxSection> PptxSections { get; } = [];
  public List<KdocPptxPlaceholder> PptxLayoutPlaceholders { get; } = [];
  public List<KdocPptxLayout> PptxLayouts { get; } = [];
  public List<KdocLayer> Layers { get; } = [];
  public List<KdocFlowRegion> FlowRegions { get; } = [];
  /// <summary>
  /// Nothing here keeps MinimumImageDpi at or below MaximumImageDpi; the defaults are 300 and 450.
  /// </summary>
  public double MinimumImageDpi { get; set; } = 300;
  public double MaximumImageDpi { get; set; } = 450;
  public bool CompressStreams { get; set; } = true;
  /// <summary>Die Berechnungsreihenfolge der Dokumentfelder.</summary>
  public List<string> FieldCalculationOrder { get; } = [];
  public List<KdocDieLine> DieLines { get; } = [];
  public List<string> Pages { get; } = [];
  /// <summary>Die Textvariablen des Dokuments, nach Namen.</summary>
  public Dictionary<string, string> TextVariables { get; } = new(StringComparer.Ordinal);
  public List<KdocTextCondition> TextConditions { get; } = [];
}
