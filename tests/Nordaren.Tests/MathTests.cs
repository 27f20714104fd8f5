using Nordaren.Core;

namespace Nordaren.Tests;

public class MathTests
{
    [Fact]
    public void MarkupReadAloud()
    {
        var formula = MathMarkup.Read("<mn>2</mn><msqrt><mi>x</mi></msqrt>")!;
        Assert.Equal("2 times the square root of x", formula.Words);
        Assert.Equal("2x", formula.Tokens);
        Assert.True(formula.Tree.SameAs(MathNode.Row(MathNode.Mn("2"), MathNode.Sqrt(MathNode.Mi("x")))));
    }

    [Theory]
    [InlineData("<msup><mi>f</mi><mrow><mo>(</mo><mi>n</mi><mo>)</mo></mrow></msup>", "f super n")]
    [InlineData("<mi>y</mi><mo>=</mo><mo>-</mo><mn>3</mn>", "y equals negative 3")]
    [InlineData("<mfrac><mn>3</mn><mn>4</mn></mfrac>", "3 quarters")]
    [InlineData("<mfrac><mrow><mn>2</mn><mi>x</mi></mrow><mrow><mi>a</mi><mi>b</mi></mrow></mfrac>", "2 x, all over the quantity a b")]   // neither part is simple
    [InlineData("<mn>1</mn><mn>.</mn><msup><mn>5</mn><mn>2</mn></msup>", "1.5 squared")]   // split digits rejoin under a power
    [InlineData("<mfrac linethickness=\"0px\"><mi>n</mi><mi>k</mi></mfrac>", "n choose k")]
    [InlineData("<mroot><mi>x</mi><mn>112</mn></mroot>", "the 112th root of x")]
    [InlineData("<msup><mi>x</mi><mo>&#x2062;</mo><mn>2</mn></msup>", "x squared")]  // an invisible operator is no part
    [InlineData("<msup><mi>x</mi></msup>", "x")]                                        // a short shape reads what it has
    [InlineData("<semantics><mi>x</mi><annotation>ignored</annotation></semantics>&nbsp;", "x")]
    [InlineData("<mtable><mtr><mtd><mi>a</mi></mtd><mtd><mo>=</mo><mi>b</mi></mtd></mtr><mtr><mtd><mi>c</mi></mtd></mtr></mtable>", "a equals b, c")]
    [InlineData("<mi>x</mi><mrow>", null)]
    [InlineData("<mspace/>", null)]
    public void Shapes(string markup, string? words)
        => Assert.Equal(words, MathMarkup.Read(markup)?.Words);

    [Fact]
    public void DeepOrHugeMarkup()
    {
        var deep = string.Concat(Enumerable.Repeat("<mrow>", 150)) + "<mi>x</mi>" + string.Concat(Enumerable.Repeat("</mrow>", 150));
        Assert.Equal("x", MathMarkup.Read(deep)?.Words);
        Assert.Null(MathMarkup.Parse(string.Concat(Enumerable.Repeat("<mrow>", 401)) + string.Concat(Enumerable.Repeat("</mrow>", 401))));
        var huge = MathMarkup.Read(string.Concat(Enumerable.Repeat("<mi>a</mi>", 2500)))!;
        Assert.Equal(MathKind.Unknown, huge.Tree.Kind);
        Assert.Equal(2000, huge.Tree.Parts.Count);
    }

    [Theory]
    [InlineData("3", "cube")]
    [InlineData("21", "21st")]
    [InlineData("12", "12th")]
    [InlineData("n", "n-th")]
    [InlineData("ν", "nu-th")]
    [InlineData("ab", null)]
    public void RootNames(string index, string? name)
        => Assert.Equal(name, MathSpeech.RootName(char.IsDigit(index[0]) ? MathNode.Mn(index) : MathNode.Mi(index)));

    [Fact]
    public void Ia2Attributes()
    {
        var attributes = MathMarkup.Ia2Attributes(@"tag:math;a\;b:1:2;;empty:;x\:y:z\");
        Assert.Equal(new Dictionary<string, string> { ["tag"] = "math", ["a;b"] = "1:2", ["empty"] = "", ["x:y"] = "z\\" }, attributes);
    }

    [Theory]
    [InlineData("so x² here", "x²", "x squared", "so x squared here")]
    [InlineData("so x + y here", "x+y", "x plus y", "so x plus y here")]   // spaces in the line are skipped
    [InlineData("ax² is", "x²", "x squared", "ax² is")]                    // runs into a letter
    [InlineData("so 𝑥𝑦 here", "𝑥𝑦", "x y", "so 𝑥𝑦 here")]               // words that are its own letters
    [InlineData("x", "x", "x", "x")]
    public void FormulasInALine(string line, string raw, string words, string said)
        => Assert.Equal(said, FormulaHighlight.Saying(line, [new(raw, words)]));

    [Fact]
    public void DrawnCopySaidOnce()
    {
        var formula = new FormulaHighlight.Formula("a≠b", "a is not equal to b");
        Assert.Equal("so a is not equal to b then", FormulaHighlight.Saying("so a≠b b = a then", [formula], drawnCopyFollows: true));
        var parts = FormulaHighlight.Parts("so a≠b then", [formula]);
        Assert.Equal([new("so", 0), new(" a is not equal to b ", -1), new("then", 7)], parts);
    }
}
