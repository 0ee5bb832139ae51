/*
 * HtmlNode is one mutable node of an HTML tree: an element, a text node or a comment. The mutation
 * methods keep each child's Parent link in step with the parent's child list. Attributes sit in an
 * ordinal dictionary, and the split class list is cached until SetAttribute or RemoveAttribute
 * touches "class". Through ICssElement, selector code walks element-only parent and sibling links.
 * Text extraction, traversal and ElementPath all read the same child lists.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using App.Strings;
using AlnoTo.Html.Css;

namespace AlnoTo.Html;

/// <summary>
/// A node of the HTML DOM.
/// </summary>
public sealed class HtmlNode : ICssElement
{
    /// <summary>
    /// Shared empty array used as the class list when "class" is missing or empty, so the cache is
    /// still filled after the first read.
    /// </summary>
    private static readonly string[] s_emptyStrings = Array.Empty<string>();

    /// <summary>The cached, normalized class list; invalidated whenever the "class" attribute changes.</summary>
    private string[] _classList;
    /// <summary>
    /// Every node in this list should have Parent set to this node; the methods below set it when
    /// adding and clear it when removing.
    /// </summary>
    private readonly List<HtmlNode> _children = new();
    private readonly HtmlNodeKind _kind;
    private readonly string _name;
    private readonly string _text;
    private readonly Dictionary<string, string> _attributes = new(StringComparer.Ordinal);

    public HtmlNode(HtmlNodeKind kind, string name = "", string text = "")
    {
        _kind = kind;
        _name = name;
        _text = text;
    }

    public HtmlNodeKind Kind => _kind;
    /// <summary>Tag name; empty for text nodes.</summary>
    public string Name => _name;
    /// <summary>The text of a text node; empty for elements.</summary>
    public string Text => _text;
    public Dictionary<string, string> Attributes => _attributes;
    public IReadOnlyList<HtmlNode> Children => _children;
    public HtmlNode Parent { get; private set; }

    public void AddChild(HtmlNode child)
    {
        ArgumentNullException.ThrowIfNull(child);
        // Parent is set before the append; any earlier parent's list is left as it was.
        child.Parent = this;
        _children.Add(child);
    }

    /// <summary>Inserts a new child immediately before an attached reference child.</summary>
    public void InsertChildBefore(HtmlNode child, HtmlNode reference)
    {
        ArgumentNullException.ThrowIfNull(child);
        ArgumentNullException.ThrowIfNull(reference);

        int index = _children.IndexOf(reference);

        child.Parent = this;

        // A reference that is not a child of this node gives index -1, and the new child is
        // appended at the end instead.
        if (index < 0)
        {
            _children.Add(child);
            return;
        }

        _children.Insert(index, child);
    }

    public void RemoveChild(HtmlNode child)
    {
        ArgumentNullException.ThrowIfNull(child);

        // Parent is cleared only when the child was actually in this list, so removing a stranger
        // leaves its Parent untouched.
        if (_children.Remove(child))
        {
            child.Parent = null;
        }
    }

    public int IndexOfChild(HtmlNode child) => _children.IndexOf(child);

    public void InsertChildAt(HtmlNode child, int index)
    {
        ArgumentNullException.ThrowIfNull(child);

        // Detaching first means that when the child already belongs here, the count shrinks before
        // clamping; e.g. index 10 with 3 children clamps to 3 and appends.
        child.Parent?.RemoveChild(child);
        child.Parent = this;
        _children.Insert(Math.Clamp(index, 0, _children.Count), child);
    }

    public string? Attribute(string name)
        => _attributes.TryGetValue(name, out string value) ? value : null;

    public void SetAttribute(string name, string value)
    {
        // A null value is stored as an empty string, so Attribute returns null only for a missing
        // name.
        _attributes[name] = value ?? string.Empty;

        if (string.Equals(name, "class", StringComparison.Ordinal))
        {
            // Dropping the cache makes the next Classes read split the new value again.
            _classList = null;
        }
    }

    public void RemoveAttribute(string name)
    {
        _attributes.Remove(name);

        if (string.Equals(name, "class", StringComparison.Ordinal))
        {
            _classList = null;
        }
    }

    public void ReplaceChildrenWithText(string text)
    {
        // Each old child loses its Parent link before the list is cleared.
        foreach (HtmlNode child in _children.ToArray())
        {
            child.Parent = null;
        }

        _children.Clear();

        // A null or empty text leaves the node with no children at all.
        if (!string.IsNullOrEmpty(text))
        {
            AddChild(new HtmlNode(HtmlNodeKind.Text, string.Empty, text));
        }
    }

    // ICssElement surface.
    string ICssElement.LocalName => Name;
    string? ICssElement.Id => Attribute("id");
    IReadOnlyList<string> ICssElement.Classes => Classes;

    /// <summary>
    /// Any parent that is not an element yields null, so ancestor matching stops at the first
    /// non-element.
    /// </summary>
    ICssElement ICssElement.CssParent => Parent is { Kind: HtmlNodeKind.Element } ? Parent : null;

    ICssElement ICssElement.CssPreviousSibling
    {
        get
        {
            if (Parent == null)
            {
                return null;
            }

            List<HtmlNode> siblings = Parent._children;

            // Text and comment siblings are skipped; a node not found in its parent's list starts
            // at -2 and returns null.
            for (int i = siblings.IndexOf(this) - 1; i >= 0; i--)
            {
                if (siblings[i].Kind == HtmlNodeKind.Element)
                {
                    return siblings[i];
                }
            }

            return null;
        }
    }

    ICssElement ICssElement.CssNextSibling
    {
        get
        {
            if (Parent == null)
            {
                return null;
            }

            List<HtmlNode> siblings = Parent._children;

            // Scans forward from just after this node and returns the first element, skipping text
            // and comments.
            for (int i = siblings.IndexOf(this) + 1; i < siblings.Count; i++)
            {
                if (siblings[i].Kind == HtmlNodeKind.Element)
                {
                    return siblings[i];
                }
            }

            return null;
        }
    }

    string ICssElement.GetAttribute(string name) => Attribute(name);

    /// <summary>The whitespace-split class list; empty when there is no class attribute.</summary>
    public IReadOnlyList<string> Classes =>
        _classList ??= Attribute("class") is { Length: > 0 } value ? value.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries) : s_emptyStrings;

    /// <summary>
    /// Concatenates the rendered text beneath this node, dropping markup, HTML comments and the content of
    /// invisible elements.
    /// </summary>
    public string CollectText()
    {
        StringBuilder builder = new();
        AppendText(this, builder);
        return builder.ToString();
    }

    /// <summary>
    /// Concatenates the literal text of every text node at or below this node.
    /// </summary>
    public string CollectTextRaw()
    {
        StringBuilder builder = new();

        // Unlike CollectText, this also keeps text under comments and invisible elements.
        foreach (HtmlNode descendant in Descendants())
        {
            if (descendant.Kind == HtmlNodeKind.Text)
            {
                builder.Append(descendant.Text);
            }
        }

        return builder.ToString();
    }

    /// <summary>Descendants in document order (depth-first, parent before its children), including this node.</summary>
    public IEnumerable<HtmlNode> Descendants()
    {
        Stack<HtmlNode> stack = new();
        stack.Push(this);

        while (stack.Count > 0)
        {
            HtmlNode node = stack.Pop();
            yield return node;

            // Children are pushed last to first so the first child pops first; with children A and
            // B, all of A's subtree is yielded before B.
            for (int i = node._children.Count - 1; i >= 0; i--)
            {
                stack.Push(node._children[i]);
            }
        }
    }

    /// <summary>The path of element names leading to this node, capped at twelve segments.</summary>
    public string ElementPath()
    {
        HtmlNode node = this;
        List<string> segments = new();

        // Climbs toward the root, stopping at the first non-element or at an element whose name
        // equals StringTable.GetString32().
        while (node != null && node.Kind == HtmlNodeKind.Element && node.Name != StringTable.GetString32())
        {
            string segment = node.Name;

            if (node.Parent is { } parent)
            {
                // Only element siblings with the same name count; when more than one exists, the
                // segment gets a 1-based position, e.g. the third of three same-named siblings
                // gets 3.
                List<HtmlNode> siblings = parent.Children.Where(child => child.Kind == HtmlNodeKind.Element && child.Name == node.Name).ToList();

                if (siblings.Count > 1)
                {
                    segment += StringTable.LazyString2156() + (siblings.IndexOf(node) + 1);
                }
            }

            segments.Add(segment);

            // After twelve segments one extra marker segment is added and the climb stops.
            if (segments.Count >= 12)
            {
                segments.Add(StringTable.GetString2647());
                break;
            }

            node = node.Parent;
        }

        // Segments were gathered from this node upward, so reversing puts the outermost element
        // first.
        segments.Reverse();
        return string.Join(StringTable.CachedString4617(), segments);
    }

    internal static void AppendText(HtmlNode node, StringBuilder builder)
    {
        if (node.Kind == HtmlNodeKind.Text)
        {
            builder.Append(node.Text);
            return;
        }

        // A comment or invisible element is skipped along with its whole subtree.
        if (node.Kind == HtmlNodeKind.Comment || HtmlTags.IsInvisible(node.Name))
        {
            return;
        }

        foreach (HtmlNode child in node.Children)
        {
            AppendText(child, builder);
        }
    }
}
