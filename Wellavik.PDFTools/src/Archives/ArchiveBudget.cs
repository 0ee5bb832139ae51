namespace Wellavik.PDFTools.Archives;

/// <summary>
/// Budget, das die Entpackroutinen vor dem Anfordern von Speicher befragen. Gefaesse aus dem Internet entpacken
/// sich bekanntlich in etwas viel Groesseres: 42 KiB stand schon einmal fuer 4,3 GiB. Also gibt es Deckel,
/// und wer sie anheben will, muss es sagen.
/// </summary>
public sealed class ArchiveBudget
{
    /// <summary>Deckel, mit dem Aufrufen gearbeitet wird, die nicht von sich aus einen mitbringen.</summary>
    public static ArchiveBudget Standard { get; } =
        new(1024L * 1024 * 1024, 4L * 1024 * 1024 * 1024, 1000, 8L * 1024 * 1024);
        
    /// <summary>Grenze fuer vertraute Gefaesse, die man selbst gebaut hat.</summary>
    public static ArchiveBudget Unbegrenzt { get; } =
        new(long.MaxValue, long.MaxValue, int.MaxValue, long.MaxValue);

    /// <param name="maxAusgabeJeEintrag">Obergrenze in Byte, die ein einzelner Eintrag aufblaehen darf.</param>
    /// <param name="maxAusgabeGesamt">Obergrenze in Byte, die auf alle Eintraege zusammen kommen darf.</param>
    /// <param name="maxVerhaeltnis">Wievielfaches seiner Eingabe einem Eintrag hoechstens zugetraut wird.</param>
    /// <param name="verhaeltnisFreibetrag">Bis zu dieser Groesse gilt das Verhaeltnis nichts, ein winziger Eintrag bringt keinen Anspruch auf Verhaeltnis.</param>
    public ArchiveBudget(long maxAusgabeJeEintrag, long maxAusgabeGesamt, int maxVerhaeltnis,
        long verhaeltnisFreibetrag)
    {
        // Rules: the per-entry cap and the ratio are at least 1, the allowance is not negative,
        // and the total cap is never below the per-entry cap.
        ArgumentOutOfRangeException.ThrowIfLessThan(maxAusgabeJeEintrag, 1);
        ArgumentOutOfRangeException.ThrowIfLessThan(maxVerhaeltnis, 1);
        ArgumentOutOfRangeException.ThrowIfNegative(verhaeltnisFreibetrag);
        ArgumentOutOfRangeException.ThrowIfLessThan(maxAusgabeGesamt, maxAusgabeJeEintrag);

        MaxAusgabeJeEintrag = maxAusgabeJeEintrag;
        MaxAusgabeGesamt = maxAusgabeGesamt;
        MaxVerhaeltnis = maxVerhaeltnis;
        VerhaeltnisFreibetrag = verhaeltnisFreibetrag;
    }

    /// <summary>Obergrenze in Byte, die ein einzelner Eintrag aufblaehen darf.</summary>
    public long MaxAusgabeJeEintrag { get; }

    /// <summary>Obergrenze in Byte, die auf alle Eintraege zusammen kommen darf.</summary>
    public long MaxAusgabeGesamt { get; }

    /// <summary>Wievielfaches seiner Eingabe einem Eintrag hoechstens zugetraut wird.</summary>
    public int MaxVerhaeltnis { get; }

    /// <summary>Bis zu dieser Groesse gilt das Verhaeltnis nichts, ein winziger Eintrag bringt keinen Anspruch auf Verhaeltnis.</summary>
    public long VerhaeltnisFreibetrag { get; }

    /// <summary>Wie viel Ausgabe zu einer Eingabe dieser Groesse hoechstens zugelassen ist.</summary>
    public long Deckel(long eingabeBytes)
    {
        // A negative input size counts as 0, which gives the allowance, still limited by the
        // per-entry cap.
        if (eingabeBytes < 0) eingabeBytes = 0;

        // The input is compared with the quotient instead of being multiplied, so eingabeBytes *
        // MaxVerhaeltnis never overflows long. Any input above the quotient would exceed the
        // per-entry cap anyway. With Standard, 2 MiB is above 1 GiB / 1000 and gives 1 GiB, while
        // 1 MiB gives 1000 MiB.
        long ausVerhaeltnis = eingabeBytes > MaxAusgabeJeEintrag / MaxVerhaeltnis
            ? MaxAusgabeJeEintrag
            : eingabeBytes * MaxVerhaeltnis;

        // The allowance lifts small inputs. With Standard, 4 KiB of input would allow only 4000
        // KiB by ratio but gets 8 MiB. The per-entry cap still bounds the result.
        long verhaeltnis = Math.Max(VerhaeltnisFreibetrag, ausVerhaeltnis);
        return Math.Min(MaxAusgabeJeEintrag, verhaeltnis);
    }

    /// <summary>Prueft ein Aufblaehen, ohne zu werfen.</summary>
    public bool Erlaubt(long eingabeBytes, long ausgabeBytes) => ausgabeBytes <= Deckel(eingabeBytes);

    /// <summary>Prueft ein Aufblaehen und wirft, wenn das Budget gerissen wuerde.</summary>
    public void Pruefe(string wer, long eingabe, long ausgabe)
    {
        // Output exactly at the cap is allowed.
        if (Erlaubt(eingabe, ausgabe)) return;
        throw new InvalidDataException(
            $"'{wer}' blaeht {eingabe} Eingabebytes auf {ausgabe} Ausgabebytes auf und reisst damit " +
            $"das Budget von {Deckel(eingabe)} Bytes (hoechstens {MaxVerhaeltnis}-fach, absolut {MaxAusgabeJeEintrag} Bytes). " +
            $"Wer das wirklich auspacken will, uebergibt ein eigenes {nameof(ArchiveBudget)} oder {nameof(ArchiveBudget)}.{nameof(Unbegrenzt)}.");
    }

    /// <summary>Prueft den Stand der Gesamtausgabe.</summary>
    public void PruefeGesamt(long ausgabeGesamt)
    {
        // A total exactly at MaxAusgabeGesamt is allowed; this is checked separately from the
        // per-entry cap.
        if (ausgabeGesamt <= MaxAusgabeGesamt) return;
        throw new InvalidDataException(
            $"Das Archiv packt sich insgesamt auf mehr als {MaxAusgabeGesamt} Bytes aus (bisher {ausgabeGesamt}) und " +
            $"reisst damit das Budget. Wer das wirklich auspacken will, uebergibt ein eigenes {nameof(ArchiveBudget)} " +
            $"oder {nameof(ArchiveBudget)}.{nameof(Unbegrenzt)}.");
    }

    /// <summary>
    /// Deckel als Groesse, mit der die Codecs an ihren Beistell-Puffern arbeiten: ein Byte mehr als erlaubt, damit
    /// ein Ueberschreiten erkennbar wird; nahe an <see cref="int.MaxValue"/> bleibt er dort stehen.
    /// </summary>
    internal int CodecDeckel(long eingabeBytes)
    {
        long deckel = Deckel(eingabeBytes);
        // The cap is raised by one byte so that a codec which fills the buffer shows the overflow.
        // Casting and adding one near int.MaxValue would overflow, so the value stays at
        // int.MaxValue. Example with Standard: 1 MiB of input gives 1,048,576,001.
        return deckel >= int.MaxValue - 1 ? int.MaxValue : (int)deckel + 1;
    }
}
