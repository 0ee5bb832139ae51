namespace Wellavik.PDFTools.Archives.Iso
{
    /// <summary>
    /// Beschreibt das Boot-Abbild zum Abbild.
    /// </summary>
    public sealed record IsoBootOptions(string ImagePath)
    {
        /// <summary>Zielplattform des Eintrags.</summary>
        public IsoBootPlatform Platform { get; init; }

        /// <summary>
        /// With SectorCount 0, None selects the four-sector default. Any other media type takes the
        /// file size rounded up to 512-byte sectors. The value is written unchanged as the entry's
        /// media byte.
        /// </summary>
        public IsoBootMedia Media { get; init; }

        /// <summary>Ladesegment des Bootcodes; 0 steht laut Norm fuer 0x07C0.</summary>
        public ushort LoadSegment { get; init; }

        /// <summary>Zu ladende Sektoren zu 512 Bytes; 0 waehlt vier ohne Emulation, sonst die
        /// Dateigroesse.</summary>
        public ushort SectorCount { get; init; }

        /// <summary>Kennung (24 Bytes in der Gueltigkeitszeile, 28 im Abschnittskopf); leer laesst das Feld leer.</summary>
        public string IdString { get; init; } = string.Empty;
    }
}
