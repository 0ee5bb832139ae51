/*
 * Declares IndicSyllabic, a byte-sized enum for a character's role in Indic syllable structure,
 * with Other as the zero value.
 */
namespace AlnoTo.Text;

/// <summary>IndicSyllabicCategory; die Rolle eines Zeichens im Silbenaufbau indischer und verwandter Schriften.</summary>
public enum IndicSyllabic : byte
{
    /// <summary>
    /// Other is 0, so a default or unset field reads as Other; later members count up by one in
    /// declaration order, so reordering them changes their stored values.
    /// </summary>
    Other = 0, Consonant, ConsonantDead, ConsonantPlaceholder, ConsonantPrecedingRepha, ConsonantSucceedingRepha,
    ConsonantSubjoined, ConsonantMedial, ConsonantFinal, ConsonantHeadLetter, ConsonantInitialPostfixed,
    ConsonantWithStacker, ConsonantPrefixed, ConsonantKiller, Vowel, VowelIndependent, VowelDependent, Virama,
    PureKiller, InvisibleStacker, Nukta, Bindu, Visarga, Avagraha, CantillationMark, GeminationMark,
    SyllableModifier, ToneMark, ToneLetter, RegisterShifter, ModifyingLetter, Number, NumberJoiner,
    BrahmiJoiningNumber, NonJoiner, Joiner,
}
