namespace AlnoTo.Barcode
{
    /// <summary>
    /// Makro-Angaben einer PDF417-Kennung: Segmentnummer und Datei-Kennung sowie die optionalen Felder, die ein Segment mitführen kann.
    /// </summary>
    public sealed record Pdf417Makro(int Segment, string DateiKennung = "000", bool LetztesSegment = false)
    {
        /// <summary>Kennzeichen für das letzte Segment.</summary>
        public bool LetztesSegment { get; init; } = LetztesSegment;

        /// <summary>Anzahl der Segmente, null wenn nicht angegeben.</summary>
        public int? SegmentAnzahl { get; init; }

        /// <summary>Dateiname, null wenn nicht angegeben.</summary>
        public string Dateiname { get; init; }

        /// <summary>Zeitstempel, null wenn nicht angegeben.</summary>
        public long? Zeitstempel { get; init; }

        /// <summary>Absender, null wenn nicht angegeben.</summary>
        public string Absender { get; init; }

        /// <summary>Empfänger, null wenn nicht angegeben.</summary>
        public string Empfaenger { get; init; }

        /// <summary>Dateigröße in Bytes, null wenn nicht angegeben.</summary>
        public long? Dateigroesse { get; init; }

        /// <summary>Prüfsumme, null wenn nicht angegeben.</summary>
        public int? Pruefsumme { get; init; }
    }
}
