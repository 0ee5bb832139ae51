/*
 * Enumerates document structure tags: grouping, headings H1 to H9, tables, lists, links, notes and
 * contents entries.
 */
using System;
using AlnoTo.Grafik;

namespace AlnoTo.Layout;

public enum StructureTag
{
    Document, Part, Sect,
    H1, H2, H3, H4, H5, H6, H7, H8, H9,
    P, Figure,
    Table, TR, THead, TBody, TFoot, TH, TD,
    Caption, Span, Link, L, LI, Lbl, LBody,
    Formula, Form,
    TOC, TOCI, Note,
}
