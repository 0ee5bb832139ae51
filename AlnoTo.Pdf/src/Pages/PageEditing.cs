namespace AlnoTo.Pdf.Pages
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using global::Resources;
    using AlnoTo.Pdf.Filters;
    using AlnoTo.Pdf.Objects;
    using AlnoTo.Pdf.Structure;

    /// <summary>Low-level page tree operations shared by sanitization, flattening, metadata, stamping and number adding.</summary>
    public static class PageEditing
    {
        /// <summary>Maximum page tree depth and reference chain length for inherited attribute lookups.</summary>
        private const int MaxDepth = 50;

        /// <summary>Collects the decoded content streams of a page, joined by newlines.</summary>
        /// <param name="resolver">The object resolver.</param>
        /// <param name="page">The page dictionary.</param>
        /// <param name="maxTotalBytes">The combined decoded byte budget across the page content streams.</param>
        /// <param name="maxBytesPerStream">The decoded byte budget per content stream.</param>
        /// <returns>The joined decoded content, or an empty array.</returns>
        public static byte[] CollectContentBytes(ObjectResolver resolver, PdfDictionary page, long maxTotalBytes, long maxBytesPerStream)
        {
            // A value that resolves to neither a stream nor an array yields no streams and so an
            // empty result.
            System.Collections.Generic.List<PdfStream> streams = new List<PdfStream>();
            PdfObject objectRaw = resolver.Resolve(page[StringTable.bi()]);
            if (objectRaw is PdfStream stream)
            {
                streams.Add(stream);
            }
            else if (objectRaw is PdfArray array)
            {
                foreach (PdfObject item in array)
                {
                    // Array items that do not resolve to a stream are skipped without error.
                    if (resolver.Resolve(item) is PdfStream partStream)
                    {
                        streams.Add(partStream);
                    }
                }
            }

            if (streams.Count == 0)
            {
                return Array.Empty<byte>();
            }

            using MemoryStream buffer = new MemoryStream();
            long consumed = 0L;
            foreach (PdfStream contentStream in streams)
            {
                // The budget is checked before decoding, so the total can exceed maxTotalBytes by
                // one stream's decoded size plus its newline.
                if (consumed >= maxTotalBytes)
                {
                    break;
                }

                try
                {
                    // Each stream is decoded independently with its own maxBytesPerStream limit.
                    byte[] content = PdfStreamDecoder.Decode(contentStream, objectRaw => resolver.Resolve(objectRaw), resolver.Options.Filters, maxBytesPerStream);
                    buffer.Write(content);
                    // The newline goes after every stream, including the last, so operators at the
                    // end of one stream cannot run into the next.
                    buffer.WriteByte(10);
                    // Counts the separator too. For example, streams of 100 and 50 bytes consume
                    // 152.
                    consumed += content.Length + 1;
                }
                catch (Exception ex) when (!(ex is OutOfMemoryException) && !(ex is StackOverflowException))
                {
                }
            }

            return buffer.ToArray();
        }

        /// <summary>Enumerates page references in document order, following kid references with cycle protection.</summary>
        /// <param name="resolver">The object resolver.</param>
        /// <param name="catalog">The catalog dictionary.</param>
        /// <returns>The page object identifiers.</returns>
        public static IReadOnlyList<PdfObjectId> EnumeratePages(ObjectResolver resolver, PdfDictionary catalog)
        {
            TraversalState state = default(TraversalState);
            state.Resolver = resolver;
            state.PageIds = new List<PdfObjectId>();
            state.VisitedNumbers = new HashSet<int>();
            // An entry here that is not a reference yields no pages.
            VisitPageNode(catalog[StringTable.Bk()], 0, ref state);
            return state.PageIds;
        }

        /// <summary>Computes a safe object number for new indirect objects (max(Size, highest reference + 1)).</summary>
        /// <param name="doc">The document.</param>
        /// <param name="resolver">The object resolver.</param>
        /// <returns>The next free object number.</returns>
        public static int NextObjectNumber(PdfDocument doc, ObjectResolver resolver)
        {
            // Starts from the trailer value, or 1 when it is missing or not an integer.
            int num = ((doc.Trailer[StringTable.j()] is PdfInteger pdfInteger) ? ((int)pdfInteger.Value) : 1);
            // A trailer reference whose number is at or above the trailer value raises the result
            // past it.
            if (doc.Trailer[StringTable.Y()] is PdfReference pdfReference)
            {
                num = Math.Max(num, pdfReference.Id.Number + 1);
            }

            // Only pages, their array entries, and two dictionary levels under each entry are
            // scanned. References held anywhere else do not raise the result.
            foreach (PdfObjectId item in EnumeratePages(resolver, doc.Catalog))
            {
                // Example: a trailer value of 10 and a page object numbered 12 give 13.
                num = Math.Max(num, item.Number + 1);
                if (resolver.GetObject(item) is PdfDictionary pdfDictionary && resolver.Resolve(pdfDictionary[StringTable.bJ()]) is PdfArray pdfArray)
                {
                    foreach (PdfObject item2 in pdfArray)
                    {
                        if (item2 is PdfReference pdfReference2)
                        {
                            num = Math.Max(num, pdfReference2.Id.Number + 1);
                        }

                        if (resolver.Resolve(item2) is PdfDictionary pdfDictionary2 && resolver.Resolve(pdfDictionary2[StringTable.bj()]) is PdfDictionary pdfDictionary3)
                        {
                            foreach (KeyValuePair<string, PdfObject> entry in pdfDictionary3.Entries)
                            {
                                var (_, namedResource) = entry;
                                // GetReferenceNumber gives 0 for direct values, so they never
                                // raise the result.
                                num = Math.Max(num, GetReferenceNumber(namedResource));
                                if (namedResource is not PdfDictionary pdfDictionary4)
                                {
                                    continue;
                                }

                                foreach (KeyValuePair<string, PdfObject> entry2 in pdfDictionary4.Entries)
                                {
                                    var (_, value) = entry2;
                                    num = Math.Max(num, GetReferenceNumber(value));
                                }
                            }
                        }
                    }
                }
            }

            return num;
        }

        /// <summary>Computes the effective MediaBox of a page by walking up the page tree.</summary>
        /// <param name="resolver">The object resolver.</param>
        /// <param name="page">The page dictionary.</param>
        /// <returns>The MediaBox left/bottom/right/top values; defaults to Letter size.</returns>
        public static (double Left, double Bottom, double Right, double Top) MediaBox(ObjectResolver resolver, PdfDictionary page)
        {
            PdfDictionary pdfDictionary = page;
            int num = 0;
            // The counter caps the parent walk at 51 nodes, which stops a cycle of parent links.
            while (pdfDictionary != null && num++ <= 50)
            {
                // Only a four-element array counts. Any other array is ignored and the walk
                // continues upward.
                if (resolver.Resolve(pdfDictionary[StringTable.bK()]) is PdfArray pdfArray && pdfArray.Count == 4)
                {
                    // Elements that are not numbers read as 0 through Number.
                    return (Left: Number(pdfArray[0]), Bottom: Number(pdfArray[1]), Right: Number(pdfArray[2]), Top: Number(pdfArray[3]));
                }

                pdfDictionary = resolver.Resolve(pdfDictionary[StringTable.bI()]) as PdfDictionary;
            }

            // Used when no node in the chain has a valid box.
            return (Left: 0.0, Bottom: 0.0, Right: 612.0, Top: 792.0);
        }

        /// <summary>Finds the effective Resources dictionary of a page by walking up the page tree.</summary>
        /// <param name="resolver">The object resolver.</param>
        /// <param name="page">The page dictionary.</param>
        /// <returns>The Resources dictionary or null.</returns>
        public static PdfDictionary? EffectiveResources(ObjectResolver resolver, PdfDictionary page)
        {
            PdfDictionary pdfDictionary = page;
            int num = 0;
            while (pdfDictionary != null && num++ <= 50)
            {
                // The first dictionary found wins. Entries in higher ancestors are not merged in.
                if (resolver.Resolve(pdfDictionary[StringTable.bk()]) is PdfDictionary result)
                {
                    return result;
                }

                pdfDictionary = resolver.Resolve(pdfDictionary[StringTable.bI()]) as PdfDictionary;
            }

            return null;
        }

        /// <summary>Merges entries into a resource category of a page, preserving existing resources.</summary>
        /// <param name="resolver">The object resolver.</param>
        /// <param name="page">The page dictionary (modified in place).</param>
        /// <param name="category">The resource category name, e.g. Font.</param>
        /// <param name="entries">The entries to merge; existing names override.</param>
        public static void MergeResourceEntries(ObjectResolver resolver, PdfDictionary page, string category, PdfDictionary entries)
        {
            // The resources may come from an ancestor, so they are copied rather than edited, and
            // that ancestor stays unchanged for its other pages.
            PdfDictionary pdfDictionary = EffectiveResources(resolver, page);
            // Copy is shallow. Categories other than the one edited here stay shared with the
            // source.
            PdfDictionary pdfDictionary2 = ((pdfDictionary == null) ? new PdfDictionary() : Copy(pdfDictionary));
            PdfDictionary pdfDictionary3;
            if (!(resolver.Resolve(pdfDictionary2[category]) is PdfDictionary source))
            {
                pdfDictionary3 = new PdfDictionary();
            }
            else
            {
                pdfDictionary3 = Copy(source);
            }

            PdfDictionary pdfDictionary4 = pdfDictionary3;
            foreach (KeyValuePair<string, PdfObject> entry in entries.Entries)
            {
                var (name, value) = entry;
                // A name present in both keeps the value from entries.
                pdfDictionary4[name] = value;
            }

            pdfDictionary2[category] = pdfDictionary4;
            // The page now holds its own resource dictionary, which hides any inherited one.
            page[StringTable.bk()] = pdfDictionary2;
        }

        /// <summary>Sets the Contents of a page to the given content stream references.</summary>
        /// <param name="resolver">The object resolver.</param>
        /// <param name="page">The page dictionary (modified in place).</param>
        /// <param name="prepend">Leading content stream references.</param>
        /// <param name="append">Trailing content stream references.</param>
        public static void SetContents(ObjectResolver resolver, PdfDictionary page, IReadOnlyList<PdfReference> prepend, IReadOnlyList<PdfReference> append)
        {
            // A new array is built, so an existing array shared through a reference is never
            // modified.
            PdfArray pdfArray = new PdfArray();
            foreach (PdfReference item in prepend)
            {
                pdfArray.Add(item);
            }

            PdfObject objectRaw = resolver.Resolve(page[StringTable.bi()]);
            // Existing items are copied in their original order between prepend and append.
            if (objectRaw is PdfArray pdfArray2)
            {
                foreach (PdfObject item2 in pdfArray2)
                {
                    pdfArray.Add(item2);
                }
            }
            else if (objectRaw != null)
            {
                // A single existing stream is kept only when the page holds it through a
                // reference.
                if (page[StringTable.bi()] is PdfReference value)
                {
                    pdfArray.Add(value);
                }
            }

            foreach (PdfReference item3 in append)
            {
                pdfArray.Add(item3);
            }

            // The result is always an array, even when prepend and append are empty.
            page[StringTable.bi()] = pdfArray;
        }

        /// <summary>Appends an annotation reference to a page's Annots array.</summary>
        /// <param name="resolver">The object resolver.</param>
        /// <param name="page">The page dictionary (modified in place).</param>
        /// <param name="annotRef">The annotation reference.</param>
        public static void AppendAnnotation(ObjectResolver resolver, PdfDictionary page, PdfReference annotRef)
        {
            // A fresh array keeps a shared or indirectly referenced array from being changed for
            // other pages.
            PdfArray pdfArray = new PdfArray();
            PdfArray pdfArray2 = resolver.Resolve(page[StringTable.bJ()]) as PdfArray;
            if (pdfArray2 != null)
            {
                foreach (PdfObject item in pdfArray2)
                {
                    pdfArray.Add(item);
                }
            }

            // No duplicate check is made, so the same reference can be appended twice.
            pdfArray.Add(annotRef);
            page[StringTable.bJ()] = pdfArray;
        }

        /// <summary>Creates a shallow copy of a dictionary.</summary>
        /// <param name="source">The source dictionary.</param>
        /// <returns>The copy.</returns>
        public static PdfDictionary Copy(PdfDictionary source)
        {
            PdfDictionary pdfDictionary = new PdfDictionary();
            foreach (KeyValuePair<string, PdfObject> entry in source.Entries)
            {
                var (key, value) = entry;
                pdfDictionary[key] = value;
            }

            return pdfDictionary;
        }

        /// <summary>Converts a numeric object to double.</summary>
        /// <param name="value">The object; may be null.</param>
        /// <returns>The number or 0.</returns>
        public static double Number(PdfObject? value)
        {
            if (value is PdfInteger pdfInteger)
            {
                return pdfInteger.Value;
            }

            if (value is PdfReal pdfReal)
            {
                return pdfReal.Value;
            }

            // Anything other than an integer or a real, including null, reads as 0.
            return 0.0;
        }

        /// <summary>Visits one page tree node recursively, collecting detected pages.</summary>
        /// <param name="node">The object to evaluate.</param>
        /// <param name="depth">The current page tree depth.</param>
        /// <param name="state">The traversal state.</param>
        private static void VisitPageNode(PdfObject node, int depth, ref TraversalState state)
        {
            // Only references are followed. A direct dictionary in a kids array is ignored.
            PdfReference reference = (node as PdfReference)!;
            // Visited nodes are keyed by object number only, so a repeated or cyclic reference is
            // skipped and each page is listed once.
            if (reference == null || depth > 50 || !state.VisitedNumbers.Add(reference.Id.Number))
            {
                return;
            }

            if (state.Resolver.GetObject(reference.Id) is not PdfDictionary pdfDictionary)
            {
                return;
            }

            // A node with a kids array is treated as intermediate even if it also looks like a
            // page.
            if (state.Resolver.Resolve(pdfDictionary[StringTable.BL()]) is PdfArray pdfArray)
            {
                foreach (PdfObject item in pdfArray)
                {
                    VisitPageNode(item, depth + 1, ref state);
                }
            }
            else if ((state.Resolver.Resolve(pdfDictionary[StringTable.i()]) is PdfName pdfName && pdfName.Value == StringTable.bL()) || pdfDictionary.ContainsKey(StringTable.bK()))
            {
                state.PageIds.Add(reference.Id);
            }
        }

        /// <summary>Returns the minimum object number required by a potentially referenced object.</summary>
        /// <param name="candidate">The resource candidate.</param>
        /// <returns>The next free object number, using 0 for direct objects.</returns>
        internal static int GetReferenceNumber(PdfObject candidate)
        {
            PdfReference pdfReference = (candidate as PdfReference)!;
            if (pdfReference == null)
            {
                return 0;
            }

            return pdfReference.Id.Number + 1;
        }

        private struct TraversalState
        {
            public System.Collections.Generic.HashSet<int> VisitedNumbers;

            public AlnoTo.Pdf.Structure.ObjectResolver Resolver;

            public System.Collections.Generic.List<AlnoTo.Pdf.Objects.PdfObjectId> PageIds;
        }
    }
}
