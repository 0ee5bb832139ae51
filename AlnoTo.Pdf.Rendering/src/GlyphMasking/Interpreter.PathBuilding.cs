/*
 * Holds a path under construction in user space. Each subpath keeps its start point, a growing
 * list of segments and a closed flag. Each segment stores two control points, an end point and
 * whether it is a curve, and straight segments leave the control points at zero.
 */
using System.Collections.Generic;

namespace GlyphMasking
{
    internal static partial class Interpreter
    {
        private sealed class SubpathBuilder
        {
            private readonly double startX;

            private readonly double startY;

            private readonly List<Segment> segments;

            private bool closed;

            public SubpathBuilder(double x, double y)
            {
                startX = x;
                startY = y;
                segments = new List<Segment>();
            }

            public double X => startX;

            public double Y => startY;

            public List<Segment> Segments => segments;

            public bool Closed
            {
                get => closed;
                set => closed = value;
            }
        }

        private readonly record struct Segment(double X1, double Y1, double X2, double Y2, double X, double Y, bool Curve);
    }
}
