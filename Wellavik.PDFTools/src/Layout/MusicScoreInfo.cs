using System;
using System.Collections.Generic;
using Wellavik.PDFTools.Music;

namespace Wellavik.PDFTools.Layout
{
    /// <summary>
    /// The printed information of a score — its title block, part names and
    /// groups — placed by the document around the music.
    /// </summary>
    public sealed class MusicScoreInfo
    {
        /// <summary>
        /// Creates the printed information of a score.
        /// </summary>
        public MusicScoreInfo(Score score)
        {
            // Only the constructor checks for null. IsEmpty reads Score.Parts and all six text
            // fields, and counts the score as empty only when there are no parts and all six
            // fields have length 0. The sizes start at 0, MeasureNumberInterval at 5, and
            // DrawTitle and DrawPartNames at true.
            ArgumentNullException.ThrowIfNull(score);
            Score = score;
        }

        /// <summary>
        /// The score whose information is printed.
        /// </summary>
        public Score Score { get; set; }

        /// <summary>
        /// The page width the music is set in, in points.
        /// </summary>
        public double PageWidthPoints { get; set; }

        /// <summary>
        /// The page height in points, in which the engraving breaks into pages.
        /// </summary>
        public double PageHeightPoints { get; set; }

        /// <summary>
        /// The left margin the staves are drawn in from, in points.
        /// </summary>
        public double MarginPoints { get; set; }

        /// <summary>
        /// The staff space in points, which sizes the text to the music.
        /// </summary>
        public double StaffSpacePoints { get; set; }

        /// <summary>
        /// How the bar numbers are shown.
        /// </summary>
        public MeasureNumberMode MeasureNumbers { get; set; }

        /// <summary>
        /// Whether to print the title, composer credits and dedication at the
        /// top of the first page.
        /// </summary>
        public bool DrawTitle { get; set; } = true;

        /// <summary>
        /// Whether to print the parts' long names at their left, next to their
        /// first system.
        /// </summary>
        public bool DrawPartNames { get; set; } = true;

        /// <summary>
        /// Which staff indices belong together, with the brace to draw left of
        /// and the barline through.
        /// </summary>
        public IReadOnlyList<PartGroup> Groups { get; set; } = Array.Empty<PartGroup>();

        /// <summary>
        /// The interval, in bars, between printed bar numbers.
        /// </summary>
        public int MeasureNumberInterval { get; set; } = 5;

        /// <summary>
        /// Whether the score has no parts and no printable text.
        /// </summary>
        public bool IsEmpty => Score.Parts.Count == 0
                               && Score.Title.Length == 0
                               && Score.Composer.Length == 0
                               && Score.Lyricist.Length == 0
                               && Score.Arranger.Length == 0
                               && Score.Copyright.Length == 0
                               && Score.Dedication.Length == 0;
    }
}
