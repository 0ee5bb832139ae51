/*
 * Serialises a FormDataSet into a minimal FDF file. BuildTree splits each dotted name into a tree
 * of Nodes. Write then emits one indirect object holding the /FDF dictionary, with optional /F,
 * the /Fields array produced by recursive WriteNode calls and optional /Status, followed by a
 * trailer pointing at that object. Every string goes through AppendLiteralString, and the text is
 * encoded as Latin-1 so that each char becomes one byte.
 */
using System.Collections.Generic;
using System.Text;
using AlnoTo.Pdf.Pages;

namespace Wellavik.PDFTools.Forms;

public static class FdfWriter
{
    public static byte[] Write(FormDataSet data)
    {
        if (data == null)
        {
            throw new ArgumentNullException(nameof (data));
        }
        Node root = BuildTree(data);
        StringBuilder body = new StringBuilder();
        body.Append("%FDF-1.2\n");
        body.Append("1 0 obj\n<< /FDF << ");
        string sourceFile = data.SourceFile;
        if (sourceFile != null)
        {
            body.Append("/F ");
            AppendLiteralString(body, sourceFile);
            body.Append(' ');
        }
        body.Append("/Fields [ ");
        foreach (string key in root.ChildOrder)
        {
            WriteNode(body, key, root.Children[key]);
        }
        body.Append("] ");
        string status = data.Status;
        if (status != null)
        {
            body.Append("/Status ");
            AppendLiteralString(body, status);
            body.Append(' ');
        }
        body.Append(">> >>\n");
        body.Append("endobj\n");
        body.Append("trailer\n<< /Root 1 0 R >>\n");
        body.Append("%%EOF\n");
        // Latin-1 maps each char 0–255 to the same byte value, which keeps the raw bytes that
        // AppendLiteralString placed as chars intact.
        return Encoding.Latin1.GetBytes(body.ToString());
    }
    /// <summary>
    /// Baut den FDF-Feld-Baum (Name → /T-Schlüssel) aus den namensbasierten Werten.
    /// </summary>
    private static Node BuildTree(FormDataSet data)
    {
        Node root = new Node();
        foreach (KeyValuePair<string, IReadOnlyList<string>> entry in data.FieldValues)
        {
            string name;
            IReadOnlyList<string> values;
            entry.Deconstruct(out name, out values);
            string key = name;
            IReadOnlyList<string> v = values;
            Node node = root;
            // Names sharing a prefix share nodes: "a.b" and "a.c" give one node "a" with kids b
            // and c. A name without dots becomes a top-level field.
            string[] parts = key.Split('.');
			for (int i = 0; i < parts.Length; i++)
			{
				node = node.Child(parts[i]);
			}
            // Values land only on the last segment's node. Intermediate nodes keep null Values
            // unless their own name is also in the set.
            node.Values = v;
        }
        return root;
    }
    private static void WriteNode(StringBuilder body, string part, Node node)
    {
        body.Append("<< /T ");
        AppendLiteralString(body, part);
        IReadOnlyList<string> nodeValues = node.Values;
        // /V is omitted for null or empty lists, so a name set to no values is still written with
        // its /T.
        if (nodeValues != null && nodeValues.Count > 0)
        {
            body.Append(" /V ");
            // One value is written as a plain string and several as an array, the same split
            // FdfReader uses to choose between Set and SetValues.
            if (nodeValues.Count == 1)
            {
                AppendLiteralString(body, nodeValues[0]);
            }
            else
            {
                body.Append("[ ");
                foreach (string v in nodeValues)
                {
                    AppendLiteralString(body, v);
                    body.Append(' ');
                }
                body.Append(']');
            }
        }
        // Kids are written in ChildOrder, which is the order in which their names first appeared.
        if (node.ChildOrder.Count > 0)
        {
            body.Append(" /Kids [ ");
            foreach (string childKey in node.ChildOrder)
            {
                WriteNode(body, childKey, node.Children[childKey]);
            }
            body.Append(']');
        }
        body.Append(" >> ");
    }
    private static void AppendLiteralString(StringBuilder sink, string text)
    {
        sink.Append('(');
        foreach (byte b in PdfText.EncodeString(text))
        {
            // EncodeString yields bytes. Casting each to char keeps its value in 0–255 for the
            // Latin-1 encoding in Write.
            char ch = (char)b;
            bool needsEscape;
            // Parentheses and backslash are escaped, and CR is written as \r. Every other byte is written raw.
            if (ch == '\r')
            {
                // A PDF reader turns an unescaped carriage return inside a literal string into a
                // line feed, so CR needs the escape to survive.
                sink.Append("\\r");
                continue;
            }
            if (ch != '(' && ch != ')')
            {
                needsEscape = ch == '\\';
            }
            else
            {
                // Both parentheses are escaped even when balanced, so no nesting has to be
                // tracked.
                needsEscape = true;
            }
            if (needsEscape)
            {
                sink.Append('\\');
            }
            sink.Append(ch);
        }
        sink.Append(')');
    }
    private sealed class Node
    {
        public IReadOnlyList<string> Values { get; set; }
        /// <summary>
        /// Ordinal comparison keeps names that differ only by case apart.
        /// </summary>
        public Dictionary<string, Node> Children { get; } = new Dictionary<string, Node>(StringComparer.Ordinal);

        /// <summary>
        /// Records insertion order separately because the output order must not depend on how the
        /// dictionary enumerates.
        /// </summary>
        public List<string> ChildOrder { get; } = new List<string>();

        /// <summary>
        /// Returns the existing child for part, or creates and registers a new one, so repeated
        /// prefixes reuse the same node.
        /// </summary>
        public Node Child(string part)
        {
            if (!Children.TryGetValue(part, out Node node))
            {
                node = new Node();
                Children[part] = node;
                ChildOrder.Add(part);
            }
            return node;
        }
    }
}
