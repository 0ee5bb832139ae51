using System.Text;

using AlnoTo.Html.Css;

namespace AlnoTo.Html;

/// <summary>
/// One node of the tolerant HTML document tree (not XML: unclosed and void elements are
/// resolved by <see cref="HtmlParser"/>, so every parsed document yields a navigable tree).
/// Exposes <see cref="ICssElement"/> so CSS selectors match it without the CSS module
/// depending on this one.
/// </summary>
public sealed class HtmlNode : ICssElement
{
    private readonly List<HtmlNode> _children = [];
    private string[]? _classes;
    public HtmlNode(HtmlNodeKind kind, string name = "", string text = "")
    {
        Kind = kind;
        Name = name;
        Text = text;
    }

    public HtmlNodeKind Kind { get; }
    public string Name { get; }
    public string Text { get; }
    /// <summary>
    /// Ordinal comparison makes attribute names case-sensitive, so "class" and "id" match only in
    /// lowercase.
    /// </summary>
    public Dictionary<string, string> Attributes { get; } = new(StringComparer.Ordinal);
    public IReadOnlyList<HtmlNode> Children => _children;
    public HtmlNode? Parent { get; private set; }

    public void AddChild(HtmlNode child)
    {
        ArgumentNullException.ThrowIfNull(child);
        // Unlike InsertChildAt, the child is not removed from a former parent's list, so callers
        // pass detached nodes.
        child.Parent = this;
        _children.Add(child);
    }

    /// <summary>Inserts <paramref name="child"/> immediately before <paramref name="reference"/> (appends when the reference is not a child).</summary>
    public void InsertChildBefore(HtmlNode child, HtmlNode reference)
    {
        ArgumentNullException.ThrowIfNull(child);
        ArgumentNullException.ThrowIfNull(reference);
        var index = _children.IndexOf(reference);
        // As with AddChild, the child is not removed from a former parent's list.
        child.Parent = this;
        if (index < 0)
        {
            _children.Add(child);
        }
        else
        {
            _children.Insert(index, child);
        }
    }

    public void RemoveChild(HtmlNode child)
    {
        ArgumentNullException.ThrowIfNull(child);
        // The parent link is cleared only when the child was actually in this list.
        if (_children.Remove(child))
        {
            child.Parent = null;
        }
    }

    /// <summary>The index of a child, or −1 when it is not a child of this node.</summary>
    public int IndexOfChild(HtmlNode child) => _children.IndexOf(child);

    /// <summary>Inserts <paramref name="child"/> at <paramref name="index"/>, moving it from its current parent when it has one.</summary>
    public void InsertChildAt(HtmlNode child, int index)
    {
        ArgumentNullException.ThrowIfNull(child);
        // Detaching first means a move within the same parent measures the index after removal.
        // The clamp then sends a negative index to the front and one past the end to the back,
        // instead of throwing.
        child.Parent?.RemoveChild(child);
        child.Parent = this;
        _children.Insert(Math.Clamp(index, 0, _children.Count), child);
    }

    public string? Attribute(string name) => Attributes.TryGetValue(name, out var value) ? value : null;

    public void SetAttribute(string name, string value)
    {
        // A null value is stored as empty, so a present key never yields null.
        Attributes[name] = value ?? string.Empty;
        if (string.Equals(name, "class", StringComparison.Ordinal))
        {
            // Drops the cached class tokens. Writing the public Attributes dictionary directly
            // skips this, and Classes then returns stale tokens.
            _classes = null;
        }
    }

    public void RemoveAttribute(string name)
    {
        Attributes.Remove(name);
        if (string.Equals(name, "class", StringComparison.Ordinal))
        {
            _classes = null;
        }
    }

    /// <summary>Detaches every child and replaces them with one text node (no-op when <paramref name="text"/> is empty).</summary>
    public void ReplaceChildrenWithText(string text)
    {
        foreach (var child in _children.ToArray())
        {
            child.Parent = null;
        }

        _children.Clear();
        if (!string.IsNullOrEmpty(text))
        {
            AddChild(new HtmlNode(HtmlNodeKind.Text, text: text));
        }
    }

    #region ICssElement

    string ICssElement.LocalName => Name;
    string? ICssElement.Id => Attribute("id");
    IReadOnlyList<string> ICssElement.Classes => Classes;
    /// <summary>
    /// Only element parents count, so selector matching stops at the topmost element.
    /// </summary>
    ICssElement? ICssElement.CssParent => Parent?.Kind == HtmlNodeKind.Element ? Parent : null;

    ICssElement? ICssElement.CssPreviousSibling
    {
        get
        {
            if (Parent is null)
            {
                return null;
            }

            var siblings = Parent._children;
            // Text and comment nodes are skipped, so sibling combinators see only elements.
            for (var i = siblings.IndexOf(this) - 1; i >= 0; i--)
            {
                if (siblings[i].Kind == HtmlNodeKind.Element)
                {
                    return siblings[i];
                }
            }

            return null;
        }
    }

    ICssElement? ICssElement.CssNextSibling
    {
        get
        {
            if (Parent is null)
            {
                return null;
            }

            var siblings = Parent._children;
            for (var i = siblings.IndexOf(this) + 1; i < siblings.Count; i++)
            {
                if (siblings[i].Kind == HtmlNodeKind.Element)
                {
                    return siblings[i];
                }
            }

            return null;
        }
    }

    string? ICssElement.GetAttribute(string name) => Attribute(name);

    #endregion

    /// <summary>The element's class tokens, split on whitespace once and cached until <c>class</c> changes.</summary>
    public IReadOnlyList<string> Classes
        => _classes ??= Attribute("class") is { Length: > 0 } value
            ? value.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries)
            : NoClasses;

    private static readonly string[] NoClasses = [];

    /// <summary>Visible text of the node, excluding script, style, head and other invisible content.</summary>
    public string CollectText()
    {
        var builder = new StringBuilder();
        Collect(this, builder);
        return builder.ToString();

        static void Collect(HtmlNode node, StringBuilder builder)
        {
            if (node.Kind == HtmlNodeKind.Text)
            {
                builder.Append(node.Text);
                return;
            }

            // The whole subtree of a comment or invisible element is skipped.
            if (node.Kind == HtmlNodeKind.Comment || HtmlTags.IsInvisible(node.Name))
            {
                return;
            }

            foreach (var child in node.Children)
            {
                Collect(child, builder);
            }
        }
    }

    /// <summary>
    /// Verbatim text of the node: every descendant text node's characters, in document
    /// order, with nothing skipped and no whitespace, case or link information added —
    /// exactly what the document contains, including the contents of <c>script</c>,
    /// <c>style</c> and hidden elements. <see cref="CollectText"/> is the visible rendering;
    /// this is the ground truth. (Text produced by entity decoding — <c>&amp;</c> etc. — is
    /// part of the document and is included.)
    /// </summary>
    public string CollectTextRaw()
    {
        var builder = new StringBuilder();
        foreach (var node in Descendants())
        {
            if (node.Kind == HtmlNodeKind.Text)
            {
                builder.Append(node.Text);
            }
        }

        return builder.ToString();
    }

    /// <summary>This node and every descendant, depth-first in document order.</summary>
    public IEnumerable<HtmlNode> Descendants()
    {
        // An explicit stack instead of recursion, so deep trees do not grow the call stack.
        // Children are pushed last-first so the first child pops first: a, b, c are pushed as c,
        // b, a.
        var stack = new Stack<HtmlNode>();
        stack.Push(this);
        while (stack.Count > 0)
        {
            var node = stack.Pop();
            // The iterator is lazy, and a node's children are read only when the consumer resumes.
            // Edits to a yielded node's children before the next step change what is visited.
            yield return node;
            for (var i = node._children.Count - 1; i >= 0; i--)
            {
                stack.Push(node._children[i]);
            }
        }
    }

    /// <summary>
    /// A readable ancestor chain (`html > body > main > article:2 > p`), capped so that a
    /// report stays a breadcrumb instead of a dump.
    /// </summary>
    public string ElementPath()
    {
        var parts = new List<string>();
        for (var node = this; node is not null && node.Kind == HtmlNodeKind.Element && node.Name != "html"; node = node.Parent)
        {
            var part = node.Name;
            if (node.Parent is { } parent)
            {
                // Only same-name element siblings are counted, 1-based, and only when there are
                // several. The third of three articles gives "article:3".
                var siblings = parent.Children.Where(c => c.Kind == HtmlNodeKind.Element && c.Name == node.Name).ToList();
                if (siblings.Count > 1)
                {
                    part += ":" + (siblings.IndexOf(node) + 1);
                }
            }

            parts.Add(part);
            // Keeps the twelve nearest ancestors. After Reverse, "…" leads the path and marks the
            // omitted outer ancestors.
            if (parts.Count >= 12)
            {
                parts.Add("…");
                break;
            }
        }

        // Parts are collected leaf-first, so reversing makes the path read from the outermost
        // element.
        parts.Reverse();
        return string.Join(" > ", parts);
    }
}
