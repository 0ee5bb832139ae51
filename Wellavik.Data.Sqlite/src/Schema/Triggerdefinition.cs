/*
 * Extends Schemaobjekt with init-only Zeit and Ereignis strings and a Spalten list.
 */
using System.Collections.Generic;

namespace Wellavik.Data.Sqlite.Schema
{
    internal sealed class Triggerdefinition : Schemaobjekt
    {
        internal string Zeit
        {
            get; init;
        } = "BEFORE";

        internal string Ereignis
        {
            get; init;
        } = "INSERT";

        /// <summary>
        /// Starts empty; with no setter, only its contents can change.
        /// </summary>
        internal List<string> Spalten
        {
            get;
        } = [];
    }
}
