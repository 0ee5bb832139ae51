using System.Collections.Generic;

namespace Wellavik.Data.Sqlite.Schema
{
    internal sealed class Sichtdefinition : Schemaobjekt
    {
        /// <summary>Der <see cref="Bindestand"/>, während die Spalten gebunden werden.</summary>
        internal const int BindeAngefangen = 1;

        /// <summary>Der <see cref="Bindestand"/>, wenn <see cref="GebundeneSpalten"/> gilt.</summary>
        internal const int BindeFertig = 2;

        /// <summary>Der <see cref="Bindestand"/>, wenn <see cref="Bindefehler"/> gilt.</summary>
        internal const int BindeFehlerhaft = 3;

        internal string Auswahl
        {
            get; init;
        } = string.Empty;

        internal List<string> Spaltennamen
        {
            get; init;
        }

        /// <summary>
        /// Bindestand, GebundeneSpalten and Bindefehler can change after construction, while
        /// Auswahl and Spaltennamen are fixed at initialization.
        /// </summary>
        internal int Bindestand
        {
            get; set;
        }

        internal List<string>? GebundeneSpalten
        {
            get; set;
        }

        internal (string Meldung,
                  int  Fehlercode)? Bindefehler
        {
            get; set;
        }
    }
}
