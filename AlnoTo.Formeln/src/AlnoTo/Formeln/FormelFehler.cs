namespace AlnoTo.Formeln;

/// <summary>Arten von Rechenfehlern, wie sie in Tabellenkalkulationen typisch sind.</summary>
public enum FormelFehler : byte {
    /// <summary>
    /// Value 0, so default(FormelFehler) means no error; keep it first.
    /// </summary>
    Keiner,
    Div0,
    Wert,
    Name,
    Bezug,
    NV,
    Zahl
}
