using System;
using System.Collections.Generic;
using System.Globalization;
using System.Security.Cryptography;
using AlnoTo.Fonts;
using AlnoTo.Pdf.Fonts;
using AlnoTo.Pdf.Objects;

namespace AlnoTo.Pdf.Appearances
{
    /// <summary>
    /// Allocates the appearance resource names for the physical fonts an appearance
    /// uses and builds their font resources once content generation has been run.
    /// </summary>
    /// <remarks>
    /// <para>
    /// Each physical font gets one collision‑free name: the standard resource name for a
    /// base‑14 cut, a <c>"KuF…"</c> alias for any other font. The font dictionary (plus any
    /// companion objects such as descendant fonts, file streams and <c>/ToUnicode</c>) is
    /// materialised later, when the glyph subset has been exactly determined.
    /// </para>
    /// <para>
    /// A content generator holds one allocator across the whole build and calls
    /// <see cref="RecordUsage"/> for every text run before producing the appearance streams,
    /// after which <see cref="FontResources"/> is both complete and self‑consistent.
    /// </para>
    /// </remarks>
    public sealed class FontResourceAllocator
    {
        /// <summary>
        /// Keyed by KeyOf, so faces with equal program bytes and the same embedding policy, or the
        /// same base-14 cut, share one entry. Keys are ASCII prefixes plus hex, so ordinal
        /// comparison is enough.
        /// </summary>
        private readonly Dictionary<string, FontResourceAllocator.FontEntry> entriesByKey = new(StringComparer.Ordinal);
        /// <summary>
        /// Keeps first-use order so EnsureBuilt assigns object numbers in a fixed sequence instead
        /// of following dictionary enumeration.
        /// </summary>
        private readonly List<FontResourceAllocator.FontEntry> entriesInOrder = new();
        /// <summary>
        /// Advanced past each embedded font's objects during the build, so after building it is the
        /// first number not in use.
        /// </summary>
        private int nextObjectNumber;
        /// <summary>
        /// Only non-standard faces take an alias, so the aliases run KuF0, KuF1, … with no gaps,
        /// however base-14 faces are interleaved.
        /// </summary>
        private int aliasCounter;
        /// <summary>
        /// Once set, no new entries, no usage recording and no re-seeding are allowed.
        /// </summary>
        private bool built;
        private Dictionary<string, PdfObject> builtResources;
        private List<(PdfObjectId Id, PdfObject Object)> builtExtraObjects;

        /// <summary>
        /// Creates an allocator whose first new object number is <paramref name="firstObjectNumber"/>.
        /// </summary>
        public FontResourceAllocator(int firstObjectNumber) => this.nextObjectNumber = firstObjectNumber;

        /// <summary>
        /// Re‑seeds the first object number allocated for the extra objects (font programs,
        /// descendant fonts …).
        /// </summary>
        /// <exception cref="System.InvalidOperationException">
        /// Objects were already built; re‑seeding a built allocator would dangle its references.
        /// </exception>
        public void SetFirstObjectNumber(int firstObjectNumber)
        {
            // The extra objects already carry numbers from the old seed, so changing it now would
            // leave them out of step with NextObjectNumber.
            if (this.built) { throw new InvalidOperationException("Font resource allocation has already been built and materialised; the extra objects numbering is fixed."); }
            this.nextObjectNumber = firstObjectNumber;
        }

        /// <summary>
        /// Returns the appearance resource name for <paramref name="font"/>, allocating one on
        /// first use.
        /// </summary>
        /// <remarks>
        /// Two equal program bytes (or two equal base‑14 cuts) share one name and, later, one font
        /// dictionary. The name is stable across repeated calls. An identical program under
        /// full and subset embedding counts as different faces — the policy is part of the
        /// allocation key.
        /// </remarks>
        public string NameFor(PhysicalFont font)
        {
            ArgumentNullException.ThrowIfNull(font, nameof(font));
            return this.Entry(font).Name;
        }

        /// <summary>
        /// Records that <paramref name="runText"/> will be drawn with <paramref name="font"/>,
        /// growing its glyph subset by the glyphs the run resolves to.
        /// </summary>
        /// <remarks>
        /// Base‑14 fonts record nothing; they need no program subset.
        /// </remarks>
        public void RecordUsage(PhysicalFont font, string runText)
        {
            ArgumentNullException.ThrowIfNull(font, nameof(font));
            ArgumentNullException.ThrowIfNull(runText, nameof(runText));
            if (this.built) { throw new InvalidOperationException("Font resource allocation has already been built; the final font dictionaries must not change."); }

            var entry = this.Entry(font);
            // The entry is created before this return, so a base-14 face still gets its resource
            // name even though it records no glyphs.
            if (!font.RequiresGlyphShow) { return; }   // Base-14: operand encoding, no subset.

            // The set absorbs duplicates, so repeated characters or repeated runs do not grow the
            // subset.
            foreach (var glyphId in font.GlyphIds(runText)) { _ = entry.Used!.Add(glyphId); }
        }

        /// <summary>
        /// Builds the font resources and companion objects (once) and returns the resource names
        /// the allocated fonts are reachable under, in allocation order.
        /// </summary>
        /// <remarks>
        /// Call only after content generation has allocated every name. Companion object numbers
        /// resume at <see cref="NextObjectNumber"/>.
        /// </remarks>
        public IReadOnlyDictionary<string, PdfObject> FontResources
        {
            get
            {
                // Any read of these properties builds and freezes the allocator, so every
                // RecordUsage call must come before the first read.
                this.EnsureBuilt();
                return this.builtResources!;
            }
        }

        /// <summary>
        /// Gets every companion indirect object of a built embedded font, paired with the number
        /// it must be registered under. Empty for a base‑14 allocation.
        /// </summary>
        public IReadOnlyList<(PdfObjectId Id, PdfObject Object)> ExtraObjects
        {
            get
            {
                this.EnsureBuilt();
                return this.builtExtraObjects!;
            }
        }

        /// <summary>
        /// Gets the next unassigned object number — the exclusive upper bound of every allocation.
        /// </summary>
        public int NextObjectNumber
        {
            get
            {
                this.EnsureBuilt();
                return this.nextObjectNumber;
            }
        }

        private FontEntry Entry(PhysicalFont font)
        {
            var key = FontResourceAllocator.KeyOf(font);
            if (this.entriesByKey.TryGetValue(key, out var existing))
            {
                return existing;
            }

            // Faces allocated before the build still resolve above. Only a face seen for the first
            // time is rejected, because it would have no dictionary.
            if (this.built) { throw new InvalidOperationException("Font resource allocation has already been built; no further appearance streams can join it."); }

            // The alias counter is post-incremented, so the first embedded face is named "KuF0".
            var created = new FontEntry(
                font,
                font.Kind == PhysicalFontKind.Standard14
                    ? Standard14Fonts.ResourceName(font.StandardFont)!
                    : "KuF" + (this.aliasCounter++).ToString(CultureInfo.InvariantCulture),
                font.Kind == PhysicalFontKind.Embedded ? new HashSet<int>() : null);
            this.entriesByKey[key] = created;
            this.entriesInOrder.Add(created);
            return created;
        }

        private void EnsureBuilt()
        {
            if (this.built)
            {
                return;
            }

            // Setting the flag first means no entry can be added while the loop runs, so it works
            // on the final set.
            this.built = true;
            var resources = new Dictionary<string, PdfObject>(StringComparer.Ordinal);
            var extras = new List<(PdfObjectId Id, PdfObject Object)>();
            foreach (var entry in this.entriesInOrder)
            {
                // A base-14 dictionary is inline and consumes no object numbers.
                if (entry.Font.Kind == PhysicalFontKind.Standard14)
                {
                    // One Standard14 font dictionary per allocated cut.
                    resources[entry.Name] = Standard14FontPdf.BuildFontDict(entry.Font.StandardFont);
                    continue;
                }

                // Full embedding ignores the recorded glyphs. A subset face that was named but
                // never shown gets an empty glyph set.
                var embedded = entry.Font.EmbedFull
                    ? FontEmbedder.EmbedFull(entry.Font.Program!, this.nextObjectNumber)
                    : FontEmbedder.Embed(entry.Font.Program!, entry.Used ?? new HashSet<int>(), this.nextObjectNumber);
                resources[entry.Name] = embedded.Type0Reference;
                extras.AddRange(embedded.Objects);
                // Numbering resumes where this font's objects ended. If embedding started at 10
                // and reported 14, the next font starts at 14.
                this.nextObjectNumber = embedded.NextObjectNumber;
                // Kept for ResolveShownGlyphIds. It stays null for base-14 entries.
                entry.Subset = embedded.SubsetProgram;
            }

            this.builtResources = resources;
            this.builtExtraObjects = extras;
        }

        /// <summary>
        /// Maps <paramref name="runText"/> to the glyph IDs an appearance font draws, using the
        /// subset built for that font.
        /// </summary>
        /// <remarks>
        /// Builds the allocation first if it has not been built yet.
        /// </remarks>
        /// <exception cref="InvalidOperationException">
        /// The font has no allocated entry with a built subset.
        /// </exception>
        public IReadOnlyList<int> ResolveShownGlyphIds(PhysicalFont font, string runText)
        {
            ArgumentNullException.ThrowIfNull(font, nameof(font));
            ArgumentNullException.ThrowIfNull(runText, nameof(runText));
            this.EnsureBuilt();
            // Base-14 entries never get a Subset, so only embedded faces resolve here.
            if (!this.entriesByKey.TryGetValue(FontResourceAllocator.KeyOf(font), out var entry) || entry.Subset is null)
            {
                throw new InvalidOperationException("This font was not allocated by the resource allocator.");
            }

            // Resolution goes through the built program, so the shown IDs match the embedded font
            // rather than the source program.
            return entry.Subset.GlyphIdsForText(runText);
        }

        /// <summary>
        /// Gets the allocation key of <paramref name="font"/>: an embedded program is keyed by its
        /// embedding policy and content hash, so the two policies never share a dictionary.
        /// <b>Standard14</b> keys collapse per cut.
        /// </summary>
        private static string KeyOf(PhysicalFont font) => font.Kind switch
        {
            PhysicalFontKind.Standard14 => "std/" + font.StandardFont.ToString(),
            PhysicalFontKind.Embedded => (font.EmbedFull ? "full/" : "subset/") + Convert.ToHexString(SHA256.HashData(font.Program!.Bytes.Span)),
            _ => throw new System.Diagnostics.UnreachableException(),
        };

        /// <summary>
        /// One allocated resource: the font, the name it answers to, and the glyphs the
        /// appearance uses through it.
        /// </summary>
        /// <param name="font">The allocated face; <see cref="PhysicalFont.EmbedFull"/> is the policy bit.</param>
        /// <param name="name">The resource name the face answers to.</param>
        /// <param name="usedGlyphs">
        /// The glyphs this font has had recorded so far — null for <b>Standard14</b>, which needs no
        /// program subset.
        /// </param>
        private sealed class FontEntry(PhysicalFont font, string name, HashSet<int>? usedGlyphs)
        {
            public PhysicalFont Font { get; } = font;

            public string Name { get; } = name;

            public HashSet<int>? Used { get; } = usedGlyphs;

            /// <summary>
            /// Written once, inside EnsureBuilt.
            /// </summary>
            public TrueTypeFont? Subset { get; set; }
        }
    }
}
