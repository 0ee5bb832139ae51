namespace AlnoTo.Pdf.Appearances
{
    /// <summary>
    /// Captures the <c>Tf</c> operand names an emission shows with — the first of them and the
    /// most recent one.
    /// </summary>
    /// <remarks>
    /// Not thread-safe; one instance serves one emission at a time.
    /// </remarks>
    public sealed class FontShowState
    {
        /// <summary>Gets the most recently shown <c>Tf</c> operand name, or <c>null</c> before any show.</summary>
        public string? Current { get; private set; }

        /// <summary>Gets the first shown <c>Tf</c> operand name, or <c>null</c> before any show.</summary>
        public string? First { get; private set; }

        /// <summary>Notes a <c>Tf</c> show with <paramref name="name"/>.</summary>
        public void Set(string name)
        {
            this.Current = name;
            // Only the first name is kept here, while Current is overwritten. After Set("F1") then
            // Set("F2"), First is F1 and Current is F2.
            this.First ??= name;
        }
    }
}
