/*
 * Converts the PDF settings of a document between three forms: the Kdoc document part, its JSON
 * text and the layout document. Schreibe and Lies branch on KdocDokumentStelle, so each call
 * handles only the keys of one section. AusLayout copies from layout to part, while
 * ZuLayoutVorInhalt and ZuLayout copy back. A named output intent travels as a short condition
 * name, and any other intent travels as OutputIntentFull. Its ICC profile is stored under a name
 * built from the profile bytes, which Ressourcen yields and ZuLayout resolves again through the
 * resources callback.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using AlnoTo.Layout;
using AlnoTo.Layout.Kdoc;
using AlnoTo.Layout.Pdf;
using AlnoTo.Pdf.Pages;
using Wellavik.PDFTools.Layout;

namespace Wellavik.PDFTools.DocumentFormat;

/// <summary>
/// PDF-Erweiterung des Kdoc-Dokumentformats: überträgt Seitenmodus,
/// Ansichtseinstellungen, Konformitätsstufen, Seitenlayout und Noten zwischen
/// Dokumentteil, JSON und Layoutdokument und liefert das Profil der
/// Ausgabeabsicht als Ressource.
/// </summary>
internal sealed class KdocDokumentPdf : KdocDokumentErweiterung
{
  /// <summary>
  /// Die unveränderliche Erweiterungsinstanz.
  /// </summary>
  public static KdocDokumentPdf Instanz { get; } = new KdocDokumentPdf();

  /// <summary>
  /// The constructor is private, so Instanz is the only instance this class creates.
  /// </summary>
  private KdocDokumentPdf()
  {
  }

  /// <inheritdoc/>
  public override void Schreibe(Utf8JsonWriter writer, KdocDocumentPart teil,
      KdocDokumentStelle stelle)
  {
    // A stelle without a case here writes nothing.
    switch (stelle)
    {
      case KdocDokumentStelle.Anzeigemodus:
        // UseNone is also the fallback in Lies, so leaving it out of the JSON still reads back as
        // the same value.
        if (teil.PageMode != PdfPageMode.UseNone)
          writer.WriteString("pageMode", teil.PageMode.ToString());
        return;
      case KdocDokumentStelle.Betrachter:
        KdocViewerPreferences viewer = teil.ViewerPreferences;
        // Null preferences write no object at all, and Lies then leaves teil.ViewerPreferences
        // untouched.
        if (viewer != null)
        {
          writer.WriteStartObject("viewerPreferences");
          KdocPartJson.WriteOptionalBool(writer, "hideToolbar", viewer.HideToolbar);
          KdocPartJson.WriteOptionalBool(writer, "hideMenubar", viewer.HideMenubar);
          KdocPartJson.WriteOptionalBool(writer, "hideWindowUi", viewer.HideWindowUI);
          KdocPartJson.WriteOptionalBool(writer, "fitWindow", viewer.FitWindow);
          KdocPartJson.WriteOptionalBool(writer, "centerWindow", viewer.CenterWindow);
          KdocPartJson.WriteOptionalBool(writer, "displayDocTitle", viewer.DisplayDocTitle);
          // Each nullable enum is written by its name only when it has a value, and Lies parses
          // that name back with OptionalEnum.
          if (viewer.Direction is { } direction)
            writer.WriteString("direction", direction.ToString());
          if (viewer.PrintScaling is { } printScaling)
            writer.WriteString("printScaling", printScaling.ToString());
          if (viewer.Duplex is { } duplex)
            writer.WriteString("duplex", duplex.ToString());
          if (viewer.NumCopies is { } numCopies)
            writer.WriteNumber("numCopies", numCopies);
          writer.WriteEndObject();
        }
        return;
      case KdocDokumentStelle.Normkennung:
        if (teil.PdfXConformance is { } conformance)
          writer.WriteString("pdfXConformance", conformance.ToString());
        // Write and Unspecified are the fallbacks Lies uses, so only other values are stored.
        if (teil.PdfXInfoKey != PdfXInfoKeyMode.Write)
          writer.WriteString("pdfXInfoKey", teil.PdfXInfoKey.ToString());
        if (teil.IntendedColorSpace != AlnoTo.Pdf.Pages.IntendedColorSpace.Unspecified)
          writer.WriteString("intendedColorSpace", teil.IntendedColorSpace.ToString());
        return;
      case KdocDokumentStelle.Seitenanordnung:
        if (teil.PageLayout != PageLayout.SinglePage)
          writer.WriteString("pageLayout", teil.PageLayout.ToString());
        return;
      case KdocDokumentStelle.Noten:
        // Note data has its own reader and writer in KdocMusikJson, which is shared with Lies.
        KdocMusikJson.WriteMusicDocument(writer, teil);
        return;
    }
  }

  /// <inheritdoc/>
  public override void Lies(KdocJson knoten, KdocDocumentPart teil, KdocDokumentStelle stelle)
  {
    switch (stelle)
    {
      case KdocDokumentStelle.Anzeigemodus:
        // A missing key falls back to UseNone, which is exactly the value Schreibe omits.
        teil.PageMode = knoten.Enum<PdfPageMode>("pageMode", PdfPageMode.UseNone);
        return;
      case KdocDokumentStelle.Betrachter:
        // Without the object, any preferences already on teil stay as they are.
        if (knoten.Has("viewerPreferences"))
        {
          KdocJson viewer = knoten.Child("viewerPreferences");
          // numCopies is read only when the key exists, so an absent key yields null instead of
          // the fallback 0.
          teil.ViewerPreferences = new KdocViewerPreferences(
              KdocPartJson.OptionalBool(viewer, "hideToolbar"),
              KdocPartJson.OptionalBool(viewer, "hideMenubar"),
              KdocPartJson.OptionalBool(viewer, "hideWindowUi"),
              KdocPartJson.OptionalBool(viewer, "fitWindow"),
              KdocPartJson.OptionalBool(viewer, "centerWindow"),
              KdocPartJson.OptionalBool(viewer, "displayDocTitle"),
              KdocPartJson.OptionalEnum<ReadingDirection>(viewer, "direction"),
              KdocPartJson.OptionalEnum<PrintScaling>(viewer, "printScaling"),
              KdocPartJson.OptionalEnum<DuplexMode>(viewer, "duplex"),
              viewer.Has("numCopies") ? viewer.Integer("numCopies", 0) : null);
        }
        return;
      case KdocDokumentStelle.Normkennung:
        // The Has check keeps "not set" as null. Without it, an absent key would become
        // default(PdfXVersion), the enum's zero value.
        teil.PdfXConformance = knoten.Has("pdfXConformance")
            ? knoten.Enum("pdfXConformance", default(PdfXVersion)) : null;
        teil.PdfXInfoKey = knoten.Enum("pdfXInfoKey", PdfXInfoKeyMode.Write);
        teil.IntendedColorSpace = knoten.Enum("intendedColorSpace", AlnoTo.Pdf.Pages.IntendedColorSpace.Unspecified);
        return;
      case KdocDokumentStelle.Seitenanordnung:
        teil.PageLayout = knoten.Enum("pageLayout", PageLayout.SinglePage);
        return;
      case KdocDokumentStelle.Noten:
        KdocMusikJson.ReadMusicDocument(knoten, teil);
        return;
    }
  }

  /// <inheritdoc/>
  public override void AusLayout(LayoutDocument quelle, KdocDocumentPart teil, KdocValidationReport report)
  {
    // Die dokumentweite Schrift der Formularfelder: eingebettet als Ressource,
    // sonst als Standardschrift.
    PdfFont formFont = quelle.FormFieldFont;
    // A null font leaves both font fields of teil unset.
    if (formFont != null)
    {
      // An embedded font is registered as a resource and referenced by the returned value, while a
      // standard font is kept as its StandardFontValue. ZuLayout checks the standard font first.
      if (formFont.IsEmbedded)
        teil.EmbeddedFormFieldFont =
            KdocConverter.RegisterFont(formFont, report);
      else
        teil.FormFieldFont = formFont.StandardFontValue;
    }
    teil.IncludeXmpMetadata = quelle.IncludeXmpMetadata;
    teil.PageMode = quelle.PageMode;
    // The tuple items become page, x and y, in that order, and ZuLayout passes them back to
    // OpenAt.
    if (quelle.OpenActionTarget is { } openAction)
      teil.OpenAction = new KdocOpenAction(openAction.Item1, openAction.Item2, openAction.Item3);
    teil.Trapped = quelle.Trapped;
    // The short name is null for any intent that is not a named condition, and the full-intent
    // block below depends on that.
    teil.OutputIntentCondition = quelle.OutputIntent?.ShortConditionName;
    teil.MusicScore = quelle.MusicScore;
    if (quelle.ViewerPreferences is { } viewer)
      teil.ViewerPreferences = new KdocViewerPreferences(
          viewer.HideToolbar, viewer.HideMenubar, viewer.HideWindowUI,
          viewer.FitWindow, viewer.CenterWindow, viewer.DisplayDocTitle,
          viewer.Direction, viewer.PrintScaling, viewer.Duplex, viewer.NumCopies);
    teil.PdfXConformance = quelle.PdfXConformance;
    teil.PdfXInfoKey = quelle.PdfXInfoKey;
    teil.IntendedColorSpace = quelle.IntendedColorSpace;
    teil.PageLayout = quelle.Layout;
    teil.XmpMetadata = quelle.XmpMetadata;
    teil.PdfAPart = quelle.PdfAPart;
    teil.PdfAConformance = quelle.PdfAConformance;
    teil.PdfUaPart = quelle.PdfUaPart;
    teil.MinimumImageDpi = quelle.MinimumImageDpi;
    teil.MaximumImageDpi = quelle.MaximumImageDpi;
    teil.CompressStreams = quelle.CompressStreams;
    teil.FormFieldsNeedAppearances = quelle.FormFieldsNeedAppearances;
    // AddRange appends, so entries already in teil stay ahead of the copied groups.
    teil.FieldCalculationOrder.AddRange(quelle.FieldCalculationOrder);
    // The full intent is stored only when there is no short name, so a named condition is never
    // kept twice. The ICC name is built by ContentResourceName with the same arguments as in
    // Ressourcen, so it matches the resource yielded there. The checksum is stored as lowercase
    // hex, which ZuLayout decodes with FromHexString.
    if (quelle.OutputIntent is { } intent && teil.OutputIntentCondition == null)
      teil.OutputIntentFull = new KdocOutputIntent
      {
        ConditionIdentifier = intent.ConditionIdentifier,
        Condition = intent.Condition,
        RegistryName = intent.RegistryName,
        Info = intent.Info,
        IccComponents = intent.IccComponents,
        IccProfile = intent.IccProfileBytes is { Length: > 0 }
            ? KdocFormat.ContentResourceName("resources/", "icc", intent.IccProfileBytes) : null,
        ExternalUrl = intent.ExternalProfileReference?.Url,
        ExternalChecksum = intent.ExternalProfileReference is { } profile
            ? Convert.ToHexString(profile.CheckSum).ToLowerInvariant() : null,
        ExternalProfileName = intent.ExternalProfileReference?.ProfileName
      };
  }

  /// <inheritdoc/>
  public override void ZuLayoutVorInhalt(KdocDocumentPart teil, LayoutDocument ziel)
  {
    // Die Notenseite wandert als Dokumenterweiterung in den Layoutknoten.
    ziel.MusicScore = teil.MusicScore;
  }

  /// <inheritdoc/>
  public override void ZuLayout(KdocDocumentPart teil, LayoutDocument ziel,
      Func<string, ReadOnlyMemory<byte>?> resources, KdocValidationReport report)
  {
    if (teil.OpenAction is { } open)
      ziel.OpenAt(open.Page, open.X, open.Y);
    ziel.IncludeXmpMetadata = teil.IncludeXmpMetadata;
    ziel.Trapped = teil.Trapped;
    // This value is set before the full intent below, so a restored full intent replaces it.
    ziel.OutputIntent = OutputIntent.NamedCondition(teil.OutputIntentCondition);
    ziel.PageMode = teil.PageMode;
    if (teil.ViewerPreferences is { } viewer)
      ziel.ViewerPreferences = new AlnoTo.Layout.Pdf.ViewerPreferences
      {
        HideToolbar = viewer.HideToolbar,
        HideMenubar = viewer.HideMenubar,
        HideWindowUI = viewer.HideWindowUI,
        FitWindow = viewer.FitWindow,
        CenterWindow = viewer.CenterWindow,
        DisplayDocTitle = viewer.DisplayDocTitle,
        Direction = viewer.Direction,
        PrintScaling = viewer.PrintScaling,
        Duplex = viewer.Duplex,
        NumCopies = viewer.NumCopies
      };
    ziel.PdfXConformance = teil.PdfXConformance;
    ziel.PdfXInfoKey = teil.PdfXInfoKey;
    ziel.IntendedColorSpace = teil.IntendedColorSpace;
    ziel.Layout = teil.PageLayout;
    // Die Standardschrift hat Vorrang vor der mitgeführten Schrift. Lässt sich die
    // mitgeführte Schrift nicht einbetten, bleibt die Vorgabeschrift: daher mit Hinweis.
    if (teil.FormFieldFont is { } standardFont)
    {
      // The standard font takes precedence over any embedded font resource.
      ziel.FormFieldFont = new PdfFont(standardFont);
    }
    else if (teil.EmbeddedFormFieldFont is { Length: > 0 } fontResource
        && ziel.EmbeddedFonts.TryGetValue(fontResource, out ReadOnlyMemory<byte> fontProgram))
    {
      // Reached only when the resource name is non-empty and ziel.EmbeddedFonts holds its program.
      // A missing entry leaves the default font in place without any warning.
      try
      {
        ziel.FormFieldFont = new FontRegistry().Embed(fontProgram, false);
      }
      catch (ArgumentException ex)
      {
        // A failed embed is only a warning: conversion continues and the fields keep the default
        // font.
        report.Warning("document.json", "embeddedFormFieldFont",
            $"Die mitgefuehrte Feldschrift laesst sich nicht einbetten ({ex.Message}) — die Felder bekommen die Vorgabeschrift.");
      }
    }
    ziel.XmpMetadata = teil.XmpMetadata;
    ziel.PdfAPart = teil.PdfAPart;
    ziel.PdfAConformance = teil.PdfAConformance;
    ziel.PdfUaPart = teil.PdfUaPart;
    ziel.MinimumImageDpi = teil.MinimumImageDpi;
    ziel.MaximumImageDpi = teil.MaximumImageDpi;
    ziel.CompressStreams = teil.CompressStreams;
    ziel.FormFieldsNeedAppearances = teil.FormFieldsNeedAppearances;
    // Groups are added one at a time, in order, after any groups already in ziel.
    foreach (string group in teil.FieldCalculationOrder)
      ziel.FieldCalculationOrder.Add(group);
    // A blank ConditionIdentifier skips the rebuild, so the intent taken from
    // OutputIntentCondition stays in place.
    if (teil.OutputIntentFull is { } intent
        && !string.IsNullOrWhiteSpace(intent.ConditionIdentifier))
    {
      try
      {
        // An external URL takes precedence over an embedded profile. A missing checksum decodes as
        // an empty array, and missing IccComponents becomes 4. An ICC key that resources cannot
        // resolve leaves IccProfile null.
        ziel.OutputIntent = intent.ExternalUrl is { Length: > 0 }
            ? OutputIntent.ExternalReference(intent.ConditionIdentifier,
                intent.ExternalUrl, Convert.FromHexString(intent.ExternalChecksum ?? string.Empty),
                intent.IccComponents ?? 4, intent.ExternalProfileName ?? string.Empty)
            : new OutputIntent(intent.ConditionIdentifier)
            {
              Condition = intent.Condition,
              RegistryName = intent.RegistryName,
              Info = intent.Info,
              IccComponents = intent.IccComponents,
              IccProfile = intent.IccProfile is { Length: > 0 } key && resources(key) is { } icc
                  ? icc.ToArray() : null
            };
      }
      catch (Exception ex) when (ex is ArgumentException or FormatException)
      {
        // A FormatException comes, for example, from an odd-length or non-hex checksum. The error
        // is recorded, and ziel.OutputIntent keeps the value set earlier.
        report.Error("document.json", "outputIntentFull",
            $"Die Ausgabeabsicht liess sich nicht wiederherstellen: {ex.Message}");
      }
    }
  }

  /// <inheritdoc/>
  public override byte[] MusterInhalt(TilingPattern muster)
  {
    // Pattern content is produced by the pattern itself and returned unchanged.
    return muster.PdfContent();
  }

  /// <inheritdoc/>
  public override IEnumerable<(string Name, ReadOnlyMemory<byte> Inhalt)> Ressourcen(LayoutDocument quelle)
  {
    // Das Profil der vollständigen Ausgabeabsicht wird als Ressource mitgeführt;
    // ihr Name entsteht aus den Bytes selbst.
    OutputIntent intent = quelle.OutputIntent;
    // The condition mirrors AusLayout: at most one resource is yielded, and only for a full intent
    // with non-empty profile bytes. Equal profile bytes produce the same name, which ZuLayout
    // later looks up through its resources callback.
    if (intent != null && intent.ShortConditionName == null
        && intent.IccProfileBytes is { Length: > 0 } prof)
      yield return (KdocFormat.ContentResourceName("resources/", "icc", prof), prof);
  }
}
