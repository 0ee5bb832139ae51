/*
 * Splits a codepoint list into consecutive runs by looking up each codepoint's script and
 * extending the current run while that script stays compatible with the run's script. A bracket
 * stack persists across runs, so a closing bracket takes the script recorded for its matching
 * opener. Openers pushed while the run was still Common are upgraded once the run gains a real
 * script.
 */
namespace AlnoTo.Text;

/// <summary>
/// Itemizer: zerlegt eine Codepoint-Folge in Schriftsystem-Läufe. Common/Inherited schließt
/// sich dem laufenden Schriftsystem an; eine schließende Klammer übernimmt das Schriftsystem
/// ihrer Öffnung.
/// </summary>
/// <remarks>
/// Dieser Itemizer entfernt <b>keine</b> Codepoints; er liefert nur die Läufe.
/// </remarks>
public static class ScriptItemizer
{
    /// <summary>Öffnende Klammern; <c>Closes[i]</c> schließt <c>Opens[i]</c>.</summary>
    private static readonly int[] Opens = [ 0x28, 0x5B, 0x7B, 0x0F3A, 0x0F3C, 0x169B, 0x2045, 0x207D, 0x208D, 0x2308, 0x230A, 0x2329, 0x2768, 0x276A, 0x276C, 0x276E, 0x2770, 0x2772, 0x2774, 0x27C5, 0x27E6, 0x27E8, 0x27EA, 0x27EC, 0x27EE, 0x2983, 0x2985, 0x2987, 0x2989, 0x298B, 0x298D, 0x298F, 0x2991, 0x2993, 0x2995, 0x2997, 0x29D8, 0x29DA, 0x29FC, 0x2E22, 0x2E24, 0x2E26, 0x2E28, 0x2E55, 0x2E57, 0x2E59, 0x2E5B, 0x3008, 0x300A, 0x300C, 0x300E, 0x3010, 0x3014, 0x3016, 0x3018, 0x301A, 0xFE59, 0xFE5B, 0xFE5D, 0xFF08, 0xFF3B, 0xFF5B, 0xFF5F, 0xFF62 ];
    /// <summary>
    /// This array must stay index-aligned with Opens and have the same length, because
    /// BuildPairIndex pairs the two arrays by position.
    /// </summary>
    private static readonly int[] Closes = [ 0x29, 0x5D, 0x7D, 0x0F3B, 0x0F3D, 0x169C, 0x2046, 0x207E, 0x208E, 0x2309, 0x230B, 0x232A, 0x2769, 0x276B, 0x276D, 0x276F, 0x2771, 0x2773, 0x2775, 0x27C6, 0x27E7, 0x27E9, 0x27EB, 0x27ED, 0x27EF, 0x2984, 0x2986, 0x2988, 0x298A, 0x298C, 0x2990, 0x298E, 0x2992, 0x2994, 0x2996, 0x2998, 0x29D9, 0x29DB, 0x29FD, 0x2E23, 0x2E25, 0x2E27, 0x2E29, 0x2E56, 0x2E58, 0x2E5A, 0x2E5C, 0x3009, 0x300B, 0x300D, 0x300F, 0x3011, 0x3015, 0x3017, 0x3019, 0x301B, 0xFE5A, 0xFE5C, 0xFE5E, 0xFF09, 0xFF3D, 0xFF5D, 0xFF60, 0xFF63 ];

    private static readonly Dictionary<int, int> PairIndex = BuildPairIndex();

    private static Dictionary<int, int> BuildPairIndex()
    {
        var d = new Dictionary<int, int>(Opens.Length * 2);
        for (int i = 0; i < Opens.Length; i++)
        {
            // The low bit marks an opener (0) or a closer (1), so clearing it maps a closer to its
            // opener's key: 0x5B gets 2, 0x5D gets 3, and 3 & ~1 = 2.
            d[Opens[i]] = 2 * i;      // Öffnung = 2*i
            d[Closes[i]] = 2 * i + 1; // Schließung = 2*i+1
        }
        return d;
    }

    /// <summary>Gleiches Schriftsystem, Common/Inherited-Schonung der Läufe.</summary>
    private static bool IsCommonOrInherited(Script s) => s == Script.Common || s == Script.Inherited;
    /// <summary>
    /// A Common or Inherited side never splits a run, so such codepoints join whatever run they
    /// fall in.
    /// </summary>
    private static bool SameScript(Script runScript, Script s) => IsCommonOrInherited(runScript) || IsCommonOrInherited(s) || runScript == s;

    /// <summary>Greedy-Itemizer mit Klammerkeller.</summary>
    public static IReadOnlyList<ScriptRun> Itemize(IReadOnlyList<int> codepoints)
    {
        ArgumentNullException.ThrowIfNull(codepoints);
        var runs = new List<ScriptRun>();
        int n = codepoints.Count, i = 0;
        var stack = new List<(int Bracket, Script Script)>();
        while (i < n)
        {
            // Each run starts as Common, so its first codepoint always passes SameScript and j
            // advances at least once, which lets the outer loop finish.
            Script runScript = Script.Common;
            int j = i;
            while (j < n)
            {
                int cp = codepoints[j];
                Script s = ScriptTable.Of(cp);
                int pi = PairIndex.TryGetValue(cp, out int idx) ? idx : -1;
                int pop = -1;
                if (pi >= 0)
                {
                    if ((pi & 1) == 0) stack.Add((pi, runScript));
                    else
                    {
                        // The search runs from the top for the nearest matching opener; unmatched
                        // openers above it are dropped by the RemoveRange below, and a closer with
                        // no opener keeps its own script.
                        int key = pi & ~1, k = stack.Count - 1;
                        while (k >= 0 && stack[k].Bracket != key) k--;
                        if (k >= 0) { s = stack[k].Script; pop = k; }
                    }
                }
                if (!SameScript(runScript, s)) break;
                // Popping happens only after the break check, so the stack stays intact when this
                // codepoint starts the next run instead.
                if (pop >= 0) stack.RemoveRange(pop, stack.Count - pop);
                if (IsCommonOrInherited(runScript) && !IsCommonOrInherited(s))
                {
                    runScript = s;
                    // Stack entries recorded as Common take the run's new script, so an opening
                    // parenthesis followed by a letter of script S makes a later closing
                    // parenthesis resolve to S as well.
                    for (int k = 0; k < stack.Count; k++) if (IsCommonOrInherited(stack[k].Script)) stack[k] = (stack[k].Bracket, s);
                }
                j++;
            }
            // The run covers indices i through j - 1; empty input yields an empty list.
            runs.Add(new ScriptRun(i, j - i, runScript));
            i = j;
        }
        return runs;
    }
}
