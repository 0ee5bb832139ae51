namespace AlnoTo.Layout.Kdoc
{
    /// <summary>Die Texte und Ressourcen eines Dokuments, jeweils nach Namen.</summary>
    public sealed class KdocParts
    {
        /// <summary>
        /// Names compare ordinally, so "A" and "a" are separate entries.
        /// </summary>
        public Dictionary<string, string> Texts { get; } = new(StringComparer.Ordinal);
        public Dictionary<string, ReadOnlyMemory<byte>> Resources { get; } = new(StringComparer.Ordinal);
    }
}
