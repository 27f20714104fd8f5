/*
 * Holds a formula as a tree of nodes. Leaf kinds keep their text in Value and have no parts.
 * Shaped kinds keep ordered parts and an empty Value; for example, Frac holds the numerator and
 * then the denominator, and SubSup holds the base, the subscript and then the superscript. Nodes
 * come only from the static factories, so each kind always gets its fixed number of parts.
 */
namespace Nordaren.Core;

/// <summary>The kinds of node in an understood formula.</summary>
public enum MathKind { Identifier, Number, Op, Text, Row, Frac, Sqrt, Root, Sup, Sub, SubSup, Under, Over, UnderOver, Unknown }

/// <summary>
/// An understood reading of a formula: what a mark is taken to be, and how its parts are taken to
/// nest.
/// </summary>
public sealed class MathNode
{
    public MathKind Kind { get; }
    public string Value { get; }
    public IReadOnlyList<MathNode> Parts { get; }

    /// <summary>
    /// The constructor is private, so every node is made through a factory that pairs its kind with
    /// the right number of parts.
    /// </summary>
    private MathNode(MathKind kind, string value, IReadOnlyList<MathNode> parts)
    { Kind = kind; Value = value; Parts = parts; }

    public static MathNode Mi(string s) => new(MathKind.Identifier, s, Array.Empty<MathNode>());
    public static MathNode Mn(string s) => new(MathKind.Number, s, Array.Empty<MathNode>());
    public static MathNode Mo(string s) => new(MathKind.Op, s, Array.Empty<MathNode>());
    public static MathNode MText(string s) => new(MathKind.Text, s, Array.Empty<MathNode>());
    /// <summary>
    /// Called with no arguments, this gives an empty row with no parts.
    /// </summary>
    public static MathNode Row(params MathNode[] items) => new(MathKind.Row, "", items);
    public static MathNode Row(IReadOnlyList<MathNode> items) => new(MathKind.Row, "", items);
    public static MathNode Unknown(IReadOnlyList<MathNode> items) => new(MathKind.Unknown, "", items);
    public static MathNode Frac(MathNode num, MathNode den) => new(MathKind.Frac, "", new[] { num, den });
    public static MathNode Sqrt(MathNode x) => new(MathKind.Sqrt, "", new[] { x });
    public static MathNode Root(MathNode x, MathNode index) => new(MathKind.Root, "", new[] { x, index });
    public static MathNode Sup(MathNode b, MathNode e) => new(MathKind.Sup, "", new[] { b, e });
    public static MathNode Sub(MathNode b, MathNode s) => new(MathKind.Sub, "", new[] { b, s });
    public static MathNode SubSup(MathNode b, MathNode s, MathNode e) => new(MathKind.SubSup, "", new[] { b, s, e });
    public static MathNode Under(MathNode b, MathNode u) => new(MathKind.Under, "", new[] { b, u });
    public static MathNode Over(MathNode b, MathNode o) => new(MathKind.Over, "", new[] { b, o });
    public static MathNode UnderOver(MathNode b, MathNode u, MathNode o) => new(MathKind.UnderOver, "", new[] { b, u, o });

    public bool IsLeaf => Kind is MathKind.Identifier or MathKind.Number or MathKind.Op or MathKind.Text;
    /// <summary>
    /// Row and Unknown both hold a plain sequence of parts, so callers can treat them alike.
    /// </summary>
    public bool IsRowLike => Kind is MathKind.Row or MathKind.Unknown;

    /// <summary>
    /// Walks both trees together with an explicit stack instead of recursion. At each pair it
    /// compares kind, ordinal value and part count, and it returns false at the first mismatch.
    /// </summary>
    public bool SameAs(MathNode other)
    {
        var stack = new Stack<(MathNode, MathNode)>();
        stack.Push((this, other));
        while (stack.Count > 0)
        {
            var (a, b) = stack.Pop();
            if (a.Kind != b.Kind || a.Value != b.Value || a.Parts.Count != b.Parts.Count) return false;
            for (var i = 0; i < a.Parts.Count; i++) stack.Push((a.Parts[i], b.Parts[i]));
        }
        return true;
    }

    /// <summary>
    /// Parts render recursively through string.Join. For example, Frac(Mn("1"), Mi("x")) gives
    /// "Frac[Number(1), Identifier(x)]".
    /// </summary>
    public override string ToString() => IsLeaf ? $"{Kind}({Value})" : $"{Kind}[{string.Join(", ", Parts)}]";
}
