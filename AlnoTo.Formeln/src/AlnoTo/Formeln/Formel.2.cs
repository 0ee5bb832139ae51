using System;
using System.Collections.Generic;

namespace AlnoTo.Formeln;

/// <summary>Abstrakter Syntaxbaum für Formeln.</summary>
public sealed partial class Formel {
    /// <summary>Formel-Wert.</summary>
    internal sealed record LiteralNode(FormelWert Value) : FormelNode;

    /// <summary>Formel-Text.</summary>
    internal sealed record FieldReferenceNode(String Text) : FormelNode;

    /// <summary>Formel-Bezug.</summary>
    internal sealed record CellReferenceNode(FormelBezug Reference) : FormelNode;

    /// <summary>Formel-Name.</summary>
    internal sealed record NameNode(String Name) : FormelNode;

    /// <summary>Präfix-Operator.</summary>
    internal sealed record OperatorNode(Char Operator, FormelNode Operand) : FormelNode;

    /// <summary>Binärer Infix-Operator.</summary>
    internal sealed record BinaryOperatorNode(String Name, FormelNode First, FormelNode Second) : FormelNode;

    /// <summary>Funktionsaufruf.</summary>
    internal sealed record FunctionCallNode(String Name, IReadOnlyList<FormelNode> Arguments) : FormelNode;
}
