/*
 * Holds two init-only flags and an ordered list of Schluesselteil entries.
 */
using System.Collections.Generic;

namespace Wellavik.Data.Sqlite.Schema
{
    internal sealed class Schluesselbedingung
    {
        internal bool Primaer
        {
            get; init;
        }

        internal bool Ersetzen
        {
            get; init;
        }

        /// <summary>
        /// Starts empty and has no setter, so callers fill it with Add.
        /// </summary>
        internal List<Schluesselteil> Teile
        {
            get;
        } = [];
    }
}
