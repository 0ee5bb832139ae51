namespace Wellavik.PDFTools.Archives.Iso
{
    using System;

    /// <summary>
    /// Ein einzelner Booteintrag: die Initial Entry oder einer der angehaengten Abschnitte.
    /// </summary>
    public readonly record struct IsoBootEntry(
        bool Bootable,
        IsoBootMedia Media,
        ushort LoadSegment,
        byte SystemType,
        ushort SectorCount,
        uint LoadRba,
        IsoBootPlatform Platform = IsoBootPlatform.X86)
    {
        /// <summary>
        /// Liest das Boot-Abbild nach Block und Sektorenzahl aus einem fertigen Abbild.
        /// </summary>
        public byte[] ReadImage(byte[] abbild)
        {
            // LoadRba counts 2048-byte blocks, while SectorCount counts 512-byte sectors. For
            // example, LoadRba 20 with SectorCount 4 reads 2048 bytes from offset 40960.
            ArgumentNullException.ThrowIfNull(abbild);
            var offset = LoadRba * 2048L;
            var length = SectorCount * 512L;
            if (offset < 0 || length < 0 || offset + length > abbild.Length)
            {
                throw new System.IO.InvalidDataException(
                    $"El Torito: das Boot-Abbild liegt bei Block {LoadRba} und umfasst {SectorCount} " +
                    "Sektoren zu 512 Bytes — das reicht ueber das Abbild hinaus.");
            }

            // The bound check above keeps both offset and length within the array, so the int
            // casts cannot overflow.
            return abbild.AsSpan((int)offset, (int)length).ToArray();
        }
    }
}
