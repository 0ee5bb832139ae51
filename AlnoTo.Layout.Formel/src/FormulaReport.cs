using System.Collections.Generic;

namespace AlnoTo.Layout.Formel
{
    /// <summary>
    /// One concrete problem with a formula. Renders as
    /// <c>FormulaIssue { Code = <i>code</i>, Detail = <i>detail</i>, Position = <i>position</i> }</c>,
    /// carries value-typed structural equality, and deconstructs in declaration order.
    /// </summary>
    /// <param name="Code">A stable code naming the kind of problem.</param>
    /// <param name="Detail">The concrete detail string.</param>
    /// <param name="Position">The index in the LaTeX string, or <c>-1</c> without a single locus.</param>
    public readonly record struct FormulaIssue(string Code, string Detail, int Position);

    /// <summary>
    /// The issues found for a formula. A formula is complete when the list is empty.
    /// </summary>
    public sealed class FormulaReport
    {
        /// <summary>
        /// Nothing is ever removed, so IsComplete can go from true to false but never back.
        /// </summary>
        private readonly List<FormulaIssue> issues = new List<FormulaIssue>();

        /// <summary>The issues found, in the order they were added.</summary>
        public IReadOnlyList<FormulaIssue> Issues
        {
            get
            {
                // This is the live list, not a copy, so later Add calls show through a reference
                // taken earlier.
                return issues;
            }
        }

        /// <summary>True exactly when no issue was found.</summary>
        public bool IsComplete
        {
            get
            {
                return issues.Count == 0;
            }
        }

        /// <summary>Records one issue; <paramref name="position"/> is <c>-1</c> without a single locus.</summary>
        public void Add(string code, string detail, int position)
        {
            // Nothing is deduplicated or validated here: the same issue added twice is stored
            // twice, and position is not checked against -1 or the string length.
            issues.Add(new FormulaIssue(code, detail, position));
        }
    }
}
