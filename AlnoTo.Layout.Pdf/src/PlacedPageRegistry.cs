using System;
using System.Collections.Generic;
using AlnoTo.Layout.Pdf;
using AlnoTo.Pdf;
using AlnoTo.Pdf.Structure;

namespace AlnoTo.Layout.Pdf {
    /// <summary>
    /// Registry für zu platzierende Seiten aus einem Import eines bestehenden PDFs.
    /// </summary>
    public sealed class PlacedPageRegistry {
        private readonly Dictionary<string, PlacedPageEntry> _entries = new();
        private readonly Dictionary<string, PdfDocument> _documents = new();

        /// <summary>Alle registrierten Einträge.</summary>
        public IReadOnlyList<PlacedPageEntry> Entries { get => [.. this._entries.Values]; }

        /// <summary>Gibt das Dokument zurück, das für den Schlüssel des Quelldokuments registriert ist. (Wirft, wenn für den Schlüssel kein Dokument registriert ist.)</summary>
        /// <param name="sourceKey">Schlüssel des Quelldokuments.</param>
        /// <returns><see cref="PdfDocument"/> des Quelldokuments.</returns>
        public PdfDocument Document(string sourceKey) => this._documents[sourceKey];

        /// <summary>Gibt eine Seite für die Platzierung als PDF frei.</summary>
        /// <param name="bytes">Byte-Inhalt des PDF-Dokuments.</param>
        /// <param name="pageIndex">Nullbasierter Seitenindex im PDF-Dokument.</param>
        /// <param name="box">Zu verwendende Bounding Box der Seite.</param>
        /// <returns><see cref="PlacedPageEntry"/> für die freigegebene Seite.</returns>
        /// <notice>
        ///     Gilt nur für unverschlüsselte PDFs.
        /// </notice>
        public PlacedPageEntry Register(byte[] bytes, int pageIndex, PdfPageBox box) {
            // Deduplizierung
            string key = PdfPageImporter.DeduplicationKey(bytes, pageIndex, box);
            // The same bytes, page index and box return the entry that already exists instead of
            // creating a new one.
            if (this._entries.TryGetValue(key, out PlacedPageEntry? existing))
                return existing;

            // Quelldokument instanziieren
            string sourceKey = key.Substring(0, key.IndexOf('#', StringComparison.Ordinal));
            // Pages from the same source share one loaded document, so each source is parsed only
            // once.
            if (!this._documents.TryGetValue(sourceKey, out PdfDocument? doc)) {
                doc = LoadDocument(bytes);
                // The document stays registered even if ResolveGeometry throws below.
                this._documents[sourceKey] = doc;
            }

            // Geometrie auflösen und Eintrag anlegen
            PageGeometry geometry = PdfPageImporter.ResolveGeometry(doc, pageIndex, box);
            // The name follows insertion order, so the third new entry becomes "PlacedPage3".
            // Entries are never removed, so names stay unique.
            PlacedPageEntry entry = new($"PlacedPage{this._entries.Count + 1}", sourceKey, pageIndex, box, geometry);
            // The entry is stored only after loading and geometry resolution succeed. If either
            // throws, no entry is added and the count used for names stays the same.
            this._entries[key] = entry;
            return entry;
        }

        //Hilfsmethoden
        private static PdfDocument LoadDocument(byte[] bytes) {
            PdfLoadResult lr = PdfDocument.Load(bytes);
            // NoProvider is rejected with the same message as an encrypted file.
            if (lr.Status is PdfLoadStatus.Encrypted or PdfLoadStatus.NoProvider)
                throw new ArgumentException("Verschlüsselte PDF-Dokumente können nicht als Layout-Element verwendet werden.", nameof(bytes));
            // A missing document is treated like a corrupted one.
            if (lr.Status is PdfLoadStatus.Corrupted || lr.Document is null)
                throw new ArgumentException("Das übergebene PDF-Dokument befindet uch in einem konrupiertem Zustand.", nameof(bytes));
            return lr.Document;
        }
    }
}
