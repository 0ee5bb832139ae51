/*
 * Public node kinds and internal tokenizer token kinds.
 */
namespace AlnoTo.Html;

public enum HtmlNodeKind { Document, Element, Text, Comment }

internal enum HtmlTokenKind
{
    Text,
    StartTag,
    EndTag,
    Comment,
    Doctype,
    EndOfFile,
}
