using AlnoTo.Layout;
using AlnoTo.Layout.Pdf;
using System.Runtime.CompilerServices;

namespace Wellavik.PDFTools.Layout;

/// <summary>Erweiterungen zwischen den Layout- und PDF-Editing-Projekten.</summary>
internal static class LayoutPdfAnmeldung
{
    /// <summary>Meldet die zusätzliche PDF-Bearbeitung am Layout-Projekt an.</summary>
    [ModuleInitializer]
    internal static void Anmelden() =>
        LayoutPdfNachbearbeitungen.Melde(OverlayNachbearbeitung.Instanz);

    /// <summary>Appliziert seitenweises Bleed- und Pasteboard-Overlay nach dem PDF-Render.</summary>
    internal sealed class OverlayNachbearbeitung : ILayoutPdfNachbearbeitung
    {
        /// <summary>Die einzige Instanz dieser Nachbearbeitung.</summary>
        internal static readonly OverlayNachbearbeitung Instanz = new();

        /// <summary>
        /// The private constructor makes Instanz the only instance, so the module initializer
        /// always registers this one object for post-processing.
        /// </summary>
        private OverlayNachbearbeitung()
        {
        }

        /// <summary>Wendet die Bleed- und Pasteboard-Overlays auf die gerenderten Seiten an.</summary>
        public byte[] Bearbeite(byte[] pdf, LayoutDocument dokument) =>
            PageOverlayWriter.Apply(
                pdf,
                dokument.Pages,
                dokument.DefaultBleed,
                dokument.DefaultPasteboard,
                dokument.PositionOf);
    }
}
