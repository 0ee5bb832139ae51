using System;
using System.Collections.Generic;
using System.Globalization;

using AlnoTo.Pdf.Colors;
using AlnoTo.Pdf.Objects;

namespace AlnoTo.Pdf.Appearances
{
    /// <summary>
    /// Allocates named color-space resources (e.g. <c>/CS0</c>) while rendering one or more appearances,
    /// and gathers the object each name denotes.
    /// </summary>
    /// <remarks>
    /// Each unique space key gets one object, never repeated per appearance.
    /// </remarks>
    public sealed class ColorSpaceResourceAllocator
    {
        private readonly Dictionary<string, string> byKey = new Dictionary<string, string>(StringComparer.Ordinal);
        private readonly Dictionary<string, PdfObject> resources = new Dictionary<string, PdfObject>(StringComparer.Ordinal);
        private readonly List<(PdfObjectId, PdfObject)> extraObjects = new List<(PdfObjectId, PdfObject)>();
        private readonly Func<PdfObject, PdfReference>? addIndirect;

        private int nextObjectNumber;

        /// <summary>
        /// Creates an allocator that reserves its own object numbers sequentially from <paramref name="firstObjectNumber"/>,
        /// reported through <see cref="ExtraObjects"/> for the caller to write.
        /// </summary>
        public ColorSpaceResourceAllocator(int firstObjectNumber)
        {
            nextObjectNumber = firstObjectNumber;
        }

        /// <summary>
        /// Creates an allocator that delegates each new color-space object's reference to
        /// <paramref name="addIndirect"/>, honored immediately during <see cref="NameFor"/>.
        /// </summary>
        public ColorSpaceResourceAllocator(Func<PdfObject, PdfReference> addIndirect)
        {
            ArgumentNullException.ThrowIfNull(addIndirect);
            this.addIndirect = addIndirect;
        }

        /// <summary>
        /// Gets or allocates the <c>/ColorSpace</c> resource name for <paramref name="space"/>.
        /// </summary>
        public string NameFor(PdfColorSpace space)
        {
            ArgumentNullException.ThrowIfNull(space);

            // Spaces with the same ResourceKey share one name and one object; the first space's
            // object is kept.
            if (byKey.TryGetValue(space.ResourceKey, out string? existing))
            {
                return existing;
            }

            // Names follow the entry count (CS0, CS1, …) and stay unique because entries are never
            // removed.
            string name = "CS" + byKey.Count.ToString(CultureInfo.InvariantCulture);
            byKey[space.ResourceKey] = name;
            // BuildObject may call AddObject for its own indirect parts, so those are numbered or
            // delegated during this call.
            resources[name] = space.BuildObject(AddObject);
            return name;
        }

        /// <summary>
        /// Gets the <c>/ColorSpace</c> resource-name → object mapping gathered across every render so far.
        /// </summary>
        public IReadOnlyDictionary<string, PdfObject> ColorSpaceResources => resources;

        /// <summary>
        /// Gets the indirect objects allocated through <see cref="ColorSpaceResourceAllocator(int)"/> that
        /// the caller must still write; meaningful only when no delegate was used.
        /// </summary>
        public IReadOnlyList<(PdfObjectId Id, PdfObject Object)> ExtraObjects => extraObjects;

        /// <summary>
        /// Gets the next unreserved object number; only meaningful for the integer-reservation constructor.
        /// </summary>
        public int NextObjectNumber => nextObjectNumber;

        /// <summary>
        /// Gathers a color-space object, through the delegate when one was supplied or a freshly reserved number otherwise.
        /// </summary>
        private PdfReference AddObject(PdfObject value)
        {
            // With a delegate, nextObjectNumber stays unchanged and ExtraObjects stays empty.
            if (addIndirect is not null)
            {
                return addIndirect(value);
            }

            // Numbers are consumed in request order with generation 0; starting at 10, two objects
            // get 10 and 11, leaving NextObjectNumber at 12.
            PdfObjectId id = new PdfObjectId(nextObjectNumber++, 0);
            extraObjects.Add((id, value));
            return new PdfReference(id);
        }
    }
}
