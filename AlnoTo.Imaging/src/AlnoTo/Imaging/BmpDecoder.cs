/*
 * Decodes a BMP file held in memory into a top-down RGBA buffer with four bytes per pixel. Decode
 * checks the 'BM' signature and the DIB header size. It then reads width, height, bit depth and
 * compression from either the 12-byte OS/2 layout or the larger Windows layout, and uses the Lire*
 * helpers to gather channel masks, palette and pixel-data offset. RLE8/RLE4 data is first expanded
 * by DecompresserRle into an uncompressed buffer with the same row stride, so both paths finish in
 * MettreAssignerLigne, which turns one stored row into RGBA. Stored rows run bottom-up unless the
 * height is negative, and each loop maps every stored row to its output row to match.
 */
using System;
using System.Numerics;

namespace AlnoTo.Imaging
{
    /// <summary>
    /// Décodeur BMP pur (en-têtes OS/2 et Windows) : images de 1 à 32 bits, non compressées, RLE4/RLE8 ou à champs de bits, converties en RGBA.
    /// </summary>
    public static class BmpDecoder
    {
        private const int c_taille_trousseau = 14;

        /// <summary>
        /// Décode un flux contenant un fichier .BMP
        /// </summary>
        /// <param name="data">Contenu complet du fichier BMP.</param>
        /// <returns>Image RGBA décodée.</returns>
        /// <exception cref="System.IO.InvalidDataException">Fichier BMP tronqué ou invalide.</exception>
        /// <exception cref="NotSupportedException">Profondeur ou compression non supportée.</exception>
        public static RgbaImage Decode(ReadOnlyMemory<byte> data)
        {
            var bytes_image = data.Span;
            // The 26-byte minimum covers the 14-byte file header, the DIB size at offset 14 and
            // the OS/2 fields read from offsets 18 to 25.
            if ((bytes_image.Length < 26)||(bytes_image[0] != (byte)'B' || bytes_image[1] != (byte)'M'))
            {
                throw new System.IO.InvalidDataException("Fichier BMP tronqué.");
            }

            // The DIB header size is stored just after the 14-byte file header. Bounding it to
            // 1024 keeps 14u + dib_size from overflowing and keeps later header offsets small.
            var dib_size = LireUInt32(bytes_image, 14);
            if (dib_size < 12 || dib_size > 1024 || 14u + dib_size > (uint)bytes_image.Length)
            {
                throw new System.IO.InvalidDataException($"En-tête DIB invalide (taille={dib_size}).");
            }

            // A 12-byte header is the OS/2 core layout, with 16-bit dimensions and no compression
            // or colour-count fields, so both are forced to zero below.
            var est_os2 = dib_size == 12;
            int taille_image_headers_donne, taille_image_headers_integre;
            int taille_image_file_headers_steps;
            int methode_compression;
            uint nombre_couleurs;
            bool image_en_sens_inverse;
            if (est_os2)
            {
                // LireInt16 does not sign-extend and returns 0..65535, so an OS/2 height is never
                // negative and such images are always treated as bottom-up. Bytes 22-23 are
                // skipped.
                taille_image_headers_donne = LireInt16(bytes_image, 18);
                taille_image_headers_integre = LireInt16(bytes_image, 20);
                taille_image_file_headers_steps = LireInt16(bytes_image, 24);
                methode_compression = 0;
                nombre_couleurs = 0;
            }
            else
            {
                // The Windows fields read next end with the compression dword at offsets 30 to 33,
                // hence the 34-byte minimum.
                if (bytes_image.Length < 34)
                {
                    throw new System.IO.InvalidDataException("Fichier BMP tronqué.");
                }

                // Width and height are signed 32-bit values here, and a negative height marks rows
                // stored top-down.
                taille_image_headers_donne = LireInt32(bytes_image, 18);
                taille_image_headers_integre = LireInt32(bytes_image, 22);
                taille_image_file_headers_steps = LireInt16(bytes_image, 28);
                // The unsigned compression value is cast to int, so values of 2^31 and above turn
                // negative and are rejected by the range check below.
                methode_compression = (int)LireUInt32(bytes_image, 30);
                // The colours-used dword sits at offsets 46 to 49, inside the header only when it
                // is at least 36 bytes long. The earlier length check already guarantees those
                // bytes exist.
                nombre_couleurs = dib_size >= 36 ? LireUInt32(bytes_image, 46) : 0u;
            }

            image_en_sens_inverse = taille_image_headers_integre < 0;
            // int.MinValue is rejected first because Math.Abs would throw OverflowException on it
            // rather than InvalidDataException.
            taille_image_headers_integre = taille_image_headers_integre == int.MinValue ? throw new System.IO.InvalidDataException("Taille d'image BMP invalide.") : Math.Abs(taille_image_headers_integre);
            if (taille_image_headers_donne <= 0 || taille_image_headers_integre <= 0)
            {
                throw new System.IO.InvalidDataException($"Taille d'image BMP invalide ({taille_image_headers_donne}x{taille_image_headers_integre}).");
            }

            // The product is taken in long so huge dimensions cannot wrap. The 64,000,000-pixel
            // cap also keeps width * height * 4 (at most 256,000,000) within int for the output
            // arrays.
            if ((long)taille_image_headers_donne * taille_image_headers_integre > 64_000_000)
            {
                throw new System.IO.InvalidDataException($"Image BMP trop grande ({taille_image_headers_donne}x{taille_image_headers_integre}).");
            }

            if (taille_image_file_headers_steps is not (1 or 4 or 8 or 16 or 24 or 32))
            {
                throw new NotSupportedException($"Taille d'octet non supportée : {taille_image_file_headers_steps} (supportés : 1, 2, 4, 8, 16, 24, 32).");
            }

            // Only compression values 0 to 3 pass these two checks: uncompressed, RLE8, RLE4 and
            // bit fields.
            if (methode_compression is 4 or 5)
            {
                throw new NotSupportedException("Décodage JPEG/PNG embarqué non supporté par ce décodeur intégré.");
            }

            if (methode_compression is < 0 or > 3)
            {
                throw new NotSupportedException($"Méthode de compression {methode_compression} non supportée.");
            }

            // LirePalette always returns 2^bits four-byte entries, or none above 8 bits, so
            // palette.Length / 4 gives the entry count LireOffsetDonnees uses when the stored
            // offset is unusable.
            var masques = LireMasques(bytes_image, dib_size, taille_image_file_headers_steps, methode_compression);
            var palette = LirePalette(bytes_image, dib_size, taille_image_file_headers_steps, nombre_couleurs, est_os2);
            var offset_ptr = LireOffsetDonnees(bytes_image, dib_size, palette.Length / 4, est_os2);
            // Rows are padded to a multiple of 4 bytes. For example, width 3 at 24 bits gives (72
            // + 31) / 32 * 4 = 12 bytes, and width 10 at 1 bit gives 4 bytes.
            var stride = (taille_image_headers_donne * taille_image_file_headers_steps + 31) / 32 * 4;

            if (methode_compression is 1 or 2)
            {
                // RLE8 (1) is accepted only with 8-bit pixels and RLE4 (2) only with 4-bit pixels.
                if (taille_image_file_headers_steps != (methode_compression == 1 ? 8 : 4))
                {
                    throw new System.IO.InvalidDataException($"Compression {methode_compression} avec taille d'octet {taille_image_file_headers_steps}.");
                }

                if (offset_ptr < 0 || offset_ptr > bytes_image.Length)
                {
                    throw new System.IO.InvalidDataException("Décalage de données BMP RLE invalide.");
                }

                // The expanded buffer has height rows of stride bytes in file order, so it is read
                // exactly like uncompressed data.
                var donnees_rle = DecompresserRle(bytes_image.Slice(offset_ptr), taille_image_headers_donne, taille_image_headers_integre, taille_image_file_headers_steps, stride);
                var image_code_size = new byte[taille_image_headers_donne * taille_image_headers_integre * 4];

                for (var ka = 0; ka < taille_image_headers_integre; ka++)
                {
                    // For a bottom-up image of height 4, stored row 0 goes to output row 3. For a
                    // top-down image, the stored and output rows match.
                    var file_code_size = image_en_sens_inverse ? ka : taille_image_headers_integre - 1 - ka;
                    MettreAssignerLigne(donnees_rle.AsSpan(ka * stride, stride), image_code_size, file_code_size * taille_image_headers_donne * 4, taille_image_headers_donne, taille_image_file_headers_steps, palette, masques);
                }

                return new RgbaImage(taille_image_headers_donne, taille_image_headers_integre, image_code_size);
            }

            // The check uses long arithmetic so a large offset plus stride * height cannot wrap
            // past the file length.
            if (offset_ptr + (long)stride * taille_image_headers_integre > bytes_image.Length)
            {
                throw new System.IO.InvalidDataException("L'image BMP est tronquée.");
            }

            var image_size = new byte[taille_image_headers_donne * taille_image_headers_integre * 4];
            for (var ja = 0; ja < taille_image_headers_integre; ja++)
            {
                var file_size = image_en_sens_inverse ? ja : taille_image_headers_integre - 1 - ja;
                MettreAssignerLigne(bytes_image.Slice(offset_ptr + ja * stride, stride), image_size, file_size * taille_image_headers_donne * 4, taille_image_headers_donne, taille_image_file_headers_steps, palette, masques);
            }

            return new RgbaImage(taille_image_headers_donne, taille_image_headers_integre, image_size);
        }

        // ---- RLE ---------------------------------------------------------

        private static byte[] DecompresserRle(ReadOnlySpan<byte> pointeur_encode, int larg, int haut, int step, int stride)
        {
            // The buffer starts zeroed, so pixels skipped by a delta, a short line or an early end
            // of data keep palette index 0.
            var size = new byte[stride * haut];
            // source_en_net is the read position in the encoded bytes, source_en_size the current
            // x and source_seul the current stored row (file order, flipped later by Decode).
            var source_en_net = 0;
            var source_en_size = 0;
            var source_seul = 0;
            // Every command is a byte pair, so at least two bytes must remain. Decoding also stops
            // once all rows have been filled.
            while (source_en_net + 1 < pointeur_encode.Length && source_seul < haut)
            {
                var taille_count = pointeur_encode[source_en_net];
                var code = pointeur_encode[source_en_net + 1];
                source_en_net += 2;
                // Encoded mode repeats the second byte count times. At 4 bits the pixels alternate
                // between its high and low nibbles, so (5, 0x12) yields 1,2,1,2,1.
                if (taille_count > 0)
                {
                    for (var j = 0; j < taille_count; j++)
                    {
                        var valeur = step == 8 ? code : (j & 1) == 0 ? code >> 4 : code & 0xF;
                        DefinirPixel(source_en_size++, source_seul, valeur);
                    }

                    continue;
                }

                switch (code)
                {
                    // With a zero count, code 0 ends the line, 1 ends the bitmap and 2 is a delta.
                    // Any other code starts an absolute run.
                    case 0:
                        source_en_size = 0;
                        source_seul++;
                        break;
                    case 1:
                        return size;
                    case 2:
                        // A delta whose dx/dy bytes are missing ends decoding with the rows filled
                        // so far.
                        if (source_en_net + 1 >= pointeur_encode.Length)
                        {
                            return size;
                        }

                        source_en_size += pointeur_encode[source_en_net];
                        source_seul += pointeur_encode[source_en_net + 1];
                        source_en_net += 2;
                        break;
                    default:
                        // An absolute run of code pixels takes code bytes at 8 bits and ceil(code
                        // / 2) bytes at 4 bits. For example, 5 pixels at 4 bits take 3 bytes,
                        // padded to 4 below.
                        var lu_compte = step == 8 ? code : (code + 1) / 2;
                        // A truncated absolute run is dropped and the partially decoded buffer is
                        // returned.
                        if (source_en_net + lu_compte > pointeur_encode.Length)
                        {
                            return size;
                        }

                        for (var k = 0; k < code; k++)
                        {
                            var valeur = step == 8 ? pointeur_encode[source_en_net + k] : (k & 1) == 0 ? pointeur_encode[source_en_net + k / 2] >> 4 : pointeur_encode[source_en_net + k / 2] & 0xF;
                            DefinirPixel(source_en_size++, source_seul, valeur);
                        }

                        // Les chaînes non encadrées sont alignées sur des mots de 16 bits.
                        source_en_net += lu_compte + (lu_compte & 1);
                        break;
                }
            }

            return size;

            // Coordinates outside the image are ignored, so runs longer than the width or deltas
            // past the edge write nothing. At 4 bits an even x fills the high nibble and an odd x
            // the low nibble, and the other nibble is kept.
            void DefinirPixel(int x, int y, int index)
            {
                if (x < 0 || x >= larg || y < 0 || y >= haut)
                {
                    return;
                }

                var i = y * stride + (step == 8 ? x : x >> 1);
                if (step == 8)
                {
                    size[i] = (byte)index;
                    return;
                }

                if ((x & 1) == 0)
                {
                    size[i] = (byte)((size[i] & 0x0F) | ((index & 0x0F) << 4));
                    return;
                }

                size[i] = (byte)((size[i] & 0xF0) | (index & 0x0F));
            }
        }

        // ---- Bit Depth ---------------------------------------------------------

        private static void MettreAssignerLigne(ReadOnlySpan<byte> ligne, byte[] b, int posit_code_size, int taille_image_headers_donne, int taille_image_file_headers_steps, byte[] palette, ChannelMasks masques)
        {
            // Converts one stored row into RGBA at byte offset posit_code_size of b. The depth was
            // validated in Decode, so the default branch only ever handles 32 bits.
            for (var i = 0; i < taille_image_headers_donne; i++)
            {
                var bd = posit_code_size + i * 4;
                switch (taille_image_file_headers_steps)
                {
                    case 1:
                        // The leftmost pixel is the most significant bit. For example, pixel 9
                        // reads byte 1 shifted right by 6.
                        var taille_index_prog_challenge = ((ligne[i >> 3] >> (7 - (i & 7))) & 1);
                        var offset_bd = taille_index_prog_challenge * 4;
                        // The index must address a full four-byte entry. Entries beyond the stored
                        // colour count were left zero by LirePalette, so they decode as opaque
                        // black.
                        if (offset_bd + 3 >= palette.Length)
                        {
                            throw new System.IO.InvalidDataException($"Index de palette {taille_index_prog_challenge} hors limites pour l'image 1 bit.");
                        }

                        b[bd] = palette[offset_bd];
                        b[bd + 1] = palette[offset_bd + 1];
                        b[bd + 2] = palette[offset_bd + 2];
                        b[bd + 3] = 255;
                        break;
                    case 4:
                        // Even pixels take the high nibble of their byte and odd pixels the low
                        // nibble.
                        var taille_index_prog_4_bit = (ligne[i >> 1] >> ((i & 1) == 0 ? 4 : 0)) & 0xF;
                        var offset_bd4 = taille_index_prog_4_bit * 4;
                        if (offset_bd4 + 3 >= palette.Length)
                        {
                            throw new System.IO.InvalidDataException($"Index de palette {taille_index_prog_4_bit} hors limites pour l'image 1 bit.");
                        }

                        b[bd] = palette[offset_bd4];
                        b[bd + 1] = palette[offset_bd4 + 1];
                        b[bd + 2] = palette[offset_bd4 + 2];
                        b[bd + 3] = 255;
                        break;
                    case 8:
                        var offset_valeur_octet8 = ligne[i];
                        var palette_offset8 = offset_valeur_octet8 * 4;
                        if (palette_offset8 + 3 >= palette.Length)
                        {
                            throw new System.IO.InvalidDataException($"Index de palette {offset_valeur_octet8} hors limites pour l'image 1 bit.");
                        }

                        b[bd] = palette[palette_offset8];
                        b[bd + 1] = palette[palette_offset8 + 1];
                        b[bd + 2] = palette[palette_offset8 + 2];
                        b[bd + 3] = 255;
                        break;
                    case 16:
                        // The two bytes form a little-endian word whose fields are cut out by the
                        // masks, which default to 5-5-5 unless bit fields are given.
                        var taille_resultat_2_code = ligne[i * 2] | (uint)ligne[i * 2 + 1] << 8;
                        b[bd] = masques.ScaleChannel(taille_resultat_2_code, masques.RedMask);
                        b[bd + 1] = masques.ScaleChannel(taille_resultat_2_code, masques.GreenMask);
                        b[bd + 2] = masques.ScaleChannel(taille_resultat_2_code, masques.BlueMask);
                        // Without an alpha mask, every pixel is fully opaque.
                        b[bd + 3] = masques.AlphaMask == 0 ? (byte)255 : masques.ScaleChannel(taille_resultat_2_code, masques.AlphaMask);
                        break;
                    case 24:
                        // 24-bit pixels are stored as blue, green, red and are reordered to red,
                        // green, blue.
                        b[bd] = ligne[i * 3 + 2];
                        b[bd + 1] = ligne[i * 3 + 1];
                        b[bd + 2] = ligne[i * 3];
                        b[bd + 3] = 255;
                        break;
                    default:
                        // The four bytes form a little-endian dword. The default 32-bit masks take
                        // alpha from the top byte, so a plain 32-bit file keeps its alpha.
                        var taille_resultat_32_fillet = ligne[i * 4] | (uint)ligne[i * 4 + 1] << 8 | (uint)ligne[i * 4 + 2] << 16 | (uint)ligne[i * 4 + 3] << 24;
                        b[bd] = masques.ScaleChannel(taille_resultat_32_fillet, masques.RedMask);
                        b[bd + 1] = masques.ScaleChannel(taille_resultat_32_fillet, masques.GreenMask);
                        b[bd + 2] = masques.ScaleChannel(taille_resultat_32_fillet, masques.BlueMask);
                        b[bd + 3] = masques.AlphaMask == 0 ? (byte)255 : masques.ScaleChannel(taille_resultat_32_fillet, masques.AlphaMask);
                        break;
                }
            }
        }

        // ---- Lecture des en-têtes du fichier -------------------------------------------------

        private static ChannelMasks LireMasques(ReadOnlySpan<byte> b, uint dib_size, int taille_image_file_headers_steps, int methode_compression)
        {
            // Masks are read only for bit-field compression with a header of at least 40 bytes.
            // Headers of 52 bytes or more hold the masks at offset 54 inside the header, and
            // shorter ones have them right after it.
            if (methode_compression == 3 && 14u + dib_size + 12u <= (uint)b.Length && dib_size >= 40)
            {
                var dib_le_masque = 14 + (int)(dib_size >= 52 ? 40u : dib_size);
                if (dib_le_masque + 12 <= b.Length)
                {
                    // The alpha mask is read only from headers of at least 56 bytes that still fit
                    // in the file. Otherwise it is 0, which MettreAssignerLigne treats as opaque.
                    var masque_alpha = dib_size >= 56 && dib_le_masque + 16 <= b.Length ? LireUInt32(b, dib_le_masque + 12) : 0;
                    return new ChannelMasks(LireUInt32(b, dib_le_masque), LireUInt32(b, dib_le_masque + 4), LireUInt32(b, dib_le_masque + 8), masque_alpha);
                }
            }

            // The fallback masks are 5-5-5 for 16 bits and BGRA for 32 bits. The last case is not
            // used by the 24-bit branch, which reads bytes directly.
            return taille_image_file_headers_steps switch
            {
                16 => new ChannelMasks(0x7C00, 0x03E0, 0x001F, 0),
                32 => new ChannelMasks(0x00FF0000, 0x0000FF00, 0x000000FF, 0xFF000000),
                _ => new ChannelMasks(0xFF0000, 0xFF00, 0xFF, 0),
            };
        }

        private static byte[] LirePalette(ReadOnlySpan<byte> b, uint dib_le_masque, int taille_image_file_headers_steps, uint nombre_couleurs, bool est_os2)
        {
            // Depths above 8 bits have no palette and get an empty array.
            if (taille_image_file_headers_steps > 8)
            {
                return [];
            }

            var maxEntries = 1 << taille_image_file_headers_steps;
            // A colour count of zero or above 2^bits means a full table. For example, 8 bits with
            // 16 colours reads 16 entries and leaves the remaining 240 zeroed.
            var count = (int)(nombre_couleurs == 0 || nombre_couleurs > maxEntries ? (uint)maxEntries : nombre_couleurs);
            // OS/2 palette entries are 3-byte triples, Windows entries are 4 bytes with a reserved
            // fourth byte.
            var entrySize = est_os2 ? 3 : 4;
            // The palette starts right after the DIB header, and dib_le_masque here holds the DIB
            // header size.
            var palette = 14 + (int)dib_le_masque;
            var pal = new byte[maxEntries * 4];
            for (var i = 0; i < count; i++)
            {
                var e = palette + i * entrySize;
                // Reading stops at the end of the file, and the missing entries stay zero.
                if (e + 2 >= b.Length)
                {
                    break;
                }

                // Stored blue, green, red is reordered to red, green, blue with alpha 255.
                pal[i * 4] = b[e + 2];
                pal[i * 4 + 1] = b[e + 1];
                pal[i * 4 + 2] = b[e];
                pal[i * 4 + 3] = 255;
            }

            return pal;
        }

        private static int LireOffsetDonnees(ReadOnlySpan<byte> b, uint dib_le_masque, int entryCount, bool est_os2)
        {
            // The data offset from the file header is used only if it lies past the headers and
            // inside the file. Otherwise the data is assumed to follow the palette directly, e.g.
            // 14 + 40 + 256 * 4 = 1078 for an 8-bit Windows file.
            var stored = LireInt32(b, 10);
            if (stored >= 14 + dib_le_masque && stored < b.Length)
            {
                return stored;
            }

            return 14 + (int)dib_le_masque + entryCount * (est_os2 ? 3 : 4);
        }

        // ---- Helpers UTILITAIRES --------------------------------------------------

        private static uint LireUInt32(ReadOnlySpan<byte> buffer, int offset) => (uint)(buffer[offset] | (buffer[offset + 1] << 8) | (buffer[offset + 2] << 16) | (buffer[offset + 3] << 24));

        /// <summary>
        /// This reinterprets the bits as signed, so 0xFFFFFFFF becomes -1, which is what lets a
        /// top-down height read as negative.
        /// </summary>
        private static int LireInt32(ReadOnlySpan<byte> buffer, int offset) => (int)LireUInt32(buffer, offset);

        /// <summary>
        /// This yields 0..65535 with no sign extension.
        /// </summary>
        private static int LireInt16(ReadOnlySpan<byte> buffer, int offset) => buffer[offset] | (buffer[offset + 1] << 8);

        /// <summary>
        /// Holds one bit mask per channel. A zero alpha mask means the image has no alpha channel.
        /// </summary>
        private readonly record struct ChannelMasks(uint RedMask, uint GreenMask, uint BlueMask, uint AlphaMask)
        {
            /// <summary>
            /// Isolates the masked field and scales it to 0..255. Fields of 8 bits or more keep
            /// their top 8 bits, and narrower fields are rescaled with rounding. For example, a
            /// 5-bit raw value of 16 gives (16 * 255 + 15) / 31 = 132, and 31 gives 255.
            /// </summary>
            public byte ScaleChannel(uint value, uint masque)
            {
                if (masque == 0)
                {
                    return 0;
                }

                var shift = BitOperations.TrailingZeroCount(masque);
                var bits = BitOperations.PopCount(masque);
                var raw = (value & masque) >> shift;
                if (bits >= 8)
                {
                    return (byte)(raw >> (bits - 8));
                }

                var max = (1 << bits) - 1;
                return max == 0 ? (byte)0 : (byte)((raw * 255u + (uint)(max / 2)) / (uint)max);
            }
        }
    }
}
