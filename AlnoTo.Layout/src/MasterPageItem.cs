using System;
using AlnoTo.Text;

namespace AlnoTo.Layout;

/// <summary>
/// A named background object of a <see cref="MasterPage"/>.
/// </summary>
public sealed record MasterPageItem(string Name, LayoutObject Object);
