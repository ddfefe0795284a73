/*
 * Tests the PdxShaderFeatures editor features on small inline shader texts. The features covered
 * are file detection by extension, semantic token types, folding ranges, selection ranges, and the
 * formatter. Results are checked by start line and column, by token offset, or as exact output
 * strings.
 */
using System.Linq;
using CWTools.Games;
using Xunit;
using static CWTools.Utilities.Position;

namespace Tests;

public class ShaderFeaturesTests
{
    private const string Path = "/mod/gfx/FX/test.shader";

    [Fact]
    public void isShaderFile_accepts_shader_and_fxh_in_any_case()
    {
        Assert.True(PdxShaderFeatures.isShaderFile.Invoke("gfx/FX/a.shader"));
        Assert.True(PdxShaderFeatures.isShaderFile.Invoke("gfx/FX/B.FXH"));
        Assert.False(PdxShaderFeatures.isShaderFile.Invoke("gfx/FX/a.txt"));
        // A bare name 'shader' with no extension is rejected.
        Assert.False(PdxShaderFeatures.isShaderFile.Invoke("gfx/FX/shader"));
    }

    [Fact]
    public void semanticTokens_classify_dsl_and_hlsl_tokens_in_text_order()
    {
        var text = "// c\nSampler S {\n\tIndex = 1\n\tMagFilter = \"Linear\"\n}\nCode [[\nstruct P { float4 pos; };\nfloat4 f(P p) { return p.pos * 2; }\n]]\n";
        var tokens = PdxShaderFeatures.semanticTokens(Path, text).ToList();
        // typeAt takes the single token that starts at the first match of word at or after from,
        // so each probe uses a spelling whose first occurrence is the token wanted.
        int typeAt(string word, int from = 0) => tokens.Single(t => t.start == text.IndexOf(word, from, System.StringComparison.Ordinal)).tokenType;

        Assert.Equal(tokens.OrderBy(t => t.start).Select(t => t.start), tokens.Select(t => t.start));
        Assert.Equal(14, typeAt("// c"));
        Assert.Equal(13, typeAt("1"));
        Assert.Equal(12, typeAt("\"Linear\""));
        Assert.Equal(15, typeAt("="));
        Assert.Equal(7, typeAt("struct"));
        // In "P {", the struct's name gets the same type number as float4.
        Assert.Equal(4, typeAt("P {"));
        Assert.Equal(4, typeAt("float4"));
        // "f(" is the function name, and "p)" below is its parameter.
        Assert.Equal(1, typeAt("f("));
        Assert.Equal(2, typeAt("p)"));
    }

    [Fact]
    public void foldingRanges_give_one_range_per_multi_line_block_or_region()
    {
        var text = "A = { x = 1 }\nEffect E {\n\tB = {\n\t\ty = 2\n\t}\n}\nCode [[\nfloat x;\n]]\n";
        var ranges = PdxShaderFeatures.foldingRanges(Path, text).Select(r => (r.StartLine, r.EndLine));
        Assert.Equal(new[] { (2, 6), (3, 5), (7, 9) }, ranges.OrderBy(r => r));
    }

    [Fact]
    public void selectionRangesAt_widens_from_the_cursor_to_the_document()
    {
        var text = "Effect E {\n\tB = {\n\t\ty = 2\n\t}\n}\n";
        // Column 3 is just past y on the third line, and the innermost range starts at y, column
        // 2.
        var chain = PdxShaderFeatures.selectionRangesAt(mkPos(3, 3), Path, text).ToList();
        Assert.True(chain.Count >= 4);
        Assert.Equal((3, 2), (chain[0].StartLine, chain[0].StartColumn));
        Assert.Equal((1, 0), (chain[^1].StartLine, chain[^1].StartColumn));
        for (var i = 1; i < chain.Count; i++)
        {
            Assert.True(rangeContainsRange(chain[i], chain[i - 1]));
            Assert.NotEqual(chain[i], chain[i - 1]);
        }
    }

    [Fact]
    public void formatDocument_reindents_by_depth_and_keeps_comments_blank_lines_and_crlf()
    {
        // The input mixes indents, has a comment containing '{', a blank line, and an
        // over-indented final '}'.
        var text = "Effect E {\r\n  // note {\r\nVertexShader = \"VS\"\r\n\r\n      B = {\r\n x = 1\r\n   }\r\n        }\r\n";
        var expected = "Effect E {\r\n    // note {\r\n    VertexShader = \"VS\"\r\n\r\n    B = {\r\n        x = 1\r\n    }\r\n}\r\n";
        // Passing true with 4 indents with four spaces per level. Passing false indents with one
        // tab per level, as the replaced expectation shows.
        var formatted = PdxShaderFeatures.formatDocument(true, 4, Path, text);
        Assert.Equal(expected, formatted);
        // Formatting already formatted text changes nothing.
        Assert.Equal(formatted, PdxShaderFeatures.formatDocument(true, 4, Path, formatted));
        Assert.Equal(expected.Replace("\r\n", "\n").Replace("        ", "\t\t").Replace("    ", "\t"),
            PdxShaderFeatures.formatDocument(false, 4, Path, text.Replace("\r\n", "\n")));
        // A line that closes more than it opens, closer not first, lowers the level too.
        var trailingCloser = "Effect X {\nVertexShader = \"VS_A\"\nBlendState = { A = yes\nB = no }\n}\nCode\n[[\nfloat f() { return 1; }\n]]";
        // BlendState opens a block, yet "B = no }" stays at level 1 because of its trailing
        // closer, and the last '}' returns to level 0. The code line inside the Code region is
        // indented one level.
        var trailingExpected = "Effect X {\n    VertexShader = \"VS_A\"\n    BlendState = { A = yes\n    B = no }\n}\nCode\n[[\n    float f() { return 1; }\n]]";
        Assert.Equal(trailingExpected, PdxShaderFeatures.formatDocument(true, 4, Path, trailingCloser));
        Assert.Equal(trailingExpected, PdxShaderFeatures.formatDocument(true, 4, Path, trailingExpected));
    }
}
