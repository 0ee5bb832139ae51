using System.Collections.Generic;

namespace AlnoTo.Barcode
{
    /// <summary>
    /// Lineares Barcode-Symbol: die Strichfolge links nach rechts.
    /// </summary>
    public sealed class LinearBarcodeSymbol
    {
        private readonly bool[] _modules;

        /// <summary>
        /// The arrays are kept as passed and not copied, so callers must not change them
        /// afterwards. Encoders pass one ExtendedBars flag per module.
        /// </summary>
        internal LinearBarcodeSymbol(bool[] modules, bool[] extendedBars, int quietZoneLeftModules,
            int quietZoneRightModules, string text, string encodedCharacters,
            IReadOnlyList<BarcodeTextSegment> caption)
        {
            _modules = modules;
            ExtendedBars = extendedBars;
            QuietZoneLeftModules = quietZoneLeftModules;
            QuietZoneRightModules = quietZoneRightModules;
            Text = text;
            EncodedCharacters = encodedCharacters;
            Caption = caption;
        }

        /// <summary>Strichfolge links nach rechts, ohne Ruhezonen.</summary>
        public IReadOnlyList<bool> Modules => _modules;

        /// <summary>Markierung verlaengerter Balken je Modul.</summary>
        public IReadOnlyList<bool> ExtendedBars { get; }

        /// <summary>Ruhezone links in Modulen.</summary>
        public int QuietZoneLeftModules { get; }

        /// <summary>Ruhezone rechts in Modulen.</summary>
        public int QuietZoneRightModules { get; }

        /// <summary>Eingegebene Daten.</summary>
        public string Text { get; }

        /// <summary>Codierte Zeichenfolge.</summary>
        public string EncodedCharacters { get; }

        /// <summary>Beschriftung mit Lage.</summary>
        public IReadOnlyList<BarcodeTextSegment> Caption { get; }

        /// <summary>Breite des Symbols in Modulen, ohne Ruhezonen.</summary>
        public int WidthInModules => _modules.Length;
    }
}
