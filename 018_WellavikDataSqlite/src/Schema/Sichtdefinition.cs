using System.Collections.Generic;

namespace Wellavik.Data.Sqlite.Schema
{
    internal sealed class Sichtdefinition : Schemaobjekt
    {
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
                  int  Ausloeser)? Bindefehler
        {
            get; set;
        }
    }
}
