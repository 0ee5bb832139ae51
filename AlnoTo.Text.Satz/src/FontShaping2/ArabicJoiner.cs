using AlnoTo.Text;

namespace FontShaping2;

/// <summary>
/// Works out the joining form of each codepoint of an Arabic run from its Unicode Joining_Type
/// (<see cref="JoiningTypeTable"/>). Transparent codepoints (marks) are skipped when the neighbours
/// are looked for. They and non-joining codepoints get <see cref="JoiningForm.None"/>.
/// </summary>
internal static class ArabicJoiner
{
    /// <summary>
    /// One form per codepoint, in the order of <paramref name="codepoints"/>. Two neighbours join
    /// when the first joins towards the following one (dual, left joining or join causing) and the
    /// second towards the preceding one (dual, right joining or join causing).
    /// </summary>
    public static JoiningForm[] Join(IReadOnlyList<int> codepoints)
    {
        int            count  = codepoints.Count;
        JoiningType[]  types  = new JoiningType[count];
        JoiningForm[]  forms  = new JoiningForm[count];

        for (int i = 0; i < count; i++)
            types[i] = JoiningTypeTable.Of(codepoints[i]);

        for (int i = 0; i < count; i++)
        {
            if (types[i] is JoiningType.NonJoining or JoiningType.Transparent)
                continue;

            int previous = i - 1;
            while (previous >= 0 && types[previous] == JoiningType.Transparent)
                previous--;

            int next = i + 1;
            while (next < count && types[next] == JoiningType.Transparent)
                next++;

            bool joinsPrevious = previous >= 0 && JoinsFollowing(types[previous]) && JoinsPreceding(types[i]);
            bool joinsNext     = next < count && JoinsFollowing(types[i]) && JoinsPreceding(types[next]);

            forms[i] = (joinsPrevious, joinsNext) switch
                       {
                          (true, true)   => JoiningForm.Medial,
                          (true, false)  => JoiningForm.Final,
                          (false, true)  => JoiningForm.Initial,
                          _              => JoiningForm.Isolated
                       };
        }

        return forms;
    }

    private static bool JoinsFollowing(JoiningType type) => type is JoiningType.DualJoining or JoiningType.LeftJoining or JoiningType.JoinCausing;

    private static bool JoinsPreceding(JoiningType type) => type is JoiningType.DualJoining or JoiningType.RightJoining or JoiningType.JoinCausing;
}
