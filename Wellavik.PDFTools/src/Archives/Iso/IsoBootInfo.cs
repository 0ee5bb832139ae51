namespace Wellavik.PDFTools.Archives.Iso
{
    using System.Collections.Generic;

    /// <summary>
    /// Beschreibt den Boot-Katalog eines Abbilds.
    /// </summary>
    public sealed record IsoBootInfo(
        bool IsBootable,
        IsoBootPlatform Platform,
        string IdString,
        uint CatalogSector,
        IReadOnlyList<IsoBootEntry> Entries);
}
