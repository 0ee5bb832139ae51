namespace AlnoTo.Text;

/// <summary>Die vier positionsabhaengigen Verbindungsformen (isoliert / Initial / Medial / Final).</summary>
public enum JoiningForm : byte
{
    /// <summary>
    /// None is 0 and differs from Isolated, which is an actual joining form.
    /// </summary>
    None = 0, Isolated, Initial, Medial, Final,
}
