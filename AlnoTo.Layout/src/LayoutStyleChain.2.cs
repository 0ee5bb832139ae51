using System;
using System.Collections.Generic;
using System.Linq;

namespace AlnoTo.Layout
{
    /// <summary>
    /// Stilkette: «Basiert auf»-Kette auflösen — das abgeleitete Format erbt
    /// zuerst den Eintrag des übergeordneten, dann seine eigenen Überschreibungen.
    /// </summary>
    public static class LayoutStyleChain
    {
        /// <summary>
        /// Obergrenze der Kettenlänge: längere Ketten gelten als
        /// Zyklus/Fehlkonfiguration.
        /// </summary>
        public const int MaxChainLength = 100;

        /// <summary>
        /// Die «Basiert auf»-Kette ab <paramref name="start"/>, die Basis zuerst
        /// und <paramref name="start"/> zuletzt, begrenzt auf etwa
        /// <see cref="MaxChainLength"/> Glieder.
        /// </summary>
        public static List<string> BuildChain(string start, Func<string, string> basedOn)
        {
            var chain = new List<string>();
            for (var cur = start; cur != null; cur = basedOn(cur))
            {
                chain.Add(cur);
                // Stops once 101 names are collected. A ring such as A→B→A is not detected here;
                // it simply fills up to that cap.
                if (chain.Count > MaxChainLength) break;
            }
            // Reversed so the base comes first. Example: C based on B, B based on A, gives [A, B,
            // C]. A null start gives an empty list.
            chain.Reverse();
            return chain;
        }

        /// <summary>
        /// Wirft <see cref="ArgumentException"/> wenn die «Basiert auf»-Kette ab
        /// <paramref name="start"/> auf sich selbst zurückführt (mittelbarer Ring,
        /// z. B. A auf B und B auf A) oder länger als <see cref="MaxChainLength"/> ist.
        /// </summary>
        public static void EnsureNoCycle(string start, Func<string, string> basedOn, string kind)
        {
            var chain = new List<string> { start };
            // Seeding the start means a format based on itself (A→A) is caught on the first step.
            // Names compare ordinally.
            var seen = new HashSet<string>(StringComparer.Ordinal) { start };
            for (var cur = basedOn(start); cur != null; cur = basedOn(cur))
            {
                chain.Add(cur);
                // The path includes the repeated name, for example "A → B → A".
                if (!seen.Add(cur))
                {
                    var path = string.Join(" → ", chain);
                    throw new ArgumentException(
                        $"Die „Basiert auf\"-Kette des {kind}s '{start}' schliesst sich zu einem Ring: {path}. " +
                        "Ein Format kann nicht mittelbar auf sich selbst aufbauen.", nameof(start));
                }

                // Längenmauer wie in BuildChain.
                if (chain.Count > MaxChainLength)
                    throw new ArgumentException(
                        $"Die „Basiert auf\"-Kette des {kind}s '{start}' ist laenger als {MaxChainLength} Glieder.",
                        nameof(start));
            }
        }

        /// <summary>
        /// Konsistente Meldung für unbekannte Formatnamen.
        /// </summary>
        public static string UnknownStyleMessage(string kind, string name, IEnumerable<string> known)
        {
            // Sorted ordinally so the message does not depend on the order the caller supplies. An
            // empty list prints "(keine)".
            var names = string.Join(", ", known.OrderBy(n => n, StringComparer.Ordinal));
            return $"Es gibt kein {kind} mit dem Namen '{name}'. Vorhanden: {(names.Length == 0 ? "(keine)" : names)}.";
        }
    }
}
