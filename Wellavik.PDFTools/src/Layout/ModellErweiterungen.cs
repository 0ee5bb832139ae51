using AlnoTo.Layout;
using System.Runtime.CompilerServices;


namespace Wellavik.PDFTools.Layout;


/// <summary>Feinstufige LayoutDocument-Zusatzdaten aus dem Musikformat.</summary>
public static class ModellErweiterungen
{
    // ConditionalWeakTable: hält keine starke Referenz auf das
    // Dokument; wird das Dokument freigegeben, wird auch der Eintrag
    // entfernt.
    private static readonly ConditionalWeakTable<LayoutDocument, MusicScoreInfo>
        Noten = new();


    extension(LayoutDocument doc)
    {
        /// <summary>Die Partitur, falls das Dokument aus einer Notendatei
        /// gerendert wurde; ergänzbar für eigene Noten-Layouts.</summary>
        public MusicScoreInfo? MusicScore
        {
            // Returns null for documents that never had a score set or whose score was removed.
            get
            {
                return Noten.TryGetValue(doc, out var i) ? i : null;
            }
            set
            {
                // Assigning null removes the entry instead of storing null.
                if (value == null)
                {
                    Noten.Remove(doc);
                }
                else
                {
                    // Replaces any score already stored for this document.
                    Noten.AddOrUpdate(doc, value);
                }
            }
        }
    }
}
