using System;
using System.Collections.Generic;
using System.Linq;
using AlnoTo.Text;

namespace AlnoTo.Layout
{
    /// <summary>
    /// An index marker placed inline in the flow: the term, an optional sub-term, separate sort
    /// keys for both, an optional category and "see" / "see also" cross-references. After the flow
    /// the collected markers are assembled into a <see cref="DocumentIndex"/>.
    /// </summary>
    public sealed class IndexMarker
    {
        /// <summary>Primary term (required).</summary>
        public string Term { get; }

        /// <summary>The sub-term, or <c>null</c> for a top-level term.</summary>
        public string SubTerm { get; }

        /// <summary>Optional collation key for <see cref="Term"/>.</summary>
        public string SortKey { get; }

        /// <summary>Optional collation key for <see cref="SubTerm"/>.</summary>
        public string SubSortKey { get; }

        /// <summary>A single "see" cross-reference, or <c>null</c>.</summary>
        public string See { get; }

        /// <summary>"See also" cross-references.</summary>
        public IReadOnlyList<string> SeeAlso { get; }

        /// <summary>Index category; null = uncategorized.</summary>
        public string Category { get; }

        /// <param name="term">The primary term (required; whitespace-only is rejected).</param>
        /// <param name="subTerm">Sub-term (whitespace-only → null).</param>
        /// <param name="sortKey">Collation key for <paramref name="term"/> (whitespace-only → null).</param>
        /// <param name="subSortKey">Collation key for <paramref name="subTerm"/> (whitespace-only → null).</param>
        /// <param name="see">A single "see" cross-reference (whitespace-only → null).</param>
        /// <param name="seeAlso">"See also" cross-references; whitespace entries dropped.</param>
        /// <param name="category">Index category; whitespace-only → null.</param>
        public IndexMarker(
            string term,
            string subTerm = null,
            string sortKey = null,
            string subSortKey = null,
            string see = null,
            IEnumerable<string> seeAlso = null,
            string category = null)
        {
            // A null term throws here as well. A term is rejected only when it is blank. A term
            // kept here is stored as given, without trimming.
            if (string.IsNullOrWhiteSpace(term))
            {
                throw new ArgumentException("The primary index term must not be empty.", nameof(term));
            }

            Term = term;
            // Blank optional strings become null, so the `??` fallbacks below never pick a blank
            // key. For example, sortKey "  " gives an EffectiveSortKey equal to Term.
            SubTerm = string.IsNullOrWhiteSpace(subTerm) ? null : subTerm;
            SortKey = string.IsNullOrWhiteSpace(sortKey) ? null : sortKey;
            SubSortKey = string.IsNullOrWhiteSpace(subSortKey) ? null : subSortKey;
            See = string.IsNullOrWhiteSpace(see) ? null : see;
            // SeeAlso is never null; a null argument gives an empty list. ToArray copies the
            // entries, so later changes to the caller's sequence do not show here. Order is kept,
            // blank entries are dropped, and duplicates stay.
            SeeAlso = seeAlso is null
                ? Array.Empty<string>()
                : seeAlso.Where(value => !string.IsNullOrWhiteSpace(value)).ToArray();
            Category = string.IsNullOrWhiteSpace(category) ? null : category;
        }

        /// <summary>Sort key used when merging equal terms in the index (falls back to the term itself).</summary>
        public string EffectiveSortKey => SortKey ?? Term;

        /// <summary>Sort key used for the sub-term (falls back to the sub-term itself).</summary>
        public string EffectiveSubSortKey => SubTerm is null ? null : (SubSortKey ?? SubTerm);
    }
}
