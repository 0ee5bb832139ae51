using System.Runtime.CompilerServices;
using AlnoTo.Fonts;

namespace AlnoTo.Text.Satz;

/// <summary>
/// Merkt je Schrift und Thread den einmal gebauten GSUB- und GPOS-Motor.
/// Der Speicher ist threadlokal und kommt darum ohne Sperren aus.
/// </summary>
internal static class MotorSpeicher {
    [ThreadStatic]
    private static ConditionalWeakTable<TrueTypeFont, Satz> t_saetze;

    /// <summary>
    /// Counts only this thread's builds.
    /// </summary>
    [ThreadStatic]
    private static int t_gebaut;

    /// <summary>
    /// Wie viele Motoren dieser Thread baute.
    /// </summary>
    internal static int GebauteMotoren => t_gebaut;

    // ConditionalWeakTable räumt Einträge von selbst auf, wenn die Schrift
    // nicht mehr lebt.
    private sealed class Satz {
        public GsubEngine Gsub;
        public bool GsubGebaut;
        public GposEngine Gpos;
        public bool GposGebaut;
    }

    private static Satz Hole(TrueTypeFont font) {
        ArgumentNullException.ThrowIfNull(font);
        // A thread-static field has no per-thread initializer, so each thread creates its own
        // table on first use and builds its own engines for the same font.
        var saetze = t_saetze ??= new();
        return saetze.GetValue(font, _ => new());
    }

    /// <summary>
    /// GSUB-Motor der Schrift, je Thread einmal gebaut.
    /// </summary>
    internal static GsubEngine Gsub(TrueTypeFont font) {
        var satz = Hole(font);
        // The flag is kept apart from the engine because a null engine is a valid result (callers
        // test for null); the flag stops a null result from being rebuilt on every call.
        if (!satz.GsubGebaut) {
            satz.Gsub = GsubEngine.Build(font);
            satz.GsubGebaut = true;
            t_gebaut++;
        }
        return satz.Gsub;
    }

    internal static GposEngine Gpos(TrueTypeFont font) {
        var satz = Hole(font);
        if (!satz.GposGebaut) {
            satz.Gpos = GposEngine.Build(font);
            satz.GposGebaut = true;
            t_gebaut++;
        }
        return satz.Gpos;
    }
}
