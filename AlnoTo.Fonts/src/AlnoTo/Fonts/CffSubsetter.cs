/*
 * Subsets the CFF table of an OpenType font to a chosen set of glyph ids and writes a new sfnt
 * around the result. It also offers read-only helpers that extract raw CharStrings, the CID
 * charset and the ROS strings. The raw CFF structures are read by two parsers: ReadIndex turns an
 * INDEX into absolute (start, length) pairs, and ParseDict turns a DICT into operations that keep
 * their operand bytes. The name-keyed and CID-keyed rebuilders copy most structures byte for byte
 * and replace each CharString that is not kept with a one-byte endchar. They then rewrite the
 * offset operators as fixed five-byte integers, so each DICT can be measured before its final
 * offsets are known. Before anything is written, every kept glyph is walked by
 * CharStringInterpreter, following subroutine calls, and is rejected if it ends in a four-operand
 * endchar. RebuildFont then lays out the tables, recomputes their checksums and sets the
 * whole-file adjustment.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.Text;
using AlnoTo.Fonts;

namespace AlnoTo.Fonts {
    /// <summary>Subsets the CFF table of an OpenType-CFF font down to a set of glyph ids.
    /// Glyphs that are not kept become one-byte <c>endchar</c> stubs so glyph ids stay stable;
    /// Private DICTs, local subrs, global subrs and charset pass through unchanged.</summary>
    public static partial class CffSubsetter {
        /// <summary>Returns the font with its CFF table replaced by a subset that keeps only
        /// <paramref name="usedGlyphIds"/> (plus .notdef).</summary>
        public static byte[] Subset(TrueTypeFont font, IEnumerable<int> usedGlyphIds) {
            ArgumentNullException.ThrowIfNull(font);
            ArgumentNullException.ThrowIfNull(usedGlyphIds);
            // The table range is checked against the font's bytes before slicing, so a missing or
            // out-of-range CFF table is reported as InvalidDataException and not as a slicing
            // error.
            if (!font.TryGetTable("CFF ", out var off, out var len) || off < 0 || len <= 0
                || off + len > font.Bytes.Length) {
                throw new InvalidDataException("No CFF table.");
            }
            // The CFF bytes are copied into an array because RebuildCff needs a byte[] to hand to
            // the CharString walker, which cannot keep a span in a field.
            var cff = font.Bytes.Span.Slice(off, len).ToArray();
            // font.GlyphCount is the number of CharStrings the rebuild expects, and a CharStrings
            // INDEX of any other size is rejected there.
            var subset = RebuildCff(cff, usedGlyphIds, font.GlyphCount);
            return RebuildFont(font, subset);
        }

        /// <summary>Extracts the raw bytes of each glyph's CharString, in glyph-id order.
        /// Throws when the font has no CFF table.</summary>
        internal static IReadOnlyList<byte[]> ExtractCharStrings(TrueTypeFont font) {
            ArgumentNullException.ThrowIfNull(font);
            if (!font.TryGetTable("CFF ", out var off, out var len) || off < 0 || len <= 0
                || off + len > font.Bytes.Length) {
                throw new InvalidDataException("No CFF table.");
            }
            var cff = font.Bytes.Span.Slice(off, len);
            // Byte 2 of the CFF header gives the header size, which is where the Name INDEX
            // starts; the Name INDEX is read only to learn where the Top DICT INDEX begins.
            int headerSize = cff[2];
            int pos = ReadIndex(cff, headerSize).NextOffset; // name INDEX
            var topDictItems = ReadIndex(cff, pos).Items;
            // Only the first Top DICT is used, so for a font set holding several fonts the
            // CharStrings of the first font are returned.
            var topDict = cff.Slice(topDictItems[0].Start, topDictItems[0].Length);
            // Operator 17 is CharStrings. The fallback -1 signals absence, because a real INDEX
            // offset cannot be negative.
            int charStringsOffset = FindIntOperator(ParseDict(topDict), 17, -1);
            if (charStringsOffset < 0) {
                throw new InvalidDataException("CFF has no CharStrings operator.");
            }
            var charStringsIdx = ReadIndex(cff, charStringsOffset).Items;
            var result = new List<byte[]>(charStringsIdx.Count);
            // Each CharString is copied out, so the returned arrays do not share memory with the
            // font's bytes.
            foreach (var (start, length) in charStringsIdx) {
                result.Add(cff.Slice(start, length).ToArray());
            }
            return result;
        }

        /// <summary>Reads the charset of a CID-keyed CFF and returns the CID of each glyph id.
        /// Returns null when the font is not CID-keyed or the charset cannot be read.</summary>
        internal static int[]? ReadCharset(TrueTypeFont font) {
            ArgumentNullException.ThrowIfNull(font);
            try {
                if (!font.TryGetTable("CFF ", out var off, out var len) || off < 0 || len <= 0
                    || off + len > font.Bytes.Length) {
                    return null;
                }
                var cff = font.Bytes.Span.Slice(off, len);
                // Four bytes are the smallest header that still holds the header-size byte read
                // next.
                if (cff.Length < 4) {
                    return null;
                }
                int pos = cff[2];
                pos = ReadIndex(cff, pos).NextOffset;
                var topDictItems = ReadIndex(cff, pos).Items;
                // Only a CFF holding exactly one Top DICT is read; font sets are treated as
                // unreadable.
                if (topDictItems.Count != 1) {
                    return null;
                }
                var topDict = ParseDict(cff.Slice(topDictItems[0].Start, topDictItems[0].Length));
                // ROS operator: only CID-keyed fonts carry a CID charset.
                if (!HasOperator(topDict, 1230)) {
                    return null;
                }
                // Every glyph needs a CID slot, so a font reporting no glyphs yields null rather
                // than an empty map.
                int glyphCount = font.GlyphCount;
                if (glyphCount <= 0) {
                    return null;
                }
                // Slot 0 is never written below and stays 0, because the charset lists glyphs
                // starting at glyph 1 and .notdef is implied.
                var cids = new int[glyphCount];
                int charsetOffset = FindIntOperator(topDict, 15, 0);
                // Charset offsets 0 to 2 name predefined charsets instead of a table. Only 0 is
                // mapped, as the identity, while 1 and 2 return null.
                if (charsetOffset <= 2) {
                    return charsetOffset == 0 ? IdentityMap(glyphCount) : null;
                }
                if (charsetOffset >= cff.Length) {
                    return null;
                }
                byte format = cff[charsetOffset];
                int p = charsetOffset + 1;
                // Glyph 0 is not stored in the charset, so filling starts at glyph 1.
                int gid = 1;
                switch (format) {
                    // Format 0 stores one big-endian 16-bit CID per glyph in order.
                    case 0:
                        while (gid < glyphCount) {
                            if (p + 2 > cff.Length) {
                                return null;
                            }
                            cids[gid++] = BinaryPrimitives.ReadUInt16BigEndian(cff.Slice(p));
                            p += 2;
                        }
                        break;
                    // Format 1 stores ranges of a 16-bit first CID and an 8-bit count of extra
                    // glyphs. For example, first 100 with nLeft 2 gives glyphs 1 to 3 the CIDs
                    // 100, 101 and 102.
                    case 1:
                        while (gid < glyphCount) {
                            if (p + 3 > cff.Length) {
                                return null;
                            }
                            ushort first = BinaryPrimitives.ReadUInt16BigEndian(cff.Slice(p));
                            int nLeft = cff[p + 2];
                            p += 3;
                            // The range covers nLeft + 1 glyphs, but filling also stops at
                            // glyphCount, so a last range reaching past the glyph count cannot
                            // write outside the array.
                            for (int k = 0; k <= nLeft && gid < glyphCount; k++) {
                                cids[gid++] = first + k;
                            }
                        }
                        break;
                    // Format 2 is format 1 with a 16-bit nLeft, so each range record takes four
                    // bytes.
                    case 2:
                        while (gid < glyphCount) {
                            if (p + 4 > cff.Length) {
                                return null;
                            }
                            ushort first = BinaryPrimitives.ReadUInt16BigEndian(cff.Slice(p));
                            int nLeft = BinaryPrimitives.ReadUInt16BigEndian(cff.Slice(p + 2));
                            p += 4;
                            for (int k = 0; k <= nLeft && gid < glyphCount; k++) {
                                cids[gid++] = first + k;
                            }
                        }
                        break;
                    default:
                        return null;
                }
                return cids;
            } catch (Exception ex) when (ex is InvalidDataException || ex is IndexOutOfRangeException
                || ex is ArgumentOutOfRangeException || ex is ArgumentException) {
                // Malformed INDEX or DICT data and bad slices raise these exception types while
                // parsing, and here they turn into null as the summary promises.
                return null;
            }
        }

        /// <summary>Reads the Registry / Ordering / Supplement of a CID-keyed CFF.
        /// Returns null when the font is not CID-keyed or the values cannot be read.</summary>
        internal static (string Registry, string Ordering, int Supplement)? ReadRosInfo(TrueTypeFont font) {
            ArgumentNullException.ThrowIfNull(font);
            try {
                if (!font.TryGetTable("CFF ", out var off, out var len) || off < 0 || len <= 0
                    || off + len > font.Bytes.Length) {
                    return null;
                }
                var cff = font.Bytes.Span.Slice(off, len);
                if (cff.Length < 4) {
                    return null;
                }
                int pos = cff[2];
                pos = ReadIndex(cff, pos).NextOffset;
                // The Top DICT INDEX ends where the String INDEX begins, so its NextOffset is used
                // as the String INDEX position.
                var (topDictItems, stringIndexOffset) = ReadIndex(cff, pos);
                if (topDictItems.Count != 1) {
                    return null;
                }
                var stringItems = ReadIndex(cff, stringIndexOffset).Items;
                // ROS is the escaped operator 12 30, which ParseDict encodes as 1230. Its operands
                // are the registry SID, the ordering SID and the supplement.
                var ros = ParseDict(cff.Slice(topDictItems[0].Start, topDictItems[0].Length))
                    .Find(op => op.Operator == 1230);
                // A real-number operand has a null numeric value and fails the long pattern, so an
                // ROS with real operands counts as unreadable.
                if (ros == null || ros.NumericValues.Count < 3
                    || ros.NumericValues[0] is not long registrySid
                    || ros.NumericValues[1] is not long orderingSid
                    || ros.NumericValues[2] is not long supplement) {
                    return null;
                }
                var registry = LookupString((int)registrySid, stringItems, cff);
                var ordering = LookupString((int)orderingSid, stringItems, cff);
                if (registry == null || ordering == null) {
                    return null;
                }
                return (registry, ordering, (int)supplement);
            } catch (Exception ex) when (ex is InvalidDataException || ex is IndexOutOfRangeException
                || ex is ArgumentOutOfRangeException || ex is ArgumentException) {
                return null;
            }
        }

        /// <summary>Resolves a custom string id (391 and above) against the String INDEX.</summary>
        private static string? LookupString(int sid, List<(int Start, int Length)> stringItems, ReadOnlySpan<byte> cff) {
            // SIDs below 391 refer to the built-in standard strings, which are not resolved here
            // and give null. For example, SID 393 maps to String INDEX item 2.
            if (sid < 391) {
                return null;
            }
            int index = sid - 391;
            if (index < 0 || index >= stringItems.Count) {
                return null;
            }
            var (start, length) = stringItems[index];
            // Bounds are checked again even though ReadIndex already validated the items, so a
            // list passed in from elsewhere cannot cause a slice error.
            if (start < 0 || length < 0 || start + length > cff.Length) {
                return null;
            }
            return Encoding.ASCII.GetString(cff.Slice(start, length));
        }

        /// <summary>
        /// Builds the glyph-to-CID map used when the charset offset is 0, where glyph i gets CID i.
        /// </summary>
        private static int[] IdentityMap(int count) {
            var map = new int[count];
            for (int i = 0; i < count; i++) {
                map[i] = i;
            }
            return map;
        }

        /// <summary>Rebuilds a name-keyed CFF with only the retained CharStrings; CID-keyed
        /// fonts are handed to <see cref="RebuildCidCff"/>.</summary>
        private static byte[] RebuildCff(byte[] cff, IEnumerable<int> usedGlyphIds, int totalGlyphCount) {
            ReadOnlySpan<byte> data = cff;
            // The header needs at least four bytes because its header-size byte sits at index 2.
            if (data.Length < 4) {
                throw new InvalidDataException(Resources.Messages.by());
            }
            byte headerSize = data[2];
            if (headerSize < 4 || headerSize > data.Length) {
                throw new InvalidDataException(Resources.Messages.bZ());
            }
            // The Name, Top DICT, String and Global Subr INDEXes follow the header in this order.
            // Their start and end positions are recorded so each can later be copied unchanged.
            int pos = headerSize;
            int nameStart = pos;
            pos = ReadIndex(data, pos).NextOffset;
            int topDictStart = pos;
            var (topDictItems, topDictEnd) = ReadIndex(data, pos);
            // Rebuilding supports a single font only, because there is just one Top DICT to
            // rewrite.
            if (topDictItems.Count != 1) {
                throw new InvalidDataException(Resources.Messages.fp());
            }
            pos = topDictEnd;
            int stringStart = pos;
            pos = ReadIndex(data, pos).NextOffset;
            int stringEnd = pos;
            int gsubrStart = pos;
            var (gsubrItems, gsubrEnd) = ReadIndex(data, pos);
            var topDict = ParseDict(data.Slice(topDictItems[0].Start, topDictItems[0].Length));
            // A Top DICT holding ROS (1230) marks a CID-keyed font, which has a different layout.
            // The parts already located are passed on so they are not parsed twice.
            if (HasOperator(topDict, 1230)) {
                return RebuildCidCff(data, totalGlyphCount, usedGlyphIds, topDict,
                    data.Slice(0, headerSize).ToArray(),
                    data.Slice(nameStart, topDictStart - nameStart).ToArray(),
                    data.Slice(stringStart, stringEnd - stringStart).ToArray(),
                    gsubrStart,
                    data.Slice(gsubrStart, gsubrEnd - gsubrStart).ToArray(),
                    gsubrItems);
            }

            // Operator 15 is charset. When it is absent the fallback 0 is used, which names a
            // predefined charset and so leaves no table to copy.
            int charsetOffset = FindIntOperator(topDict, 15, 0);
            int charStringsOffset = FindIntOperator(topDict, 17, -1);
            if (charStringsOffset < 0) {
                throw new InvalidDataException("CFF has no CharStrings operator.");
            }
            // Operator 18 carries two operands, the Private DICT size followed by its offset, and
            // TryGetOperandPair returns them in that order.
            if (!TryGetOperandPair(topDict, 18, out int privateSize, out int privateOffset)
                || privateSize < 0 || privateOffset < 0) {
                throw new InvalidDataException("CFF has no Private DICT pair.");
            }
            var charStrings = ReadIndex(data, charStringsOffset).Items;
            // The CharStrings count must equal the font's glyph count, because glyph ids index
            // straight into the CharStrings list.
            if (charStrings.Count != totalGlyphCount) {
                throw new InvalidDataException(Resources.Messages.fR());
            }
            if (privateOffset + privateSize > data.Length) {
                throw new InvalidDataException(Resources.Messages.fr());
            }
            byte[] privateDict = data.Slice(privateOffset, privateSize).ToArray();
            var privateOps = ParseDict(privateDict);
            var localSubrItems = new List<(int Start, int Length)>();
            byte[] localSubrs = Array.Empty<byte>();
            // Operator 19 is Subrs. Its offset counts from the start of the Private DICT, not from
            // the start of the CFF.
            int subrsOffset = FindIntOperator(privateOps, 19, -1);
            if (subrsOffset >= 0) {
                int subrsStart = privateOffset + subrsOffset;
                var (subrItems, subrsEnd) = ReadIndex(data, subrsStart);
                localSubrItems = subrItems;
                // Local subrs must follow the Private DICT directly, since both are copied as-is.
                if (subrsStart != privateOffset + privateSize) {
                    throw new InvalidDataException(Resources.Messages.fS());
                }
                localSubrs = data.Slice(subrsStart, subrsEnd - subrsStart).ToArray();
            }

            byte[] charset = Array.Empty<byte>();
            // Values 0 to 2 are predefined charsets, so only a larger offset points at a table
            // that has to be copied and relocated.
            bool hasCustomCharset = charsetOffset > 2;
            if (hasCustomCharset) {
                int charsetLength = CharsetLength(data, charsetOffset, totalGlyphCount);
                charset = data.Slice(charsetOffset, charsetLength).ToArray();
            }

            // Glyph 0 (.notdef) is always kept. Ids outside 0 to totalGlyphCount - 1 are dropped
            // without error, and the set removes duplicates.
            var retained = new HashSet<int> { 0 };
            foreach (int gid in usedGlyphIds) {
                if (gid >= 0 && gid < totalGlyphCount) {
                    retained.Add(gid);
                }
            }
            // The biases depend only on the subr counts, and the subrs are copied unchanged, so
            // the values computed from the source stay valid in the output.
            int globalBias = SubrBias(gsubrItems.Count);
            int localBias = SubrBias(localSubrItems.Count);
            // A kept glyph whose endchar has four or more operands uses the seac-style accent form
            // and may refer to glyphs that become stubs, so the whole subset is refused.
            foreach (int gid in retained) {
                var (start, length) = charStrings[gid];
                if (UsesSeac(cff, start, length, gsubrItems, globalBias, localSubrItems, localBias)) {
                    throw new InvalidDataException(Resources.Messages.fs());
                }
            }

            var newCharStrings = new List<byte[]>(charStrings.Count);
            // A stub stands in for each dropped glyph, so the new INDEX has the same count and
            // every glyph id keeps its position.
            for (int gid = 0; gid < charStrings.Count; gid++) {
                if (retained.Contains(gid)) {
                    var (start, length) = charStrings[gid];
                    newCharStrings.Add(data.Slice(start, length).ToArray());
                } else {
                    // endchar stub
                    newCharStrings.Add(new byte[] { 14 });
                }
            }
            byte[] charStringsIndex = BuildIndex(newCharStrings);
            // These four parts are copied byte for byte. Keeping the String INDEX keeps every SID
            // valid, and keeping the Global Subrs keeps every callgsubr target valid.
            byte[] header = data.Slice(0, headerSize).ToArray();
            byte[] nameIndex = data.Slice(nameStart, topDictStart - nameStart).ToArray();
            byte[] stringIndex = data.Slice(stringStart, stringEnd - stringStart).ToArray();
            byte[] gsubrIndex = data.Slice(gsubrStart, gsubrEnd - gsubrStart).ToArray();

            // Offsets are written as fixed 5-byte operands, so the Top DICT keeps its size
            // and can be measured with placeholder values first.
            byte[] placeholderTopDict = WriteTopDict(topDict, hasCustomCharset, 0, 0, privateDict.Length, 0);
            int topDictIndexLength = BuildIndex(new List<byte[]> { placeholderTopDict }).Length;
            // The layout order is header, Name INDEX, Top DICT INDEX, String INDEX, Global Subrs,
            // optional charset, CharStrings, Private DICT and local subrs. For example, with parts
            // of 4, 20, 60, 300 and 2 bytes, the charset starts at 386.
            int offset = header.Length + nameIndex.Length + topDictIndexLength + stringIndex.Length + gsubrIndex.Length;
            int newCharsetOffset = 0;
            if (hasCustomCharset) {
                newCharsetOffset = offset;
                offset += charset.Length;
            }
            int newCharStringsOffset = offset;
            offset += charStringsIndex.Length;
            // The Private DICT follows the CharStrings directly, and the local subrs follow it.
            // This keeps the relative Subrs offset inside the copied Private DICT correct.
            int newPrivateOffset = offset;
            byte[] newTopDict = WriteTopDict(topDict, hasCustomCharset, newCharsetOffset, newCharStringsOffset,
                privateDict.Length, newPrivateOffset);
            // The two Top DICT encodings would differ in length only if the fixed five-byte
            // encoding failed. Such a difference would shift every offset computed above.
            if (newTopDict.Length != placeholderTopDict.Length) {
                throw new InvalidDataException(Resources.Messages.fT());
            }
            byte[] topDictIndex = BuildIndex(new List<byte[]> { newTopDict });

            // The write order must match the order used to compute the offsets above, or the Top
            // DICT would point at the wrong bytes.
            using var output = new MemoryStream();
            output.Write(header);
            output.Write(nameIndex);
            output.Write(topDictIndex);
            output.Write(stringIndex);
            output.Write(gsubrIndex);
            if (hasCustomCharset) {
                output.Write(charset);
            }
            output.Write(charStringsIndex);
            output.Write(privateDict);
            output.Write(localSubrs);
            return output.ToArray();
        }

        /// <summary>Rebuilds a CID-keyed CFF: charset, FDSelect, CharStrings, FDArray and each
        /// font dict's Private DICT plus local subrs.</summary>
        private static byte[] RebuildCidCff(ReadOnlySpan<byte> cff, int totalGlyphCount, IEnumerable<int> usedGlyphIds,
            List<CharStringOperation> topDict, byte[] header, byte[] nameIndex, byte[] stringIndex, int gsubrStart,
            byte[] gsubrIndex, List<(int Start, int Length)> gsubrItems) {
            // CID fonts keep their offsets in charset (15), CharStrings (17), FDArray (12 36,
            // stored as 1236) and FDSelect (12 37, stored as 1237).
            int charsetOffset = FindIntOperator(topDict, 15, 0);
            int charStringsOffset = FindIntOperator(topDict, 17, -1);
            int fdArrayOffset = FindIntOperator(topDict, 1236, -1);
            int fdSelectOffset = FindIntOperator(topDict, 1237, -1);
            // A CID font must have a real charset table, because a predefined charset cannot list
            // CIDs. It also needs CharStrings, FDArray and FDSelect.
            if (charsetOffset <= 2 || charStringsOffset < 0 || fdArrayOffset < 0 || fdSelectOffset < 0) {
                throw new InvalidDataException(Resources.Messages.ft());
            }
            var charStrings = ReadIndex(cff, charStringsOffset).Items;
            if (charStrings.Count != totalGlyphCount) {
                throw new InvalidDataException(Resources.Messages.fR());
            }
            // The charset and FDSelect are copied unchanged. Because the number of glyphs stays
            // the same, their glyph-to-CID and glyph-to-font-dict mappings remain correct.
            byte[] charset = cff.Slice(charsetOffset, CharsetLength(cff, charsetOffset, totalGlyphCount)).ToArray();
            byte[] fdSelect = cff.Slice(fdSelectOffset, FdSelectLength(cff, fdSelectOffset, totalGlyphCount)).ToArray();
            // FdSelectLength has already checked the FDSelect bounds and format, so ReadFdSelect
            // can read without checking bounds itself.
            int[] fdIndices = ReadFdSelect(cff, fdSelectOffset, totalGlyphCount);
            var fdArrayItems = ReadIndex(cff, fdArrayOffset).Items;
            if (fdArrayItems.Count == 0) {
                throw new InvalidDataException(Resources.Messages.fU());
            }

            // Each font dict in the FDArray owns one Private DICT and possibly its own local
            // subrs. These are collected so the seac check can use the right subrs for each glyph.
            var fontDicts = new List<GlyphCharString>(fdArrayItems.Count);
            foreach (var (fdStart, fdLength) in fdArrayItems) {
                var fdOps = ParseDict(cff.Slice(fdStart, fdLength));
                if (!TryGetOperandPair(fdOps, 18, out int privateSize, out int privateOffset)
                    || privateSize < 0 || privateOffset < 0 || privateOffset + privateSize > cff.Length) {
                    throw new InvalidDataException(Resources.Messages.fu());
                }
                byte[] privateDict = cff.Slice(privateOffset, privateSize).ToArray();
                var privateOps = ParseDict(privateDict);
                var localSubrItems = new List<(int Start, int Length)>();
                byte[] localSubrs = Array.Empty<byte>();
                int subrsOffset = FindIntOperator(privateOps, 19, -1);
                if (subrsOffset >= 0) {
                    int subrsStart = privateOffset + subrsOffset;
                    // The local subrs must start right after the Private DICT, because the two are
                    // written out together and the Subrs operand is not rewritten.
                    if (subrsStart != privateOffset + privateSize) {
                        throw new InvalidDataException(Resources.Messages.fS());
                    }
                    var (subrItems, subrsEnd) = ReadIndex(cff, subrsStart);
                    localSubrItems = subrItems;
                    localSubrs = cff.Slice(subrsStart, subrsEnd - subrsStart).ToArray();
                }
                // The record stores the Private DICT bytes in CharString and the local subr bytes
                // in PrivateBytes, together with the parsed subr items.
                fontDicts.Add(new GlyphCharString(fdOps, privateDict, localSubrs, localSubrItems));
            }

            var retained = new HashSet<int> { 0 };
            foreach (int gid in usedGlyphIds) {
                if (gid >= 0 && gid < totalGlyphCount) {
                    retained.Add(gid);
                }
            }
            int globalBias = SubrBias(gsubrItems.Count);
            // The CharString walker stores its data in a field and so needs an array; a span
            // parameter cannot be kept there.
            byte[] cffBytes = cff.ToArray();
            foreach (int gid in retained) {
                // Each glyph is checked with the local subrs of the font dict that FDSelect
                // assigns to it, because callsubr indexes differ between font dicts.
                int fdIndex = gid < fdIndices.Length ? fdIndices[gid] : 0;
                if (fdIndex < 0 || fdIndex >= fontDicts.Count) {
                    throw new InvalidDataException(Resources.Messages.fV());
                }
                var fontDict = fontDicts[fdIndex];
                var (start, length) = charStrings[gid];
                if (UsesSeac(cffBytes, start, length, gsubrItems, globalBias,
                    fontDict.LocalSubrs, SubrBias(fontDict.LocalSubrs.Count))) {
                    throw new InvalidDataException(Resources.Messages.fs());
                }
            }

            // As in the name-keyed path, dropped glyphs become one-byte endchar stubs, so glyph
            // ids and the copied FDSelect still line up.
            var newCharStrings = new List<byte[]>(charStrings.Count);
            for (int gid = 0; gid < charStrings.Count; gid++) {
                if (retained.Contains(gid)) {
                    var (start, length) = charStrings[gid];
                    newCharStrings.Add(cff.Slice(start, length).ToArray());
                } else {
                    // endchar stub
                    newCharStrings.Add(new byte[] { 14 });
                }
            }
            byte[] charStringsIndex = BuildIndex(newCharStrings);
            // The FDArray INDEX is measured with offset 0. Every Private operand is a fixed
            // five-byte integer, so the real offsets give the same length, and this is checked
            // after the real build.
            int fdArrayIndexLength = BuildIndex(fontDicts.ConvertAll(
                fd => WritePrivateOperator(fd.Operations, fd.CharString.Length, 0))).Length;
            byte[] placeholderTopDict = WriteCidTopDict(topDict, 0, 0, 0, 0);
            int topDictIndexLength = BuildIndex(new List<byte[]> { placeholderTopDict }).Length;

            // The layout order is header, Name INDEX, Top DICT INDEX, String INDEX, Global Subrs,
            // charset, FDSelect, CharStrings, FDArray, and then each font dict's Private DICT
            // followed by its local subrs.
            int offset = header.Length + nameIndex.Length + topDictIndexLength + stringIndex.Length + gsubrIndex.Length;
            int newCharsetOffset = offset;
            offset += charset.Length;
            int newFdSelectOffset = offset;
            offset += fdSelect.Length;
            int newCharStringsOffset = offset;
            offset += charStringsIndex.Length;
            int newFdArrayOffset = offset;
            offset += fdArrayIndexLength;
            // Each Private DICT starts where the previous font dict's Private DICT and local subrs
            // ended. For example, sizes of 40+100 and 30+0 starting at 5000 give the offsets 5000
            // and 5140.
            var privateOffsets = new int[fontDicts.Count];
            for (int i = 0; i < fontDicts.Count; i++) {
                privateOffsets[i] = offset;
                offset += fontDicts[i].CharString.Length + fontDicts[i].PrivateBytes.Length;
            }

            var newFontDicts = new List<byte[]>(fontDicts.Count);
            for (int i = 0; i < fontDicts.Count; i++) {
                newFontDicts.Add(WritePrivateOperator(fontDicts[i].Operations, fontDicts[i].CharString.Length, privateOffsets[i]));
            }
            byte[] fdArrayIndex = BuildIndex(newFontDicts);
            if (fdArrayIndex.Length != fdArrayIndexLength) {
                throw new InvalidDataException(Resources.Messages.fv());
            }
            // Only the four offset operators change, and each is written as five bytes, so a
            // length mismatch here means the offsets computed above are no longer correct.
            byte[] newTopDict = WriteCidTopDict(topDict, newCharsetOffset, newCharStringsOffset, newFdArrayOffset, newFdSelectOffset);
            if (newTopDict.Length != placeholderTopDict.Length) {
                throw new InvalidDataException(Resources.Messages.fT());
            }
            byte[] topDictIndex = BuildIndex(new List<byte[]> { newTopDict });

            using var output = new MemoryStream();
            output.Write(header);
            output.Write(nameIndex);
            output.Write(topDictIndex);
            output.Write(stringIndex);
            output.Write(gsubrIndex);
            output.Write(charset);
            output.Write(fdSelect);
            output.Write(charStringsIndex);
            output.Write(fdArrayIndex);
            // The Private DICT bytes and local subr bytes are written in the same order used when
            // computing privateOffsets.
            foreach (var fontDict in fontDicts) {
                output.Write(fontDict.CharString);
                output.Write(fontDict.PrivateBytes);
            }
            return output.ToArray();
        }

        /// <summary>Byte length of an FDSelect table (formats 0 and 3).</summary>
        private static int FdSelectLength(ReadOnlySpan<byte> cff, int offset, int glyphCount) {
            // Glyph ids are not checked against the table, so glyphCount has to be the font's full
            // glyph count.
            if (offset < 0 || offset >= cff.Length) {
                throw new InvalidDataException(Resources.Messages.fW());
            }
            byte format = cff[offset];
            switch (format) {
                // Format 0 is one format byte followed by one font dict index byte per glyph.
                case 0:
                    if (offset + 1 + glyphCount > cff.Length) {
                        throw new InvalidDataException(Resources.Messages.fw());
                    }
                    return 1 + glyphCount;
                // Format 3 is a format byte, a 16-bit range count, three bytes per range and a
                // two-byte sentinel. Two ranges give 3 + 6 + 2 = 11 bytes.
                case 3:
                    if (offset + 3 > cff.Length) {
                        throw new InvalidDataException(Resources.Messages.fX());
                    }
                    int rangeCount = BinaryPrimitives.ReadUInt16BigEndian(cff.Slice(offset + 1));
                    int length = 3 + rangeCount * 3 + 2;
                    if (offset + length > cff.Length) {
                        throw new InvalidDataException(Resources.Messages.fx());
                    }
                    return length;
                default:
                    throw new InvalidDataException("FDSelect format not supported.");
            }
        }

        /// <summary>Returns the font dict index of each glyph id.</summary>
        private static int[] ReadFdSelect(ReadOnlySpan<byte> cff, int offset, int glyphCount) {
            // Glyphs not covered by any format 3 range keep font dict 0.
            var fdIndices = new int[glyphCount];
            if (cff[offset] == 0) {
                for (int gid = 0; gid < glyphCount; gid++) {
                    fdIndices[gid] = cff[offset + 1 + gid];
                }
                return fdIndices;
            }
            // Each format 3 range applies its font dict from its first glyph up to the next
            // range's first glyph. The final range ends at the sentinel, which is read after the
            // loop.
            int rangeCount = BinaryPrimitives.ReadUInt16BigEndian(cff.Slice(offset + 1));
            int p = offset + 3;
            ushort first = BinaryPrimitives.ReadUInt16BigEndian(cff.Slice(p));
            byte fd = cff[p + 2];
            p += 3;
            // For example, ranges (0, fd 0) and (5, fd 1) with sentinel 12 give glyphs 0 to 4 font
            // dict 0 and glyphs 5 to 11 font dict 1.
            for (int i = 1; i < rangeCount; i++) {
                ushort next = BinaryPrimitives.ReadUInt16BigEndian(cff.Slice(p));
                byte nextFd = cff[p + 2];
                // The glyphCount limit stops a malformed range from writing past the array.
                for (ushort gid = first; gid < next && gid < glyphCount; gid++) {
                    fdIndices[gid] = fd;
                }
                first = next;
                fd = nextFd;
                p += 3;
            }
            ushort sentinel = BinaryPrimitives.ReadUInt16BigEndian(cff.Slice(p));
            for (ushort gid = first; gid < sentinel && gid < glyphCount; gid++) {
                fdIndices[gid] = fd;
            }
            return fdIndices;
        }

        /// <summary>Re-serializes a CID Top DICT with new charset, CharStrings, FDArray and
        /// FDSelect offsets.</summary>
        private static byte[] WriteCidTopDict(List<CharStringOperation> topDict, int charsetOffset,
            int charStringsOffset, int fdArrayOffset, int fdSelectOffset) {
            using var output = new MemoryStream();
            // The original operator order is kept. Only the four offset operators get new
            // operands, each a single five-byte integer, and all other operands are written back
            // as their original bytes.
            foreach (var op in topDict) {
                switch (op.Operator) {
                    case 15:
                        output.Write(EncodeInt32(charsetOffset));
                        break;
                    case 17:
                        output.Write(EncodeInt32(charStringsOffset));
                        break;
                    case 1236:
                        output.Write(EncodeInt32(fdArrayOffset));
                        break;
                    case 1237:
                        output.Write(EncodeInt32(fdSelectOffset));
                        break;
                    default:
                        foreach (var operand in op.Operands) {
                            output.Write(operand);
                        }
                        break;
                }
                output.Write(EncodeOperator(op.Operator));
            }
            return output.ToArray();
        }

        /// <summary>Re-serializes a font dict with a new Private (size, offset) pair.</summary>
        private static byte[] WritePrivateOperator(List<CharStringOperation> fontDict, int privateSize, int privateOffset) {
            using var output = new MemoryStream();
            foreach (var op in fontDict) {
                // Operator 18 gets its size and offset as two five-byte integers. Every other
                // operator keeps its original operand bytes.
                if (op.Operator == 18) {
                    output.Write(EncodeInt32(privateSize));
                    output.Write(EncodeInt32(privateOffset));
                } else {
                    foreach (var operand in op.Operands) {
                        output.Write(operand);
                    }
                }
                output.Write(EncodeOperator(op.Operator));
            }
            return output.ToArray();
        }

        /// <summary>Reads a CFF INDEX; item positions are absolute within <paramref name="cff"/>.</summary>
        private static (List<(int Start, int Length)> Items, int NextOffset) ReadIndex(ReadOnlySpan<byte> cff, int offset) {
            // An INDEX starts with a 16-bit count. A count of 0 means the INDEX is exactly those
            // two bytes, with no offSize or offset array.
            if (offset < 0 || offset + 2 > cff.Length) {
                throw new InvalidDataException(Resources.Messages.fy());
            }
            int count = BinaryPrimitives.ReadUInt16BigEndian(cff.Slice(offset));
            if (count == 0) {
                return (new List<(int Start, int Length)>(), offset + 2);
            }
            if (offset + 3 > cff.Length) {
                throw new InvalidDataException(Resources.Messages.fZ());
            }
            // Offsets take between one and four bytes, as given by offSize. Any other value is
            // treated as corrupt.
            int offSize = cff[offset + 2];
            if (offSize < 1 || offSize > 4) {
                throw new InvalidDataException(Resources.Messages.CB());
            }
            int offsetsStart = offset + 3;
            if (offsetsStart + (count + 1) * offSize > cff.Length) {
                throw new InvalidDataException(Resources.Messages.fz());
            }
            // INDEX offsets are 1-based from the byte just before the data. For example, with
            // count 2, offSize 1, offsets [1, 4, 9] and the INDEX at 10, the data base is 15, the
            // items are (16, 3) and (19, 5), and the INDEX ends at 24.
            int dataBase = offsetsStart + (count + 1) * offSize - 1;
            var items = new List<(int Start, int Length)>(count);
            int previous = ReadOffset(cff, offsetsStart, 0, offSize);
            // The first offset must be at least 1, or the first item would start before the data
            // area.
            if (previous < 1) {
                throw new InvalidDataException(Resources.Messages.GA());
            }
            for (int i = 0; i < count; i++) {
                int next = ReadOffset(cff, offsetsStart, i + 1, offSize);
                // Offsets must not decrease, so no item has a negative length.
                if (next < previous) {
                    throw new InvalidDataException(Resources.Messages.Ga());
                }
                int start = dataBase + previous;
                int length = next - previous;
                if (start < 0 || start + length > cff.Length) {
                    throw new InvalidDataException(Resources.Messages.GB());
                }
                items.Add((start, length));
                previous = next;
            }
            // The last offset marks the end of the data, which is returned as the position of
            // whatever structure follows the INDEX.
            int end = dataBase + ReadOffset(cff, offsetsStart, count, offSize);
            if (end < 0 || end > cff.Length) {
                throw new InvalidDataException(Resources.Messages.Gb());
            }
            return (items, end);
        }

        /// <summary>
        /// Reads one big-endian offset of offSize bytes. For example, with offSize 2, the bytes
        /// 0x01 0x2C give 300.
        /// </summary>
        private static int ReadOffset(ReadOnlySpan<byte> cff, int offsetsStart, int index, int offSize) {
            int value = 0;
            for (int i = 0; i < offSize; i++) {
                value = (value << 8) | cff[offsetsStart + index * offSize + i];
            }
            return value;
        }

        /// <summary>Parses a DICT into its operators, keeping each operand's raw bytes and,
        /// for integers, its value (null for reals).</summary>
        private static List<CharStringOperation> ParseDict(ReadOnlySpan<byte> dict) {
            // Operands build up until an operator byte appears. The operator then takes them all,
            // and a new list begins for the next operator.
            var ops = new List<CharStringOperation>();
            var operands = new List<byte[]>();
            var values = new List<long?>();
            int p = 0;
            while (p < dict.Length) {
                byte b0 = dict[p];
                // Bytes 0 to 21 are operators. Byte 12 is an escape whose second byte is stored as
                // 1200 plus its value, so 12 36 becomes 1236.
                if (b0 <= 21) {
                    int op;
                    if (b0 == 12) {
                        if (p + 1 >= dict.Length) {
                            throw new InvalidDataException(Resources.Messages.GC());
                        }
                        op = 1200 + dict[p + 1];
                        p += 2;
                    } else {
                        op = b0;
                        p++;
                    }
                    var operation = new CharStringOperation { Operator = op };
                    operation.Operands.AddRange(operands);
                    operation.NumericValues.AddRange(values);
                    ops.Add(operation);
                    operands = new List<byte[]>();
                    values = new List<long?>();
                } else if (b0 == 28) {
                    EnsureSpan(dict, p, 3);
                    operands.Add(dict.Slice(p, 3).ToArray());
                    values.Add(BinaryPrimitives.ReadInt16BigEndian(dict.Slice(p + 1)));
                    p += 3;
                } else if (b0 == 29) {
                    EnsureSpan(dict, p, 5);
                    operands.Add(dict.Slice(p, 5).ToArray());
                    values.Add(BinaryPrimitives.ReadInt32BigEndian(dict.Slice(p + 1)));
                    p += 5;
                } else if (b0 == 30) {
                    int q = p + 1;
                    while (q < dict.Length) {
                        byte nib = dict[q]; q++;
                        if ((nib & 0x0F) == 15 || (nib >> 4) == 15) break;
                    }
                    operands.Add(dict.Slice(p, q - p).ToArray());
                    values.Add(null);
                    p = q;
                } else if (b0 >= 32 && b0 <= 246) {
                    operands.Add(dict.Slice(p, 1).ToArray());
                    values.Add(b0 - 139);
                    p += 1;
                } else if (b0 >= 247 && b0 <= 250) {
                    EnsureSpan(dict, p, 2);
                    operands.Add(dict.Slice(p, 2).ToArray());
                    values.Add((b0 - 247) * 256 + dict[p + 1] + 108);
                    p += 2;
                } else if (b0 >= 251 && b0 <= 254) {
                    EnsureSpan(dict, p, 2);
                    operands.Add(dict.Slice(p, 2).ToArray());
                    values.Add(-(b0 - 251) * 256 - dict[p + 1] - 108);
                    p += 2;
                } else {
                    throw new InvalidDataException("nested paren unclosed.");
                }
            }
            return ops;
        }

        /// <summary>
        /// Checks that a multi-byte operand fits inside the DICT before it is sliced.
        /// </summary>
        private static void EnsureSpan(ReadOnlySpan<byte> data, int pos, int length) {
            if (pos + length > data.Length) {
                throw new InvalidDataException(Resources.Messages.Gc());
            }
        }

        private static bool HasOperator(List<CharStringOperation> ops, int code) {
            return ops.Exists(op => op.Operator == code);
        }

        /// <summary>Returns the last integer operand of <paramref name="code"/>, or
        /// <paramref name="fallback"/> when absent.</summary>
        private static int FindIntOperator(List<CharStringOperation> ops, int code, int fallback) {
            // Only the first operation with the given code counts. Its last operand is returned,
            // and a real operand in that position makes the code fall through to the fallback.
            foreach (var op in ops) {
                if (op.Operator == code && op.NumericValues.Count >= 1
                    && op.NumericValues[op.NumericValues.Count - 1] is long value) {
                    // The cast is checked, so a 32-bit value outside the int range throws
                    // OverflowException and is not truncated.
                    return checked((int)value);
                }
            }
            return fallback;
        }

        /// <summary>
        /// Returns the last two operands of the first matching operation, which for operator 18 are
        /// the Private size and offset. The pair is reported missing if either is a real number.
        /// </summary>
        private static bool TryGetOperandPair(List<CharStringOperation> ops, int code, out int first, out int second) {
            foreach (var op in ops) {
                if (op.Operator == code && op.NumericValues.Count >= 2
                    && op.NumericValues[op.NumericValues.Count - 2] is long a
                    && op.NumericValues[op.NumericValues.Count - 1] is long b) {
                    first = checked((int)a);
                    second = checked((int)b);
                    return true;
                }
            }
            first = 0;
            second = 0;
            return false;
        }

        /// <summary>Fixed-width 5-byte integer operand.</summary>
        private static byte[] EncodeInt32(int value) {
            // Always emits five bytes, so an offset's encoded size does not depend on its value.
            // For example, 1000 becomes 29 00 00 03 E8.
            var bytes = new byte[] { 29, 0, 0, 0, 0 };
            BinaryPrimitives.WriteInt32BigEndian(bytes.AsSpan(1), value);
            return bytes;
        }

        /// <summary>
        /// Reverses the escape mapping of ParseDict. For example, 1237 becomes 12 37 and 17 becomes
        /// the single byte 17.
        /// </summary>
        private static byte[] EncodeOperator(int op) {
            if (op >= 1200) {
                return new byte[] { 12, (byte)(op - 1200) };
            }
            return new byte[] { (byte)op };
        }

        /// <summary>Re-serializes a name-keyed Top DICT with new charset (when custom),
        /// CharStrings and Private offsets.</summary>
        private static byte[] WriteTopDict(List<CharStringOperation> topDict, bool hasCustomCharset, int charsetOffset,
            int charStringsOffset, int privateSize, int privateOffset) {
            using var output = new MemoryStream();
            foreach (var op in topDict) {
                switch (op.Operator) {
                    // A predefined charset keeps its original operand, because there is no table
                    // to point at. A custom charset gets the new five-byte offset.
                    case 15 when hasCustomCharset:
                        output.Write(EncodeInt32(charsetOffset));
                        break;
                    case 17:
                        output.Write(EncodeInt32(charStringsOffset));
                        break;
                    case 18:
                        output.Write(EncodeInt32(privateSize));
                        output.Write(EncodeInt32(privateOffset));
                        break;
                    default:
                        foreach (var operand in op.Operands) {
                            output.Write(operand);
                        }
                        break;
                }
                output.Write(EncodeOperator(op.Operator));
            }
            return output.ToArray();
        }

        /// <summary>Byte length of a charset table (formats 0, 1 and 2).</summary>
        private static int CharsetLength(ReadOnlySpan<byte> cff, int offset, int glyphCount) {
            // Glyph 0 has no charset entry, so glyphCount - 1 glyphs remain to be covered.
            if (offset < 0 || offset >= cff.Length) {
                throw new InvalidDataException(Resources.Messages.GD());
            }
            byte format = cff[offset];
            int remaining = glyphCount - 1;
            int p = offset + 1;
            switch (format) {
                // Format 0 uses two bytes per glyph. Its size is checked only by the end check
                // below.
                case 0:
                    p += remaining * 2;
                    break;
                // Each format 1 range is three bytes and covers nLeft + 1 glyphs. For example,
                // with 10 glyphs, nLeft values of 4 and 3 cover 5 + 4 = 9 glyphs in 1 + 6 = 7
                // bytes.
                case 1:
                    while (remaining > 0) {
                        if (p + 3 > cff.Length) {
                            throw new InvalidDataException(Resources.Messages.Gd());
                        }
                        byte nLeft = cff[p + 2];
                        p += 3;
                        remaining -= nLeft + 1;
                    }
                    break;
                // Format 2 ranges are four bytes with a 16-bit nLeft. The count of remaining
                // glyphs can go below zero if the last range runs past the glyph count, and that
                // still ends the loop.
                case 2:
                    while (remaining > 0) {
                        if (p + 4 > cff.Length) {
                            throw new InvalidDataException(Resources.Messages.GE());
                        }
                        ushort nLeft = BinaryPrimitives.ReadUInt16BigEndian(cff.Slice(p + 2));
                        p += 4;
                        remaining -= nLeft + 1;
                    }
                    break;
                default:
                    throw new InvalidDataException(Resources.Messages.Ge());
            }
            // The computed table must end inside the CFF, which is the only bounds check format 0
            // gets.
            if (p > cff.Length) {
                throw new InvalidDataException(Resources.Messages.GF());
            }
            return p - offset;
        }

        /// <summary>Type 2 subroutine number bias.</summary>
        private static int SubrBias(int count) {
            // Subr operands are stored with this bias subtracted. For example, 500 subrs give a
            // bias of 107, so an operand of -107 calls subr 0, and 2000 subrs give a bias of 1131.
            if (count >= 1240) {
                if (count >= 33900) {
                    return 32768;
                }
                return 1131;
            }
            return 107;
        }

        /// <summary>True when the CharString ends with a seac-style <c>endchar</c>, which would
        /// reference other glyphs that might have been dropped.</summary>
        private static bool UsesSeac(byte[] cff, int start, int length, List<(int Start, int Length)> gsubr,
            int globalBias, List<(int Start, int Length)> lsubr, int localBias) {
            // A new walker is used for each glyph, because its stack, stem count and end flag must
            // start empty.
            var interpreter = new CharStringInterpreter(cff, gsubr, globalBias, lsubr, localBias);
            interpreter.Execute(start, length, 0);
            return interpreter.Result;
        }

        /// <summary>Writes a new sfnt with the CFF table replaced, dropped tables left out,
        /// table checksums recomputed and head.checkSumAdjustment updated.</summary>
        private static byte[] RebuildFont(TrueTypeFont font, byte[] cffTable) {
            var source = font.Bytes.Span;
            // Tables are kept in ordinal tag order, which sets the order of both the directory
            // records and the table data.
            var tables = new SortedDictionary<string, byte[]>(StringComparer.Ordinal);
            foreach (string tag in font.TableTags) {
                // Tags listed in TrueTypeSubsetter.DroppedTableTags are left out of the new font.
                // Any other table whose range is out of bounds is skipped without error.
                if (TrueTypeSubsetter.DroppedTableTags.Contains(tag)) {
                    continue;
                }
                if (tag == "CFF ") {
                    tables[tag] = cffTable;
                } else if (font.TryGetTable(tag, out var off, out var len) && off >= 0 && off + len <= source.Length) {
                    tables[tag] = source.Slice(off, len).ToArray();
                }
            }
            int tableCount = tables.Count;
            // The directory is a 12-byte header plus a 16-byte record for each table. Table data
            // starts right after it, with each table padded to a multiple of four bytes.
            int dataStart = 12 + tableCount * 16;
            var offsets = new Dictionary<string, int>(StringComparer.Ordinal);
            int total = dataStart;
            foreach (var (tag, data) in tables) {
                offsets[tag] = total;
                total += Align4(data.Length);
            }
            // The new array starts zero-filled, so padding bytes between tables stay zero. The
            // first four bytes, the sfnt version, come from the source font.
            var output = new byte[total];
            source.Slice(0, 4).CopyTo(output);
            BinaryPrimitives.WriteUInt16BigEndian(output.AsSpan(4), (ushort)tableCount);
            // For example, 10 tables give an entrySelector of 3, a searchRange of 8 * 16 = 128 and
            // a rangeShift of 160 - 128 = 32.
            int entrySelector = (int)Math.Floor(Math.Log2(Math.Max(1, tableCount)));
            int searchRange = (1 << entrySelector) * 16;
            BinaryPrimitives.WriteUInt16BigEndian(output.AsSpan(6), (ushort)searchRange);
            BinaryPrimitives.WriteUInt16BigEndian(output.AsSpan(8), (ushort)entrySelector);
            BinaryPrimitives.WriteUInt16BigEndian(output.AsSpan(10), (ushort)(tableCount * 16 - searchRange));
            int record = 12;
            foreach (var (tag, data) in tables) {
                data.CopyTo(output.AsSpan(offsets[tag]));
                // For the table whose tag equals Resources.Messages.BY(), the four bytes at offset
                // 8 are zeroed before that table's checksum is taken. The adjustment value is
                // written there at the end.
                if (tag == Resources.Messages.BY() && offsets[tag] + 12 <= output.Length) {
                    BinaryPrimitives.WriteUInt32BigEndian(output.AsSpan(offsets[tag] + 8), 0u);
                }
                // Each directory record holds the tag, the checksum of the unpadded table data,
                // the offset and the unpadded length.
                Encoding.ASCII.GetBytes(tag).CopyTo(output.AsSpan(record));
                BinaryPrimitives.WriteUInt32BigEndian(output.AsSpan(record + 4),
                    CalcChecksum(output.AsSpan(offsets[tag], data.Length)));
                BinaryPrimitives.WriteUInt32BigEndian(output.AsSpan(record + 8), (uint)offsets[tag]);
                BinaryPrimitives.WriteUInt32BigEndian(output.AsSpan(record + 12), (uint)data.Length);
                record += 16;
            }
            // The whole-file adjustment is computed with its own field zeroed, and is then
            // 0xB1B0AFBA minus the sum of the whole file. That field was already zero when the
            // table's own checksum was taken.
            if (offsets.TryGetValue(Resources.Messages.BY(), out int headOffset) && headOffset + 12 <= output.Length) {
                BinaryPrimitives.WriteUInt32BigEndian(output.AsSpan(headOffset + 8), 0u);
                uint adjustment = 0xB1B0AFBAu - CalcChecksum(output);
                BinaryPrimitives.WriteUInt32BigEndian(output.AsSpan(headOffset + 8), adjustment);
            }
            return output;
        }

        /// <summary>
        /// Rounds up to a multiple of four. For example, 13 becomes 16 and 16 stays 16.
        /// </summary>
        private static int Align4(int length) {
            return (length + 3) & ~3;
        }

        /// <summary>
        /// Sums the data as big-endian 32-bit words and lets the sum wrap around on overflow.
        /// </summary>
        private static uint CalcChecksum(ReadOnlySpan<byte> data) {
            uint sum = 0u;
            int i = 0;
            for (; i + 4 <= data.Length; i += 4) {
                sum += BinaryPrimitives.ReadUInt32BigEndian(data.Slice(i));
            }
            // A last group of one to three bytes is placed at the start of a four-byte buffer and
            // added as one word.
            if (i < data.Length) {
                Span<byte> tail = stackalloc byte[4];
                data.Slice(i).CopyTo(tail);
                sum += BinaryPrimitives.ReadUInt32BigEndian(tail);
            }
            return sum;
        }

        /// <summary>
        /// Holds everything the CID rebuild keeps for one font dict: its parsed operations, its
        /// Private DICT bytes, its local subr bytes and the local subr items used for the seac
        /// check.
        /// </summary>
        private sealed record GlyphCharString(
            List<CharStringOperation> Operations,
            byte[] CharString,
            byte[] PrivateBytes,
            List<(int Start, int Length)> LocalSubrs);

        /// <summary>
        /// One parsed DICT entry. Operator holds the byte code, or 1200 plus the second byte for
        /// escaped operators.
        /// </summary>
        private sealed class CharStringOperation {
            public int Operator { get; init; }

            /// <summary>
            /// Holds the raw bytes of each operand, so an unchanged operator can be written back
            /// exactly, real numbers included.
            /// </summary>
            public List<byte[]> Operands { get; } = new List<byte[]>();

            /// <summary>
            /// Runs parallel to Operands and holds the integer value of each operand, or null for a
            /// real number.
            /// </summary>
            public List<long?> NumericValues { get; } = new List<long?>();
        }

        /// <summary>Minimal Type 2 CharString walker that follows subroutine calls and
        /// records whether the glyph ends with a four-argument <c>endchar</c>.</summary>
        private sealed class CharStringInterpreter {
            private readonly byte[] _data;
            private readonly List<(int Start, int Length)> _globalSubrs;
            private readonly int _globalBias;
            private readonly List<(int Start, int Length)> _localSubrs;
            private readonly int _localBias;
            /// <summary>
            /// Shared by all nested Execute calls, because Type 2 subroutines read operands pushed
            /// by their caller and may leave operands for it.
            /// </summary>
            private int _stackCount;
            /// <summary>
            /// Counts the stem hints declared so far, which sets how many mask bytes follow
            /// hintmask and cntrmask.
            /// </summary>
            private int _stemCount;
            /// <summary>
            /// Once set, every active Execute call stops, so an endchar inside a subroutine also
            /// ends the calling CharString.
            /// </summary>
            private bool _ended;
            /// <summary>
            /// Holds up to 48 operands. Pushing a 49th throws an exception.
            /// </summary>
            private readonly double[] _stack = new double[48];

            public CharStringInterpreter(byte[] data, List<(int Start, int Length)> gsubr, int globalBias,
                List<(int Start, int Length)> lsubr, int localBias) {
                _data = data;
                _globalSubrs = gsubr;
                _globalBias = globalBias;
                _localSubrs = lsubr;
                _localBias = localBias;
            }

            public bool Result { get; private set; }

            /// <summary>
            /// Walks the bytes between start and start + length, pushing operands and acting on
            /// operators. Calls to subroutines recurse with depth + 1.
            /// </summary>
            public void Execute(int start, int length, int depth) {
                if (_ended) {
                    return;
                }
                // Limits subroutine nesting, so a subr that calls itself cannot recurse without
                // bound.
                if (depth > 60) {
                    throw new InvalidDataException(Resources.Messages.sy());
                }
                int end = start + length;
                if (start < 0 || end > _data.Length) {
                    throw new InvalidDataException(Resources.Messages.sZ());
                }
                ReadOnlySpan<byte> data = _data;
                int p = start;
                while (p < end && !_ended) {
                    byte b0 = _data[p];
                    // Byte 28 and bytes 32 and above are operands. The ranges use the same
                    // encodings as DICT integers, except that 255 starts a 16.16 fixed-point
                    // number.
                    if (b0 >= 32 || b0 == 28) {
                        double value;
                        if (b0 == 28) {
                            EnsureRoom(p, end, 3);
                            value = BinaryPrimitives.ReadInt16BigEndian(data.Slice(p + 1));
                            p += 3;
                        } else if (b0 < 247) {
                            value = b0 - 139;
                            p++;
                        } else if (b0 < 251) {
                            EnsureRoom(p, end, 2);
                            value = (b0 - 247) * 256 + _data[p + 1] + 108;
                            p += 2;
                        } else if (b0 < 255) {
                            EnsureRoom(p, end, 2);
                            value = -(b0 - 251) * 256 - _data[p + 1] - 108;
                            p += 2;
                        } else {
                            EnsureRoom(p, end, 5);
                            // The 32-bit value is divided by 65536, so 0x00018000 becomes 1.5.
                            value = BinaryPrimitives.ReadInt32BigEndian(data.Slice(p + 1)) / 65536d;
                            p += 5;
                        }
                        if (_stackCount >= _stack.Length) {
                            throw new InvalidDataException(Resources.Messages.sz());
                        }
                        _stack[_stackCount++] = value;
                    } else {
                        switch (b0) {
                            case 1:
                            case 3:
                            case 18:
                            case 23:
                                // stem hints
                                _stemCount += _stackCount / 2;
                                _stackCount = 0;
                                p++;
                                continue;
                            case 19:
                            case 20:
                                // hintmask / cntrmask: skip the mask bytes
                                _stemCount += _stackCount / 2;
                                _stackCount = 0;
                                p++;
                                p += (_stemCount + 7) / 8;
                                if (p <= end) {
                                    continue;
                                }
                                throw new InvalidDataException(Resources.Messages.TA());
                            case 10: {
                                // callsubr
                                if (_stackCount < 1) {
                                    throw new InvalidDataException(Resources.Messages.Lh());
                                }
                                // The index is the popped operand plus the bias. For example, an
                                // operand of -100 with bias 107 calls local subr 7.
                                int index = (int)_stack[--_stackCount] + _localBias;
                                if (index < 0 || index >= _localSubrs.Count) {
                                    throw new InvalidDataException(Resources.Messages.Ta());
                                }
                                var (subrStart, subrLength) = _localSubrs[index];
                                // The subr runs on the shared stack. p moves past the call
                                // operator only after the subr returns.
                                Execute(subrStart, subrLength, depth + 1);
                                p++;
                                continue;
                            }
                            case 29: {
                                // callgsubr
                                if (_stackCount < 1) {
                                    throw new InvalidDataException(Resources.Messages.TB());
                                }
                                int index = (int)_stack[--_stackCount] + _globalBias;
                                if (index < 0 || index >= _globalSubrs.Count) {
                                    throw new InvalidDataException(Resources.Messages.Tb());
                                }
                                var (subrStart, subrLength) = _globalSubrs[index];
                                Execute(subrStart, subrLength, depth + 1);
                                p++;
                                continue;
                            }
                            case 11:
                                // return
                                return;
                            case 14:
                                // endchar
                                Result = _stackCount >= 4;
                                _ended = true;
                                return;
                            case 12:
                                // Escaped two-byte operators only clear the stack, because none of
                                // them changes the hint count or the flow.
                                EnsureRoom(p, end, 2);
                                _stackCount = 0;
                                p += 2;
                                continue;
                        }
                        // All other one-byte operators, such as the path operators, use up their
                        // operands, so the stack is cleared.
                        _stackCount = 0;
                        p++;
                    }
                }
            }

            /// <summary>
            /// Makes sure a multi-byte operand or operator fits inside the current CharString or
            /// subr.
            /// </summary>
            private static void EnsureRoom(int pos, int end, int length) {
                if (pos + length > end) {
                    throw new InvalidDataException(Resources.Messages.TC());
                }
            }
        }
    }
}
