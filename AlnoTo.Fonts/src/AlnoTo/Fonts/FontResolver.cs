/*
 * Splits a string into runs that each use one physical font, and lists the codepoints that no
 * usable font covers. ResolvedFont holds a primary font, an ordered fallback list and a
 * FallbackMode. Resolve walks the text one codepoint at a time and asks PickFont for each one. It
 * merges neighbouring codepoints that got the same font instance into one FontRun. Measure
 * resolves the text, then adds up each run's width as measured by that run's own font.
 */
using System;
using System.Collections.Generic;

namespace AlnoTo.Fonts
{
    public readonly record struct FontRun(PhysicalFont Font, string Text);

    /// <summary>
    /// Position is the UTF-16 index in the input where the codepoint starts.
    /// </summary>
    public readonly record struct UnresolvedGlyph(int Codepoint, int Position);

    public sealed record FontResolution(
        IReadOnlyList<FontRun> Runs,
        IReadOnlyList<UnresolvedGlyph> Unresolved);

    public sealed class ResolvedFont
    {
        private readonly IReadOnlyList<PhysicalFont> _fallbacks;

        /// <summary>
        /// A null fallbacks list is stored as empty and null entries are rejected, so PickFont can
        /// loop without checks. The list order is the order in which fallbacks are tried.
        /// </summary>
        public ResolvedFont(PhysicalFont primary, IReadOnlyList<PhysicalFont>? fallbacks = null, FallbackMode mode = FallbackMode.Substitute)
        {
            ArgumentNullException.ThrowIfNull(primary);
            if (fallbacks != null)
            {
                foreach (PhysicalFont f in fallbacks)
                {
                    if (f == null) { throw new ArgumentNullException(Resources.Messages.FallbacksContainsNull()); }
                }
            }
            Primary = primary;
            _fallbacks = fallbacks ?? Array.Empty<PhysicalFont>();
            Mode = mode;
        }

        public PhysicalFont Primary { get; }
        public FallbackMode Mode { get; }

        /// <summary>
        /// Empty text gives no runs and no unresolved glyphs. Example: the primary covers a and b,
        /// and a fallback covers a surrogate-pair character X. Then "aXb" gives runs a, X and b on
        /// primary, fallback and primary. With no covering fallback it gives one primary run "aXb"
        /// and an UnresolvedGlyph at position 1.
        /// </summary>
        public FontResolution Resolve(string text)
        {
            ArgumentNullException.ThrowIfNull(text);

            var runs = new List<FontRun>();
            var unresolved = new List<UnresolvedGlyph>();
            PhysicalFont? runFont = null;
            int runStart = 0;

            int idx = 0;
            while (idx < text.Length)
            {
                char c = text[idx];
                int codepoint;
                int step;
                // An unpaired surrogate is not combined: its own UTF-16 value is used as the
                // codepoint and the index advances by one char.
                if (char.IsHighSurrogate(c) && idx + 1 < text.Length && char.IsLowSurrogate(text[idx + 1]))
                {
                    codepoint = char.ConvertToUtf32(c, text[idx + 1]);
                    step = 2;
                }
                else
                {
                    codepoint = c;
                    step = 1;
                }

                PhysicalFont chosen = PickFont(codepoint, out bool covered);
                if (!covered) { unresolved.Add(new UnresolvedGlyph(codepoint, idx)); }

                // The first codepoint only opens a run. After that, fonts are compared by
                // reference, so two distinct instances split a run even if they look alike.
                if (runFont == null) { runFont = chosen; runStart = idx; }
                else if (!ReferenceEquals(chosen, runFont))
                {
                    runs.Add(new FontRun(runFont, text[runStart..idx]));
                    runFont = chosen;
                    runStart = idx;
                }

                idx += step;
            }

            // Closes the last open run; there is none only when the text was empty.
            if (runFont != null) { runs.Add(new FontRun(runFont, text[runStart..idx])); }
            return new FontResolution(runs, unresolved);
        }

        /// <summary>
        /// Empty text gives 0 because Resolve returns no runs.
        /// </summary>
        public double Measure(string text, double fontSize)
        {
            FontResolution r = this.Resolve(text);
            double total = 0;
            foreach (FontRun run in r.Runs)
            {
                total += run.Font.Measure(run.Text, fontSize);
            }
            return total;
        }

        /// <summary>
        /// Fonts that are not embeddable are skipped even when they cover the codepoint, and in
        /// Strict mode the fallbacks are. When nothing matches, Primary is returned whether or not
        /// it is embeddable.
        /// </summary>
        private PhysicalFont PickFont(int codepoint, out bool covered)
        {
            if (Primary.IsEmbeddable && Primary.Covers(codepoint))
            {
                covered = true;
                return Primary;
            }
            foreach (PhysicalFont fallback in _fallbacks)
            {
                if (Mode == FallbackMode.Substitute && fallback.IsEmbeddable && fallback.Covers(codepoint))
                {
                    covered = true;
                    return fallback;
                }
            }
            covered = false;
            return Primary;
        }
    }
}
