namespace Wellavik.PDFTools.Ocr.Sequence
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Text;
    using Wellavik.PDFTools.Ocr.Sequence;

    /// <summary>
    /// Wortliste als Trie f&#252;r die lexikonbasierte Nachkorrektur.
    /// </summary>
    public sealed class WordDictionary
    {
        private readonly Node _root = new();

        /// <summary>
        /// F&#252;gt ein Wort ein (klein geschrieben, getrimmt).
        /// </summary>
        /// <param name="word">Wort.</param>
        public void Add(string word)
        {
            ArgumentNullException.ThrowIfNull(word);
            // Inner spaces stay part of the word. Only surrounding whitespace is removed.
            string Normalized = word.Trim().ToLowerInvariant();
            if (Normalized.Length == 0)
            { return; }
            Node CurrentNode = this._root;
            foreach (char Character in Normalized)
            {
                // Child maps are created on demand, so leaf nodes carry no dictionary.
                if (CurrentNode.Children is null)
                { CurrentNode.Children = []; }
                if (!CurrentNode.Children.TryGetValue(Character, out Node? Next))
                {
                    Next = new Node();
                    CurrentNode.Children[Character] = Next;
                }
                CurrentNode = Next;
            }
            // Adding the same word twice has no further effect.
            CurrentNode.IsWordEnd = true;
        }

        private Node? Find(string s)
        {
            Node CurrentNode = this._root;
            // The key is lowercased but not trimmed. An empty string returns the root, so
            // IsPrefix("") is true and IsWord("") is false.
            foreach (char Character in s.ToLowerInvariant())
            {
                if (CurrentNode.Children is null
                    || !CurrentNode.Children.TryGetValue(Character, out Node? Next))
                { return null; }
                CurrentNode = Next;
            }
            return CurrentNode;
        }

        /// <summary>
        /// Ist <paramref name="s"/> ein vollst&#228;ndiges Wort?
        /// </summary>
        /// <param name="s">Wort.</param>
        /// <returns><see langword="true"/>, wenn ja.</returns>
        public bool IsWord(string s)
        {
            ArgumentNullException.ThrowIfNull(s);
            Node? Node = this.Find(s);
            return Node is not null && Node.IsWordEnd;
        }

        /// <summary>
        /// Ist <paramref name="s"/> Wortanfang (Pr&#228;fix)?
        /// </summary>
        /// <param name="s">Wortpr&#228;fix.</param>
        /// <returns><see langword="true"/>, wenn ja.</returns>
        public bool IsPrefix(string s)
        {
            ArgumentNullException.ThrowIfNull(s);
            return this.Find(s) is not null;
        }

        /// <summary>
        /// Stellt einen Trie aus einer Wortfolge bereit.
        /// </summary>
        /// <param name="words">W&#246;rter.</param>
        /// <returns>Wortliste.</returns>
        public static WordDictionary FromWords(IEnumerable<string> words)
        {
            ArgumentNullException.ThrowIfNull(words);
            WordDictionary Result = new();
            foreach (string Word in words)
            { Result.Add(Word); }
            return Result;
        }

        /// <summary>
        /// Stellt eine Wortliste aus einer Hunspell-.dic-Eingabe bereit:
        /// Kopfzeile (Zeile 1 nur Ziffern) &#252;bersprungen, Tag-Spalten nach
        /// <c>'/'</c> entfernt.
        /// </summary>
        /// <param name="stream">.dic-Eingabe.</param>
        /// <returns>Wortliste.</returns>
        public static WordDictionary FromHunspellDic(Stream stream)
        {
            ArgumentNullException.ThrowIfNull(stream);
            WordDictionary Result = new();
            using StreamReader Reader = new(stream);
            bool FirstLine = true;
            string? Line;
            while ((Line = Reader.ReadLine()) is not null)
            {
                if (FirstLine)
                {
                    FirstLine = false;
                    // Only the first line is tested. A first line that is not a number is read as
                    // a word.
                    if (int.TryParse(Line.Trim(), out _))
                    { continue; }
                }
                // Flags after '/' are dropped, and blank lines are skipped.
                int Slash = Line.IndexOf('/');
                string Word = (Slash >= 0 ? Line[..Slash] : Line).Trim();
                if (Word.Length > 0)
                { Result.Add(Word); }
            }
            return Result;
        }

        /// <summary>
        /// Scorerfunktion f&#252;r die Strahlsuche: ein Buchstabe, mit dem das
        /// laufende Wort kein Pr&#228;fix der Liste mehr ist, und ein Wortende nach
        /// einem unvollst&#228;ndigen Wort kosten <paramref name="penalty"/>; sonst 0.
        /// <c>prefix</c> wird je Aufruf aus den Labels gebaut.
        /// </summary>
        /// <param name="alphabet">Alphabet.</param>
        /// <param name="penalty">Strafpunkte.</param>
        /// <returns>Scorerfunktion.</returns>
        public Func<IReadOnlyList<int>, int, double> CreateScorer(SequenceAlphabet alphabet, double penalty = 3.0)
        {
            ArgumentNullException.ThrowIfNull(alphabet);
            // Codes is copied once here, so the scorer does not clone on every call.
            int[] Codes = alphabet.Codes;
            return (IReadOnlyList<int> prefix, int next) =>
            {
                int NextCode = CodeOf(next, Codes);
                string Trailing = TrailingWord(prefix, Codes);
                // Once the trailing word has left the trie, later letters and the word end cost
                // nothing, so a bad word is charged at most once. Example: for "xq" with no "x"
                // entry, only 'x' costs the penalty.
                bool PreviousInvalid = Trailing.Length > 0 && !this.IsPrefix(Trailing);
                if (NextCode > 0 && IsLetter(NextCode))
                {
                    return PreviousInvalid || this.IsPrefix(Trailing + char.ConvertFromUtf32(NextCode))
                        ? 0.0
                        : -penalty;
                }
                // A non-letter, including blank label 0, after a valid but incomplete prefix costs
                // the penalty. After no word or a complete word it costs 0.
                return Trailing.Length == 0 || PreviousInvalid
                    ? 0.0
                    : this.IsWord(Trailing) ? 0.0 : -penalty;
            };
        }

        /// <summary>
        /// Abbildung Label zu Codepoint; au&#223;erhalb des Alphabets ergibt 0.
        /// </summary>
        /// <param name="label">Label.</param>
        /// <param name="codes">Alphabet.</param>
        /// <returns>Codepoint oder 0.</returns>
        private static int CodeOf(int label, int[] codes)
        {
            if (label < 1 || label > codes.Length)
            { return 0; }
            return codes[label - 1];
        }

        /// <summary>
        /// Buchstabe gem&#228;&#223; <see cref="Rune.IsLetter"/>.
        /// </summary>
        /// <param name="code">Codepoint.</param>
        /// <returns><see langword="true"/>, wenn ein Buchstabe.</returns>
        private static bool IsLetter(int code)
            => Rune.IsValid(code) && Rune.IsLetter(new Rune(code));

        /// <summary>
        /// Die am Ende des Pr&#228;fixes stehenden Buchstaben als Text.
        /// </summary>
        /// <param name="prefixLabels">Label-Pr&#228;fix.</param>
        /// <param name="codes">Alphabet.</param>
        /// <returns>Letztes Wort.</returns>
        private static string TrailingWord(IReadOnlyList<int> prefixLabels, int[] codes)
        {
            List<int> Reversed = [];
            for (int Index = prefixLabels.Count - 1; Index >= 0; Index--)
            {
                int Code = CodeOf(prefixLabels[Index], codes);
                // Blank, out-of-range and non-letter labels end the word, so a blank inside the
                // prefix starts a new word.
                if (Code <= 0 || !IsLetter(Code))
                { break; }
                Reversed.Add(Code);
            }
            if (Reversed.Count == 0)
            { return string.Empty; }
            Reversed.Reverse();
            StringBuilder Builder = new(Reversed.Count);
            foreach (int Code in Reversed)
            { Builder.Append(char.ConvertFromUtf32(Code)); }
            return Builder.ToString();
        }

        /// <summary>
        /// Trie-Knoten.
        /// </summary>
        private sealed class Node
        {
            public Dictionary<char, Node>? Children;
            public bool IsWordEnd;
        }
    }
}
