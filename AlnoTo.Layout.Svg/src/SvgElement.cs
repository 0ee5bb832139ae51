using AlnoTo.Html.Css;

namespace AlnoTo.Layout.Svg;

/// <summary>A node of an SVG markup tree: an element (<see cref="Name"/>) with its raw
/// attributes (<see cref="Attributes"/>), or a text node (<see cref="TextNodeName"/>)
/// with its text.</summary>
/// <remarks>The tree keeps attribute values and text verbatim.</remarks>
public sealed class SvgElement : ICssElement
{
	/// <summary>
	/// The list is cached on first read, so a later change to the class attribute does not show in
	/// Classes.
	/// </summary>
	private IReadOnlyList<string>? classes;
	/// <summary>Name used for a text node.</summary>
	public const string TextNodeName = "#text";
	private readonly System.Text.StringBuilder raw = new();
	/// <param name="name">Element local name, or <see cref="TextNodeName"/>.</param>
	public SvgElement(string name)
	{
		Name = name;
	}
	/// <summary>The character data appended so far, untrimmed.</summary>
	public string RawText => raw.ToString();
	/// <summary>Element local name (<c>svg</c>, <c>g</c>, <c>path</c>, ...), or
	/// <see cref="TextNodeName"/> for a text node.</summary>
	public string Name { get; }
	/// <summary>Raw attribute values by attribute name, compared ordinally.</summary>
	public Dictionary<string, string> Attributes { get; } = new(StringComparer.Ordinal);
	/// <summary>Direct child nodes in document order (text nodes included).</summary>
	public List<SvgElement> Children { get; } = [];
	/// <summary>The parent node, or <see langword="null"/> for the root; set by
	/// <see cref="AddChild"/>.</summary>
	public SvgElement? Parent { get; private set; }
	/// <summary><see cref="RawText"/> with leading and trailing whitespace removed.</summary>
	public string Text => raw.ToString().Trim();
	string ICssElement.LocalName => Name;
	string? ICssElement.Id => Attribute("id");
	IReadOnlyList<string> ICssElement.Classes => Classes;
	ICssElement? ICssElement.CssParent => Parent;
	ICssElement? ICssElement.CssPreviousSibling
	{
		get
		{
			if (Parent == null)
			{
				return null;
			}
			// Siblings come from the parent's children, skipping text nodes, so only elements are
			// seen as the previous or next sibling by style matching.
			var i = Parent.Children.IndexOf(this) - 1;
			while (i >= 0 && Parent.Children[i].Name == TextNodeName)
			{
				i--;
			}
			return i >= 0 ? Parent.Children[i] : null;
		}
	}
	ICssElement? ICssElement.CssNextSibling
	{
		get
		{
			if (Parent == null)
			{
				return null;
			}
			var i = Parent.Children.IndexOf(this);
			// If the parent's list no longer holds this node, IndexOf gives -1 and null is
			// returned.
			var j = i + 1;
			while (i >= 0 && j < Parent.Children.Count && Parent.Children[j].Name == TextNodeName)
			{
				j++;
			}
			return i >= 0 && j < Parent.Children.Count ? Parent.Children[j] : null;
		}
	}
	string? ICssElement.GetAttribute(string name)
	{
		return Attribute(name);
	}
	/// <summary>Whitespace-separated tokens of the <c>class</c> attribute; empty when the
	/// attribute is missing or empty.</summary>
	public IReadOnlyList<string> Classes => classes ??= Attribute("class") is { Length: > 0 } c ? c.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries) : [];
	/// <summary>Raw value of attribute <paramref name="name"/> within <see cref="Attributes"/>,
	/// or <see langword="null"/> when it is not set on this element.</summary>
	public string? Attribute(string name)
	{
		// Null marks an unset attribute, as distinct from one set to an empty value.
		return Attributes.TryGetValue(name, out var value) ? value : null;
	}
	/// <summary>Adds <paramref name="child"/> as the last child and sets its <see cref="Parent"/>.</summary>
	/// <param name="child">The node to append; must not be <see langword="null"/>.</param>
	public void AddChild(SvgElement child)
	{
		ArgumentNullException.ThrowIfNull(child);
		// Parent is set before the node is appended. The child is not removed from any earlier
		// parent's list.
		child.Parent = this;
		Children.Add(child);
	}
	/// <param name="value">Text to append to <see cref="RawText"/>.</param>
	public void AppendText(string value)
	{
		raw.Append(value);
	}
}
