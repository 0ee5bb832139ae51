/*
 * Attaches PDF display and conformance settings to each KdocDocumentPart through extension
 * properties, with no field on the part itself. Every getter and setter goes through Von, which
 * finds or lazily creates one storage object for that part instance, so all seven properties of a
 * part share a single record.
 */
namespace Wellavik.PDFTools.DocumentFormat;

using System;
using System.Runtime.CompilerServices;
using AlnoTo.Layout.Kdoc;
using AlnoTo.Layout.Pdf;
using AlnoTo.Pdf.Pages;
using Wellavik.PDFTools.Layout;

/// <summary>
/// PDF-spezifische Erweiterungseigenschaften zu <see cref="KdocDocumentPart"/>.
/// </summary>
internal static class KdocDocumentPartPdf
{
    private sealed class Ablage
    {
        public PdfPageMode PageMode { get; set; }

        public KdocViewerPreferences? ViewerPreferences { get; set; }

        public PdfXVersion? PdfXConformance { get; set; }

        public PdfXInfoKeyMode PdfXInfoKey { get; set; }

        public IntendedColorSpace IntendedColorSpace { get; set; }

        public PageLayout PageLayout { get; set; }

        public MusicScoreInfo? MusicScore { get; set; }
    }

    /// <summary>
    /// The table keys on object identity and does not keep a part alive, so its settings are
    /// dropped together with the part.
    /// </summary>
    private static readonly ConditionalWeakTable<KdocDocumentPart, Ablage> Ablagen = new();

    extension(KdocDocumentPart part)
    {
        public PdfPageMode PageMode
        {
            // Even a read creates the storage, so an untouched part returns default values, such
            // as null or the zero enum value.
            get => Von(part).PageMode;
            set => Von(part).PageMode = value;
        }

        public KdocViewerPreferences? ViewerPreferences
        {
            get => Von(part).ViewerPreferences;
            set => Von(part).ViewerPreferences = value;
        }

        public PdfXVersion? PdfXConformance
        {
            get => Von(part).PdfXConformance;
            set => Von(part).PdfXConformance = value;
        }

        public PdfXInfoKeyMode PdfXInfoKey
        {
            get => Von(part).PdfXInfoKey;
            set => Von(part).PdfXInfoKey = value;
        }

        public IntendedColorSpace IntendedColorSpace
        {
            get => Von(part).IntendedColorSpace;
            set => Von(part).IntendedColorSpace = value;
        }

        public PageLayout PageLayout
        {
            get => Von(part).PageLayout;
            set => Von(part).PageLayout = value;
        }

        public MusicScoreInfo? MusicScore
        {
            get => Von(part).MusicScore;
            set => Von(part).MusicScore = value;
        }
    }

    private static Ablage Von(KdocDocumentPart part)
    {
        ArgumentNullException.ThrowIfNull(part);
        // GetValue is thread-safe, so concurrent first access still yields one shared Ablage per
        // part.
        return Ablagen.GetValue(part, _ => new Ablage());
    }
}
