namespace AlnoTo.Text;

/// <summary>Unicode-Joining_Type (nicht-verbindend, rechts, links, dual, verbindungsbewirkend, transparent).</summary>
public enum JoiningType : byte
{
    /// <summary>
    /// NonJoining is 0, so a default value means the character does not join.
    /// </summary>
    NonJoining = 0, RightJoining, LeftJoining, DualJoining, JoinCausing, Transparent,
}
