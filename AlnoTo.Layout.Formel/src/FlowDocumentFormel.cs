using static AlnoTo.Layout.Formel.FormelLoc;

namespace AlnoTo.Layout.Formel
{
    /// <summary>
    /// The <c>Formula</c> builder on the report model. Appending one creates a
    /// <see cref="FormulaFrame"/> inside an extension frame, adds that frame to the document and
    /// returns the document for chaining.
    /// </summary>
    public static class FlowDocumentFormel
    {
        /// <summary>
        /// Appends a LaTeX formula to <paramref name="doc"/> as a sibling of the other leaves at the
        /// current level, and returns the document for chaining.
        /// </summary>
        /// <remarks>
        /// <paramref name="latex"/> is the source as typed; it also serves as the frame's alternative
        /// text. When the context records text positions, the frame is keyed by its block index.
        /// </remarks>
        public static FlowDocument Formula(this FlowDocument doc, string latex, FormulaOptions options, TextAlignment alignment = TextAlignment.Left)
        {
            // Both are checked here, before the callback is built, so a null source or null
            // options fails at this call and not later inside the callback.
            System.ArgumentNullException.ThrowIfNull(latex);
            System.ArgumentNullException.ThrowIfNull(options);
            return doc.Rahmen(new ErweiterungsRahmen(StringEntries.a(59491), ctx =>
            {
                FormulaFrame frame = new FormulaFrame(latex, options)
                {
                    Alignment = alignment, StructureRole = StructureTag.Formula, StructureAltText = latex
                };
                // Positions are keyed as (block index, 0) only when the context records them;
                // otherwise the key stays null.
                frame.SourceKey = ctx.RecordTextPositions ? (ctx.BlockIndex, 0) : null;
                return frame;
            })
            {
                // The source is also kept on the outer extension frame, separately from the copy
                // inside each created frame.
                FormelLatex = latex
            });
        }
    }
}
