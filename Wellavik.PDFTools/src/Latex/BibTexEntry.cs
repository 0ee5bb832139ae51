using System.Collections.Generic;

namespace Wellavik.PDFTools.Latex {
    /// <summary>A BibTeX name split into its four parts (first, von, last, jr); missing parts are empty.</summary>
    public sealed record BibTexName(string First, string Von, string Last, string Jr);

    /// <summary>One .bib entry: lowercased type, key, fields (names compared ignoring case) and the parsed authors and editors.</summary>
    public sealed record BibTexEntry(string Type, string Key, IReadOnlyDictionary<string, string> Fields,
        IReadOnlyList<BibTexName> Authors, IReadOnlyList<BibTexName> Editors);

    /// <summary>The entries of a .bib file in file order and the parts that could not be read.</summary>
    public sealed record BibTexDatabase(IReadOnlyList<BibTexEntry> Entries, IReadOnlyList<string> Unsupported);
}
