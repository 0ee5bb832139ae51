using System;
using System.Collections.Generic;

namespace AlnoTo.Layout
{
    /// <summary>
    /// Einfacher Spaltenrahmen: Inhalt wird in gleich breite Spalten verteilt. Umbruch erst
    /// an natürlichen Blockgrenzen: die Spaltenmasse werden aus dem Flusslayout abgeschätzt,
    /// dann lagert der Maler die Kinder absolut je Spalte.
    /// </summary>
    public sealed class ColumnsFrame : LayoutObject
    {
        private readonly double _gap;
        private readonly List<LayoutObject> _children = new();
        private double _columnWidth;

        /// <summary>Je Kind: Spaltenindex und Oberkante im Spaltenfluss (aus Layout()).</summary>
        private (int Column, double Top, double Height)[] _placement = Array.Empty<(int, double, double)>();

        /// <param name="count">Anzahl Spalten (≥ 1; sonst auf 1 gestutzt).</param>
        /// <param name="gap">Lichte Breite zwischen den Spalten (≥ 0; sonst auf 0 gestutzt).</param>
        public ColumnsFrame(int count, double gap)
        {
            Count = Math.Max(1, count);
            _gap = Math.Max(0.0, gap);
        }

        public int Count { get; }
        public double Gap => _gap;
        public override IEnumerable<LayoutObject> Children => _children;

        /// <summary>Fügt einen kindlichen Rahmen hinzu und liefert den Rahmen für Fluent-Setup.</summary>
        /// <param name="child">Kind, der in eine Spalte verteilt wird; darf kein null sein.</param>
        /// <returns>Dieser Rahmen.</returns>
        public ColumnsFrame Add(LayoutObject child)
        {
            ArgumentNullException.ThrowIfNull(child);
            _children.Add(child);
            return this;
        }

        /// <summary>Klont Rahmen und Kinder.</summary>
        /// <returns>Neuer Spaltenrahmen mit geklonten Kindern.</returns>
        public override LayoutObject Clone()
        {
            // Placement and column width are not carried over, so the clone needs its own Layout
            // before Draw.
            var n = new ColumnsFrame(Count, _gap) { X = X, Y = Y, FrameName = FrameName };
            foreach (var ch in _children) n._children.Add(ch.Clone());
            return n;
        }

        /// <summary>
        /// Verteilt die Kinder auf gleich breite Spalten; der Umbruch erfolgt an natürlichen
        /// Grenzen (Spalte voll, wenn der nächste Kindrahmen zur Hälfte über die Zielhöhe ragt).
        /// </summary>
        /// <param name="available">Verfügbare Gesamtbreite; nicht-finite gilt als 0.</param>
        /// <returns>Resultat mit der höchsten Spaltenhöhe als Bedarf.</returns>
        public override LayoutResult Layout(Size available)
        {
            double availW = double.IsFinite(available.Width) ? Math.Max(0, available.Width) : 0;
            // Gaps come off the width first: 300 wide, 3 columns and gap 15 give (300 - 30) / 3 =
            // 90. The floor of 1 keeps the width positive when the gaps exceed the space.
            _columnWidth = Math.Max(1, (availW - (Count - 1) * _gap) / Count);

            // Vorwärtsscan: je Kind die natürliche Höhe an Spaltenbreite.
            var heights = new double[_children.Count];
            for (int i = 0; i < _children.Count; i++)
            {
                _children[i].X = 0; _children[i].Y = 0;
                // Infinite height measures the natural height. The second call then lays the child
                // out again at exactly that height.
                var r = _children[i].Layout(new Size(_columnWidth, double.PositiveInfinity));
                heights[i] = r.NeededSize.Height;
                _children[i].Layout(new Size(_columnWidth, heights[i])); // endgültige Mindesthöhe
            }
            // Gesamthöhe und Ziel je Spalte (gleich verteilen).
            double total = 0; foreach (double h in heights) total += h;
            // This is the equal share per column: heights 40, 60, 50, 50 in 2 columns give a
            // target of 100.
            double target = total / Count;

            _placement = new (int, double, double)[_children.Count];
            var columnHeights = new double[Count];
            int col = 0;
            double used = 0;
            // A child opens the next column once its midpoint would pass the target. With target
            // 100, 40 and then 60 stay (40 + 30 ≤ 100), but 50 moves on (100 + 25 > 100). An empty
            // column always takes the child, and the last column takes all the rest, so it may
            // exceed the target.
            for (int i = 0; i < _children.Count; i++)
            {
                // Spalte voll? nur wenn sie nicht leer ist und nicht die letzte.
                if (col < Count - 1 && used > 0 && used + heights[i] / 2 > target)
                { col++; used = 0; }
                _placement[i] = (col, used, heights[i]);
                used += heights[i];
                columnHeights[col] = used;
            }
            double frameH = 0;
            foreach (double h in columnHeights) if (h > frameH) frameH = h;
            // Width is the full available width and height is the tallest column.
            var size = new Size(availW, frameH);
            FrameSize = size;
            return new LayoutResult(size, size);
        }

        /// <summary>
        /// Malt die Kinder, verschoben in die Spaltenfluss-Koordinaten.
        /// </summary>
        /// <param name="canvas">Ziel-Zeichenfläche; null ist ein Programmierfehler.</param>
        /// <param name="originX">Linke Eltern-Absolutposition.</param>
        /// <param name="originY">Untere Eltern-Absolutposition.</param>
        public override void Draw(IZeichenflaeche canvas, double originX, double originY)
        {
            ArgumentNullException.ThrowIfNull(canvas);
            double absX = originX + X, absY = originY + Y;
            // No children, or only zero-height ones, means nothing is drawn.
            if (!double.IsFinite(absX) || !double.IsFinite(absY) || FrameSize.Height <= 0) return;
            // Spaltenfluss: die Kinder werden von der Rahmenoberkante flussabwärts platziert.
            double topEdge = absY + FrameSize.Height;
            for (int i = 0; i < _children.Count; i++)
            {
                // Indexed per child, so Layout must run after the last Add and before Draw.
                var p = _placement[i];
                // Children get absolute positions written into X and Y and are drawn from origin
                // 0,0. This replaces whatever X and Y they had.
                _children[i].X = absX + p.Column * (_columnWidth + _gap);
                // Y grows upward: with frame height 100 at absY 0, a child with Top 40 and Height
                // 60 gets Y 0.
                _children[i].Y = topEdge - p.Top - p.Height;
                _children[i].Draw(canvas, 0, 0);
            }
        }
    }
}
