using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;
namespace AlnoTo.Layout.Svg;
/// <summary>Loads an SVG byte sequence into a structured <see cref="SvgElement"/> tree using a hardened XML configuration: no URL resolution, DTDs ignored, and character-count limits applied.</summary>
public static class SvgXmlLoader {
	/// <summary>The canonical SVG namespace URI.</summary>
	public const string Namespace = "http://www.w3.org/2000/svg"; /// <summary>The XLink namespace URI used for href attributes on SVG elements.</summary>
	public const string XLinkNamespace = "http://www.w3.org/1999/xlink";
	/// <summary>Parses <paramref name="svgBytes"/> as an XML document and returns the root <c>svg</c> element tree. Throws <see cref="InvalidDataException"/> when the data is empty, cannot be parsed, exceeds the configured limits, or its root is not an <c>svg</c> element.</summary>
	public static SvgElement Load(ReadOnlyMemory<byte> svgBytes, SvgLimits limits) {
		ArgumentNullException.ThrowIfNull(limits);
		if (svgBytes.IsEmpty) {
			throw new InvalidDataException("SVG data must not be empty.");
		}
		XmlReaderSettings settings = new XmlReaderSettings {
			XmlResolver = null,
			DtdProcessing = DtdProcessing.Ignore,
			MaxCharactersFromEntities = 1,
			MaxCharactersInDocument = limits.MaxCharacters,
			IgnoreComments = true,
			IgnoreProcessingInstructions = true,
			IgnoreWhitespace = false,
			CloseInput = true
		};
		// The InvalidDataException thrown by LoadCore does not match this filter and propagates
		// unwrapped.
		try {
			using MemoryStream stream = new MemoryStream(svgBytes.ToArray(), writable: false);
			using XmlReader reader = XmlReader.Create(stream, settings);
			return LoadCore(reader, limits);
		} catch (Exception ex) when (ex is XmlException || ex is IOException || ex is NotSupportedException || ex is ArgumentException) {
			throw new InvalidDataException("The SVG document could not be parsed: " + ex.GetType().Name + ".", ex);
		}
	}
	private static SvgElement LoadCore(XmlReader reader, SvgLimits limits) {
		Stack<SvgElement> parentStack = new Stack<SvgElement>();
		SvgElement? rootElement = null;
		int totalElementCount = 0;
		int foreignObjectDepth = 0; // Depth within a skipped element from an unknown namespace
		while (reader.Read()) {
			switch (reader.NodeType) {
				case XmlNodeType.Element:
					bool isEmpty = reader.IsEmptyElement;
					if (foreignObjectDepth > 0) {
						// Inside a skipped element: only track the nesting depth.
						if (!isEmpty) {
							// Empty elements produce no EndElement, so they must not raise the
							// depth. Otherwise the skipped block would never close.
							foreignObjectDepth++; // Track nested elements
						}
					} else if (reader.NamespaceURI.Length > 0 && !string.Equals(reader.NamespaceURI, Namespace, StringComparison.Ordinal) && !IsInsideForeignObject(parentStack)) {
						// Unknown namespace not inside foreignObject: skip the element and its content.
						if (!isEmpty) {
							// An empty unknown element needs no tracking because there is no end
							// tag to wait for.
							foreignObjectDepth = 1; // Start tracking
						}
					} else {
						// SVG element, or any element inside foreignObject: validate and construct tree node.
						totalElementCount++;
						if (totalElementCount > limits.MaxElements) {
							throw new InvalidDataException($"The SVG document exceeded the configured element limit ({limits.MaxElements}).");
						}
						// The check runs before the push, so the root sees a count of 0. With
						// MaxDepth 3, elements are allowed at stack counts 0, 1 and 2.
						if (parentStack.Count >= limits.MaxDepth) {
							throw new InvalidDataException($"The SVG document exceeded the configured nesting depth ({limits.MaxDepth}).");
						}
						SvgElement element = new SvgElement(reader.LocalName);
						ReadAttributes(reader, element);
						// Only the first accepted element is checked. An svg root with no
						// namespace passes. A root from an unknown namespace is skipped, which
						// leads to the "no root element" error.
						if (rootElement == null) {
							if (!string.Equals(element.Name, "svg", StringComparison.Ordinal)) {
								throw new InvalidDataException("The document root must be an svg element, but found '" + element.Name + "'.");
							}
							rootElement = element;
						} else {
							parentStack.Peek()
								.AddChild(element);
						}
						if (!isEmpty) {
							parentStack.Push(element);
						}
					}
					break;
				case XmlNodeType.EndElement:
					if (foreignObjectDepth > 0) {
						foreignObjectDepth--;
					} else if (parentStack.Count > 0) {
						parentStack.Pop();
					}
					break;
				case XmlNodeType.Text:
				case XmlNodeType.CDATA:
				case XmlNodeType.SignificantWhitespace:
					// Text is stored twice: concatenated on the parent and as a "#text" child.
					// These text nodes are never pushed and do not count toward MaxElements.
					if (foreignObjectDepth == 0 && parentStack.Count > 0) {
						SvgElement current = parentStack.Peek();
						current.AppendText(reader.Value);
						// Also keep the raw text as a child node.
						SvgElement textNode = new SvgElement("#text");
						textNode.AppendText(reader.Value);
						current.AddChild(textNode);
					}
					break;
			}
		}
		return rootElement ?? throw new InvalidDataException("The SVG document contains no root element.");
	}
	private static bool IsInsideForeignObject(Stack<SvgElement> stack) {
		// Any foreignObject ancestor counts, not only the direct parent.
		foreach (SvgElement element in stack) {
			if (string.Equals(element.Name, "foreignObject", StringComparison.Ordinal)) {
				return true;
			}
		}
		return false;
	}
	private static void ReadAttributes(XmlReader reader, SvgElement element) {
		if (!reader.HasAttributes) {
			return;
		}
		while (reader.MoveToNextAttribute()) {
			if (string.Equals(reader.Prefix, "xmlns", StringComparison.Ordinal) || string.Equals(reader.LocalName, "xmlns", StringComparison.Ordinal)) {
				continue;
			}
			// Map XLink href attributes to the plain 'href' key.
			string key = string.Equals(reader.NamespaceURI, XLinkNamespace, StringComparison.Ordinal) && string.Equals(reader.LocalName, "href", StringComparison.Ordinal) ? "href" : reader.LocalName;
			// TryAdd keeps the first value for a key, so when an element has both xlink:href and
			// href, whichever comes first wins. Attributes that share a local name across
			// namespaces also collapse into one entry.
			element.Attributes.TryAdd(key, reader.Value);
		}
		// Move back to the element so the reader state remains consistent.
		reader.MoveToElement();
	}
}
