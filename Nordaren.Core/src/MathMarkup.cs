using System.Collections;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;

namespace Nordaren.Core;

/// <summary>From markup (the serialisation of a MathML formula) to the understood tree, the words it is spoken with and its own symbols.</summary>
public static class MathMarkup
{
    /// <summary>A deliberately small MathML element tree: enough to read markup that arrived as text.</summary>
    public sealed class Element
    {
        public Element(string name)
        {
            Name = name;
            Attributes = new Dictionary<string, string>(StringComparer.Ordinal);
            Children = new List<object>();
        }
        public string Name { get; }
        public Dictionary<string, string> Attributes { get; }
        public List<object> Children { get; }
        public IEnumerable<Element> Elements => Children.OfType<Element>();
        public string TextContent
        {
            get
            {
                var sb = new StringBuilder();
                // Children are pushed in reverse so text comes out in document order without
                // recursion, so deep trees cannot overflow the stack.
                var stack = new Stack<object>(); stack.Push(this);
                while (stack.Count > 0)
                { var x = stack.Pop(); if (x is string s) sb.Append(s); else { var el = (Element)x; for (var i = el.Children.Count - 1; i >= 0; i--) stack.Push(el.Children[i]); } }
                return sb.ToString();
            }
        }
        public IEnumerable<Element> Descendants()
        {
            var stack = new Stack<Element>();
            stack.Push(this);
            while (stack.Count > 0)
            {
                var e = stack.Pop(); yield return e;
                // Iterative pre-order, the same as document order, so deeply nested input cannot
                // overflow the call stack.
                var list = e.Elements.ToList(); for (var i = list.Count - 1; i >= 0; i--) stack.Push(list[i]);
            }
        }
    }

    public sealed record Formula(MathNode Tree, string Words, string Tokens);

    private const int MaxParts = 2000;
    private static readonly HashSet<string> TokenNames = new() { "mi", "mn", "mo", "mtext" };

    private static readonly Dictionary<string, MathKind> Pairs = new()
    {
        ["mfrac"] = MathKind.Frac, ["mroot"] = MathKind.Root, ["msup"] = MathKind.Sup,
        ["msub"] = MathKind.Sub, ["munder"] = MathKind.Under, ["mover"] = MathKind.Over,
    };
    private static readonly Dictionary<string, MathKind> Triples = new()
    {
        ["msubsup"] = MathKind.SubSup, ["munderover"] = MathKind.UnderOver,
    };
    private static readonly HashSet<string> Silent = new()
    { "annotation", "annotation-xml", "mspace", "mphantom", "mprescripts", "none", "mglyph", "malignmark", "maligngroup" };
    private static readonly HashSet<string> Rows = new()
    { "math", "mrow", "mstyle", "mpadded", "merror", "menclose", "mtd", "msrow" };

    /// <summary>Read a MathML fragment (the serialisation of a collected formula).</summary>
    public static Formula? Read(string markup)
    {
        var root = Parse(markup);
        if (root == null) return null;
        // Too many elements: keep only the first token texts, flat, instead of the structure.
        MathNode tree;
        // Taking at most MaxParts + 2 elements bounds the count. The root counts as one, so a tree
        // with up to MaxParts real elements still gets the full structure.
        if (root.Descendants().Take(MaxParts + 2).Count() > MaxParts + 1)
            tree = MathNode.Unknown(root.Descendants().Where(e => IsToken(e.Name)).Take(MaxParts)
                                       .Select(e => MathNode.MText(e.TextContent)).ToList());
        else
            tree = Tree(root) ?? MathNode.Row(Array.Empty<MathNode>());
        var words = MathSpeech.Words(tree);
        // A formula with nothing to say is not returned.
        if (words.Length == 0) return null;
        return new Formula(tree, words, Tokens(root));
    }

    /// <summary>The formula's own symbols, with none of the words around them: the text of its token elements in order, skipping silent elements.</summary>
    public static string Tokens(Element root)
    {
        var sb = new StringBuilder();
        var stack = new Stack<Element>();
        stack.Push(root);
        while (stack.Count > 0)
        {
            var el = stack.Pop();
            // Silent elements and their whole subtree add no symbols.
            if (Silent.Contains(el.Name)) continue;
            // Token text is taken whole, and the children of a token are not visited again.
            if (IsToken(el.Name) || el.Name == "ms") sb.Append(el.TextContent);
            else
            {
                var children = el.Elements.ToList();
                for (var i = children.Count - 1; i >= 0; i--) stack.Push(children[i]);
            }
        }
        return sb.ToString();
    }

    /// <summary>Just enough of an XML reader for a fragment of MathML: elements with their attributes, and character data including CDATA.</summary>
    public static Element? Parse(string markup)
    {
        // An XML reader knows no HTML entities, so &nbsp; would throw and lose the whole formula.
        // The numeric form keeps the same character.
        var src = markup.Replace("&nbsp;", "&#160;", StringComparison.Ordinal);
        // This synthetic math root owns every top-level node, so a fragment with several roots or
        // bare text still parses to a single tree.
        var root = new Element("math");
        var stack = new Stack<Element>();
        stack.Push(root);
        try
        {
            using var reader = XmlReader.Create(new StringReader(src), new XmlReaderSettings
            {
                ConformanceLevel = ConformanceLevel.Fragment,
                DtdProcessing = DtdProcessing.Ignore, IgnoreComments = true,
                IgnoreProcessingInstructions = true, XmlResolver = null,
            });
            while (reader.Read())
            {
                switch (reader.NodeType)
                {
                    case XmlNodeType.Element:
                        var e = new Element(reader.LocalName);
                        // IsEmptyElement must be read before the attributes are walked.
                        // MoveToElement puts the reader back on the element afterwards.
                        var empty = reader.IsEmptyElement;
                        if (reader.MoveToFirstAttribute())
                        { do { e.Attributes[reader.LocalName] = reader.Value; } while (reader.MoveToNextAttribute()); reader.MoveToElement(); }
                        stack.Peek().Children.Add(e);
                        // Nesting is capped near 400 open elements, and deeper input is rejected
                        // outright. Empty elements never get pushed, because no EndElement arrives
                        // to pop them.
                        if (!empty) { if (stack.Count > 400) return null; stack.Push(e); }
                        break;
                    case XmlNodeType.EndElement:
                        // A stray end tag cannot pop the synthetic root, so Peek always has a
                        // target.
                        if (stack.Count > 1) stack.Pop();
                        break;
                    case XmlNodeType.Text:
                    case XmlNodeType.CDATA:
                    case XmlNodeType.Whitespace:
                    case XmlNodeType.SignificantWhitespace:
                        stack.Peek().Children.Add(reader.Value);
                        break;
                }
            }
        }
        catch (XmlException) { return null; }
        return root;
    }

    private static bool IsToken(string name) => TokenNames.Contains(name);

    private static MathNode Leaf(string name, string text) => name switch
    {
        "mi" => MathNode.Mi(text),
        "mn" => MathNode.Mn(text),
        "mo" => MathNode.Mo(text),
        _ => MathNode.MText(text),
    };

    private static MathNode Make(MathKind kind, IReadOnlyList<MathNode> p) => kind switch
    {
        MathKind.Frac => MathNode.Frac(p[0], p[1]),
        MathKind.Root => MathNode.Root(p[0], p[1]),
        MathKind.Sup => MathNode.Sup(p[0], p[1]),
        MathKind.Sub => MathNode.Sub(p[0], p[1]),
        MathKind.Under => MathNode.Under(p[0], p[1]),
        MathKind.Over => MathNode.Over(p[0], p[1]),
        MathKind.SubSup => MathNode.SubSup(p[0], p[1], p[2]),
        _ => MathNode.UnderOver(p[0], p[1], p[2]),
    };

    /// <summary>
    /// Map a MathML element to a node. Returns null for presentation wrappers a reader should not
    /// speak at all. An element shapes a formula only when it carries the children its shape
    /// requires; anything less pronounces what it has.
    /// </summary>
    public static MathNode? Tree(Element el, int depth = 0)
    {
        var name = el.Name;
        if (IsToken(name)) return Leaf(name, el.TextContent);
        if (name == "ms") return MathNode.MText(el.TextContent);
        if (Silent.Contains(name)) return null;
        // Too deep: speak the tokens it holds, flat.
        if (depth > 100)
            return MathNode.Unknown(el.Descendants().Where(t => IsToken(t.Name) || t.Name == "ms")
                                    .Select(t => Leaf(t.Name == "ms" ? "mtext" : t.Name, t.TextContent)).ToList());
        var kids = el.Elements.ToList();
        // Invisible operators between the parts of a shaped element are not parts of it.
        var wanted = Pairs.ContainsKey(name) ? 2 : Triples.ContainsKey(name) ? 3 : 0;
        // Filtering only runs when there are too many children. Invisible operators U+2061 to
        // U+2064 are dropped so that, say, msup with base, U+2062 and exponent still counts 2
        // parts.
        if (wanted > 0 && kids.Count > wanted)
            kids = kids.Where(c => !(c.Name == "mo" && c.TextContent.Trim() is { Length: 1 } t
                                     && t[0] >= '\u2061' && t[0] <= '\u2064')).ToList();
        switch (name)
        {
            case "semantics":
            {
                var first = kids.FirstOrDefault(c => !Silent.Contains(c.Name));
                // The first non-silent child is the presentation. Annotations are skipped.
                return first == null ? null : Tree(first, depth + 1);
            }
            case "maction":
                // Only the first, shown alternative of an maction is read.
                return kids.Count == 0 ? null : Tree(kids[0], depth + 1);
            // A line thickness of zero in any unit (0, 0.0, 0px, 0%) reads as a binomial, e.g. n
            // choose k, rather than a fraction.
            case "mfrac" when kids.Count == 2 && el.Attributes.TryGetValue("linethickness", out var lineThickness)
                            && Regex.IsMatch(lineThickness, @"^\s*0+(\.0*)?\s*([a-z]+|%)?\s*$", RegexOptions.IgnoreCase):
                return MathNode.Row(Child(kids[0], depth), MathNode.MText("choose"), Child(kids[1], depth));
        }
        // A shape is only built when the count is exact. Otherwise the element falls through and
        // its parts are spoken as a layout.
        if (Pairs.TryGetValue(name, out var pairKind) && kids.Count == 2)
            return Make(pairKind, new[] { Child(kids[0], depth), Child(kids[1], depth) });
        if (Triples.TryGetValue(name, out var tripleKind) && kids.Count == 3)
            return Make(tripleKind, new[] { Child(kids[0], depth), Child(kids[1], depth), Child(kids[2], depth) });
        switch (name)
        {
            case "msqrt":
            {
                var parts = Parts(el, depth);
                return MathNode.Sqrt(parts.Count == 1 ? parts[0] : MathNode.Row(parts));
            }
            case "mtable":
            {
                var cells = new List<MathNode>();
                foreach (var c in kids)
                {
                    // A row is read cell by cell; a labelled row's first child is its label.
                    var isTableRow = c.Name == "mtr" || c.Name == "mlabeledtr";
                    var rowCells = isTableRow ? c.Elements.ToList() : new List<Element> { c };
                    // The label is skipped.
                    if (c.Name == "mlabeledtr") rowCells = rowCells.Skip(1).ToList();
                    foreach (var cell in rowCells)
                    {
                        // Cells sit two levels below the table, through the row, so depth advances
                        // by 2.
                        var n = Tree(cell, depth + 2);
                        if (n != null && MathSpeech.Words(n).Length > 0)
                        {
                            // A comma separates cells, except before a cell that opens with a
                            // relation, so that aligned equations like "= b" read on without a
                            // pause.
                            if (cells.Count > 0 && !MathSpeech.StartsWithRelation(n)) cells.Add(MathNode.Mo(","));
                            cells.Add(n);
                        }
                    }
                }
                return MathNode.Unknown(cells);
            }
            case "mfenced":
            {
                var open = el.Attributes.GetValueOrDefault("open") ?? "(";
                var close = el.Attributes.GetValueOrDefault("close") ?? ")";
                // Whitespace in separators is ignored. With fewer separators than gaps, the last
                // separator repeats: separators ";," and four parts give ; , , .
                var sep = new string((el.Attributes.GetValueOrDefault("separators") ?? ",").Where(ch => !char.IsWhiteSpace(ch)).ToArray());
                var parts = new List<MathNode> { MathNode.Mo(open) };
                var inner = Parts(el, depth);
                for (var i = 0; i < inner.Count; i++)
                { if (i > 0 && sep.Length > 0) parts.Add(MathNode.Mo(sep[Math.Min(i - 1, sep.Length - 1)].ToString())); parts.Add(inner[i]); }
                parts.Add(MathNode.Mo(close));
                return MathNode.Row(parts);
            }
        }
        if (Rows.Contains(name)) return MathNode.Row(Parts(el, depth));
        return MathNode.Unknown(Parts(el, depth)); // a layout element: speak what it holds, in order
    }

    /// <summary>
    /// A missing or silent part becomes an empty row, so shaped nodes always have every slot
    /// filled.
    /// </summary>
    private static MathNode Child(Element? c, int depth) => (c == null ? null : Tree(c, depth + 1)) ?? MathNode.Row();

    private static List<MathNode> Parts(Element el, int depth)
    {
        var parts = new List<MathNode>();
        foreach (var c in el.Children)
        {
            if (c is Element ce)
            { var n = Tree(ce, depth + 1); if (n != null) parts.Add(n); }
            else if (c is string s && s.Trim().Length > 0) parts.Add(MathNode.MText(s));
        }
        return parts;
    }

    /// <summary>Parse an IA2-style attribute string such as "a:1;b:2": entries are separated by semicolons, the first colon splits a key from its value, and a backslash escapes the next character.</summary>
    public static Dictionary<string, string> Ia2Attributes(string s)
    {
        var result = new Dictionary<string, string>(StringComparer.Ordinal);
        var key = new StringBuilder();
        var val = new StringBuilder();
        var inVal = false;
        for (var i = 0; i < s.Length; i++)
        {
            // A trailing lone backslash is kept literally. Escaped colons and semicolons lose
            // their meaning as separators.
            if (s[i] == '\\' && i + 1 < s.Length) { (inVal ? val : key).Append(s[++i]); continue; }
            // Only the first unescaped colon splits; later colons belong to the value.
            if (s[i] == ':' && !inVal) { inVal = true; continue; }
            if (s[i] == ';')
            { if (key.Length > 0) result[key.ToString()] = val.ToString(); key.Clear(); val.Clear(); inVal = false; continue; }
            (inVal ? val : key).Append(s[i]);
        }
        // The final entry needs no trailing semicolon.
        if (key.Length > 0) result[key.ToString()] = val.ToString();
        return result;
    }
}
