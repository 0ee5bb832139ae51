using global::System.Collections.Generic;

namespace Wellavik.PDFTools.Archives.Apple;

// ein Band eines Volumes mit seinem Namen, seiner Blockgroesse und seinen Eintraegen
internal sealed record HfsPlusBand(string Name, int Blockgroesse,
    IReadOnlyList<ArchiveEntry> Eintraege);
