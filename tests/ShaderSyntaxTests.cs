/*
 * Checks the shader lexer, parser and preprocessor on in-memory strings. parse returns lossless
 * tokens, a tree of blocks, properties and HLSL regions, and syntax diagnostics. analyze works on
 * that tree and returns conditional regions, each with a presence condition, plus coded
 * diagnostics. The D, Not and And helpers build the expected conditions.
 */
using System.Linq;
using CWTools.Games;
using Xunit;
using static CWTools.Games.PdxShaderPreprocessor;
using static CWTools.Games.PdxShaderSyntax;

namespace Tests;

public class ShaderSyntaxTests
{
    [Fact]
    public void documentSymbols_lists_includes_directives_and_blocks_in_document_order()
    {
        var text = "Includes = { \"a.fxh\" }\n#define LIGHTS 4\nVertexShader = {\n\tMainCode VS {\n\t\tCode [[ void main() {} ]]\n\t}\n}\nEffect Standard { VertexShader = \"VS\" }\n";
        var names = PdxShaderFeatures.documentSymbols("a.shader", text).Select(s => s.name);
        // The nested MainCode VS is not among the names.
        Assert.Equal(new[] { "Includes", "#define", "VertexShader", "Effect Standard" }, names);
    }

    [Fact]
    public void lexer_is_lossless_and_reports_unclosed_string_and_comment()
    {
        // The text mixes CRLF, a backslash-continued #define, a [[ ]] region, line and block
        // comments, an escaped quote, and then a string and a comment that are never closed.
        var text = "Effect X = { a = 1.5e-3 }\r\n#define M(x) \\\n  x\n[[ if (a <<= b) ]] // c\n/* b */ \"s\\\"q\" \"open\n/* never";
        var tree = parse("a.shader", text);
        var (tokens, diagnostics) = (tree.tokens, tree.diagnostics);
        // Concatenating the token texts must rebuild the input exactly, with nothing dropped.
        Assert.Equal(text, string.Concat(tokens.Select(t => t.text)));
        var kinds = tokens.Select(t => t.kind).ToHashSet();
        Assert.Equal(10, kinds.Count);
        // The continuation keeps the directive as a single Preprocessor token across the newline.
        Assert.Equal("#define M(x) \\\n  x", tokens.Single(t => t.kind == ShaderTokenKind.Preprocessor).text);
        Assert.Contains(tokens, t => t.kind == ShaderTokenKind.Number && t.text == "1.5e-3");
        // <<= is read as one symbol, not as < followed by <=.
        Assert.Contains(tokens, t => t.kind == ShaderTokenKind.Symbol && t.text == "<<=");
        Assert.Equal(new[] { SyntaxDiagnosticKind.UnclosedString, SyntaxDiagnosticKind.UnclosedComment }, diagnostics.Select(d => d.Kind));
        // The unclosed string's span runs from its quote to the end of the line.
        Assert.Equal("\"open", text.Substring(diagnostics.Head.Span.Start, diagnostics.Head.Span.Length));
    }

    [Fact]
    public void parser_builds_named_blocks_properties_regions_and_include_entries()
    {
        var text = "Includes = { \"x/a.fxh\" }\nMainCode \"PS\" { Input = \"VS_OUT\" Path = \"a b\" N = 2 Code [[\n#ifdef A\n// hlsl\nfloat f; ]] }";
        var tree = parse("a.shader", text);
        Assert.Empty(tree.diagnostics);
        var include = Assert.IsType<ShaderSyntaxNode.FileDirective>(tree.root.children[0]);
        Assert.Equal(("x/a.fxh", "\"x/a.fxh\""), (include.Item.value, text.Substring(include.Item.startOffset, include.Item.endOffset - include.Item.startOffset)));
        var block = Assert.IsType<ShaderSyntaxNode.BlockHeader>(tree.root.children[1]);
        Assert.Equal((ShaderNodeKind.MainCode, "PS", text.Length), (block.Kind, block.Item.name.Value, block.Item.endOffset));
        var name = Assert.IsType<ShaderSyntaxNode.Token>(block.children[0]);
        // The name token keeps its quotes but has the Identifier role.
        Assert.Equal(("\"PS\"", ShaderTokenKind.Identifier), (name.Item1.text, name.Item2.Value));
        var roles = block.children.Where(c => c.Kind == ShaderNodeKind.Property)
            .Select(c => (c.Key.Value, ((ShaderSyntaxNode.Token)c.children.Head).Item2.Value));
        // A quoted "VS_OUT" has the Identifier role, while "a b" has the String role.
        Assert.Equal(new[] { ("Input", ShaderTokenKind.Identifier), ("Path", ShaderTokenKind.String), ("N", ShaderTokenKind.Number) }, roles);
        var region = block.children.Last();
        Assert.Equal((ShaderNodeKind.HlslRegion, "Code"), (region.Kind, region.Key.Value));
        // The region ends just past its closing brackets.
        Assert.Equal(text.LastIndexOf("]]") + 2, region.Span.End);
        Assert.IsType<ShaderSyntaxNode.Preprocessor>(region.children[0]);
        // Inside the region, #ifdef becomes a Preprocessor node, and the comment becomes a
        // LineComment token.
        Assert.Equal(ShaderTokenKind.LineComment, ((ShaderSyntaxNode.Token)region.children[1]).Item2.Value);
    }

    [Fact]
    public void parser_reports_each_structural_problem_and_recovers()
    {
        SyntaxDiagnosticKind[] kinds(string text) => parse("a.shader", text).diagnostics.Select(d => d.Kind).ToArray();
        // The stray } and ]] each report their own error, and parsing continues between them.
        Assert.Equal(new[] { SyntaxDiagnosticKind.UnexpectedCloser, SyntaxDiagnosticKind.UnexpectedCloser }, kinds("} a = 1 ]]"));
        Assert.Equal(new[] { SyntaxDiagnosticKind.MissingName }, kinds("Effect { a = b }"));
        // The region is reported before the block that encloses it.
        Assert.Equal(new[] { SyntaxDiagnosticKind.UnclosedRegion, SyntaxDiagnosticKind.UnclosedBlock }, kinds("Effect E { Code [[ } "));
        var tree = parse("a.shader", "Effect E {\n");
        var block = Assert.IsType<ShaderSyntaxNode.BlockHeader>(tree.root.children.Single());
        // The unclosed-block error sits at the opening brace, offset 9.
        Assert.Equal(new TextSpan(9, 10), tree.diagnostics.Single().Span);
        // The block still extends to the end of the 11-character text.
        Assert.Equal(11, block.Item.endOffset);
    }

    static PresenceCondition D(string name) => new PresenceCondition.Defined(name);
    static PresenceCondition Not(PresenceCondition c) => new PresenceCondition.Not(c);
    static PresenceCondition And(PresenceCondition l, PresenceCondition r) => new PresenceCondition.And(l, r);

    [Fact]
    public void preprocessor_gives_nested_regions_their_conjoined_conditions()
    {
        var text = "#ifdef A\na\n#ifndef B\nb\n#else\nc\n#endif\n#elif defined(C) && !D\nd\n#else\ne\n#endif\n";
        var result = analyze(parse("a.fxh", text));
        Assert.Empty(result.diagnostics);
        // Each region's text is trimmed, so the expected strings leave out the surrounding
        // newlines.
        var regions = result.regions.Select(r => (r.Condition, text.Substring(r.Span.Start, r.Span.Length).Trim())).ToArray();
        var notA = Not(D("A"));
        Assert.Equal(new (PresenceCondition, string)[]
        {
            (D("A"), "a\n#ifndef B\nb\n#else\nc\n#endif"),
            (And(D("A"), Not(D("B"))), "b"),
            (And(D("A"), Not(Not(D("B")))), "c"),
            (And(notA, And(D("C"), Not(D("D")))), "d"),
            (Not(new PresenceCondition.Or(D("A"), And(D("C"), Not(D("D"))))), "e"),
        }, regions);
        // The first default platform variant is the one that enables PDX_OPENGL.
        var opengl = defaultPlatformVariants.Head;
        // An opaque conjunct does not make the condition false.
        Assert.True(isEnabled(And(D("PDX_OPENGL"), new PresenceCondition.Opaque("X > 1")), opengl));
        Assert.False(isEnabled(D("PDX_DIRECTX_11"), opengl));
    }

    [Fact]
    public void preprocessor_reports_unbalanced_chains_and_keeps_unknown_expressions_opaque()
    {
        var text = "#endif\n#if X > 1 // c\n#else\n#else\n#elif Y\n#if (defined P || Q)\n";
        var result = analyze(parse("a.fxh", text));
        Assert.Equal(new[] { "CWFX201", "CWFX203", "CWFX202", "CWFX202", "CWFX203" }, result.diagnostics.Select(d => d.Code));
        // The first of the five diagnostics is the stray #endif.
        Assert.Equal("#endif without #if", result.diagnostics.Head.Message);
        // The trailing // c comment is not part of the opaque expression text.
        Assert.Equal(new PresenceCondition.Opaque("X > 1"), result.regions.Head.Condition);
        Assert.Equal(new[] { "X" }, symbols(result.regions.Head.Condition));
        var last = result.regions.Last().Condition;
        // The last region's condition includes the enclosing X and Y tests, and symbols lists its
        // names sorted.
        Assert.Equal(new[] { "P", "Q", "X", "Y" }, symbols(last));
        // Both "defined P" without parentheses and a bare Q become Defined tests.
        Assert.Equal(new PresenceCondition.Or(D("P"), D("Q")), ((PresenceCondition.And)last).right);
    }
}
