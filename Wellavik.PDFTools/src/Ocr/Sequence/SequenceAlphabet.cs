namespace Wellavik.PDFTools.Ocr.Sequence
{
    using System;
    using System.Collections.Generic;
    using System.Text;
    using Wellavik.PDFTools.Ocr.Recognition;

    /// <summary>
    /// CTC-Label-Zeichen-Abbildung mit Klasse 0 = "kein Zeichen" (CTC-blank).
    /// Alphabet-Klasse <c>c + 1</c> f&#252;r den <c>c</c>-ten Codepoint.
    /// </summary>
    public sealed class SequenceAlphabet
    {
        private readonly int[] _codes;
        private readonly Dictionary<int, int> _codeToClass;

        /// <summary>
        /// Legt das Alphabet aus einer Codepointliste an.
        /// </summary>
        /// <param name="codes">Codepoints in Alphabetsordnung.</param>
        /// <exception cref="ArgumentException">Leeres Alphabet.</exception>
        public SequenceAlphabet(int[] codes)
        {
            ArgumentNullException.ThrowIfNull(codes);
            if (codes.Length == 0)
            { throw new ArgumentException("Das Alphabet darf nicht leer sein.", nameof(codes)); }
            // The clone keeps later changes to the caller's array out of the mapping.
            this._codes = (int[])codes.Clone();
            this._codeToClass = [];
            for (int Index = 0; Index < this._codes.Length; Index++)
            { this._codeToClass[this._codes[Index]] = Index + 1; }
        }

        /// <summary>
        /// Anzahl der Klassen inklusive CTC-blank: Codes + 1.
        /// </summary>
        public int ClassCount
            => this._codes.Length + 1;

        /// <summary>
        /// Die Zeichenliste in Alphabetsordnung.
        /// </summary>
        public int[] Codes
            => (int[])this._codes.Clone();

        /// <summary>
        /// Text in Labels abbilden; Zeichen au&#223;erhalb des Alphabets entfallen.
        /// </summary>
        /// <param name="text">Zu klassifizierender Text.</param>
        /// <returns>Labels in 1..N.</returns>
        public int[] ToLabels(string text)
        {
            ArgumentNullException.ThrowIfNull(text);
            List<int> Result = [];
            foreach (Rune Rune in text.EnumerateRunes())
            {
                // Code points outside the alphabet are dropped silently, so the labels can be
                // shorter than the text.
                if (this._codeToClass.TryGetValue(Rune.Value, out int Class))
                { Result.Add(Class); }
            }
            return [.. Result];
        }

        /// <summary>
        /// Labels zur&#252;ck in Text mit <see cref="OcrHomoglyphs.Unify"/>.
        /// </summary>
        /// <param name="labels">Klassen; 0 (blank) wird &#252;bersprungen.</param>
        /// <returns>Dekodierter Text.</returns>
        public string FromLabels(int[] labels)
        {
            ArgumentNullException.ThrowIfNull(labels);
            StringBuilder Builder = new();
            foreach (int Label in labels)
            {
                // Blank (0) and out-of-range labels are skipped. Repeated labels are not merged,
                // so they yield repeated characters.
                if (Label < 1 || Label > this._codes.Length)
                { continue; }
                Builder.Append(char.ConvertFromUtf32(this._codes[Label - 1]));
            }
            // Unify runs after decoding, so the text can contain characters outside Codes.
            return OcrHomoglyphs.Unify(Builder.ToString());
        }
    }
}
