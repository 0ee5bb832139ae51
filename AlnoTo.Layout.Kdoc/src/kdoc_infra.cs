/*
 * Declares the data shapes for page layout: a record describing a named layer with visibility,
 * print and lock flags and an optional parent name, and a mutable region holding geometry, column
 * settings and the objects placed in it.
 */
using System.Collections.Generic;

namespace AlnoTo.Layout.Kdoc
{
    /// <summary>
    /// 한 페이지 레이아웃을 구성하는 객체 합성 단위.
    /// </summary>
    public sealed record KdocLayer(
        string Name,
        bool Visible,
        bool Printable = true,
        bool Locked = false,
        string? ParentName = null);

    /// <summary>
    /// 한 장 삽입은 ColumnCount=1(기본), n단 레이아웃은 ColumnCount=n 으로 통일한다.
    /// </summary>
    public sealed class KdocFlowRegion
    {
        public PageSize PageSize { get; set; } = PageSize.A4;
        public double X { get; set; }
        public double Y { get; set; }
        public double Width { get; set; }
        public double Height { get; set; }
        public int ColumnCount { get; set; } = 1;
        public double Gutter { get; set; } = 12.0;
        public ColumnFill Fill { get; set; } = ColumnFill.Balance;
        /// <summary>
        /// Nullable, so an unset value is distinguishable from any page number.
        /// </summary>
        public int? InsertBeforePage { get; set; }
        public double Spacing { get; set; }
        public bool MirrorOnEvenPages { get; set; }
        public bool PageFootnotes { get; set; }
        /// <summary>
        /// The list is created with the region and has no setter, so callers fill it in place
        /// rather than replacing it.
        /// </summary>
        public List<KdocObject> Objects { get; } = new();
    }
}
