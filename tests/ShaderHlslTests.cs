/*
 * Tests PdxShaderHlsl.analyze on parsed shader text and PdxShaderFeatures.inlayHints. It covers
 * symbols with their kinds and ids, nested scopes, reference resolution with shadowing, call spans
 * and arguments, and bracket diagnostics. Positions are character offsets into the text, found
 * with IndexOf.
 */
using System.Linq;
using CWTools.Games;
using Xunit;
using static CWTools.Games.PdxShaderHlsl;

namespace Tests;

public class ShaderHlslTests
{
    private const string Path = "mod/gfx/FX/hlsl.fxh";

    private static HlslAnalysis Analyze(string text) =>
        analyze(Path, PdxShaderSyntax.parse(Path, text));

    [Fact]
    public void inlayHints_label_functions_structs_variables_and_parameters()
    {
        var text = "Code [[\nstruct VS_OUT { float4 pos : SV_POSITION; };\nfloat4 Shade(in float3 n, float k) : SV_Target\n{\n    float3 d = n * k;\n    return float4(d, 1);\n}\n]]";
        // Each hint is printed with the text its span covers.
        var hints = PdxShaderFeatures.inlayHints(Path, text)
            .Select(h => h.label + " " + text.Substring(h.span.Start, h.span.Length)).ToList();
        // Hints follow text order and go only to declarations. The call float4(d, 1) and the uses
        // of n and k get none.
        Assert.Equal(new[] { "struct VS_OUT", "function Shade", "parameter n", "parameter k", "variable d" }, hints);
    }

    [Fact]
    public void scopes_nest_and_references_resolve_to_the_innermost_visible_symbol()
    {
        var text = "Code [[\n#define USE_FOG 1\nTexture2D Tex : register(t0);\nSamplerState Samp;\nstatic const float k = 1.0;\n"
                   + "float f(float x) { float k = x; for (int i = 0; i < 2; i++) { k += mul(k, i); } return lerp(k, x, Tex.Sample(Samp, x).r); }\n"
                   + "float g() { return k + f(k) + mul(k, ); }\n]]";
        var a = Analyze(text);
        int At(string s, int nth = 0)
        {
            var i = -1;
            // Each pass restarts IndexOf one past the previous hit to reach the nth occurrence,
            // counted from 0. For example, occurrence 1 of "{" is the loop body's brace.
            for (var n = 0; n <= nth; n++) i = text.IndexOf(s, i + 1, System.StringComparison.Ordinal);
            return i;
        }
        HlslSymbol Sym(string name, HlslSymbolKind kind) => a.Symbols.Single(s => s.Name == name && s.Kind == kind);
        HlslReference Ref(int at) => a.References.Single(r => r.Span.Start == at);

        // Global symbols get "hlsl:" plus their name as id. The local k below instead uses path,
        // start offset and name.
        Assert.Equal("hlsl:USE_FOG", Sym("USE_FOG", HlslSymbolKind.MacroSymbol).Id);
        Assert.Equal("hlsl:Tex", Sym("Tex", HlslSymbolKind.ResourceSymbol).Id);
        Assert.Equal("hlsl:Samp", Sym("Samp", HlslSymbolKind.SamplerSymbol).Id);
        Assert.Equal("hlsl:k", Sym("k", HlslSymbolKind.GlobalVariableSymbol).Id);
        var f = Sym("f", HlslSymbolKind.FunctionSymbol);
        // The function's type prints as float, and its one parameter as name then type.
        Assert.Equal(("hlsl:f", "float", "x float"), (f.Id, f.Type.ToString(), string.Join(",", f.Parameters.Select(p => p.Name + " " + p.Type))));

        // Scope 0 is the file; f's body holds x and the local k; the loop body nests in it.
        var body = a.Scopes.Single(s => s.Span.Start == At("{"));
        var loop = a.Scopes.Single(s => s.Span.Start == At("{", 1));
        Assert.Equal((0, text.Length), (a.Scopes.Head.Span.Start, a.Scopes.Head.Span.End));
        // Both Parent values are options: f's body hangs off scope 0, and the loop body hangs off
        // f's body.
        Assert.Equal((0, body.Id), (body.Parent.Value, loop.Parent.Value));
        var x = Sym("x", HlslSymbolKind.Parameter);
        var local = Sym("k", HlslSymbolKind.Variable);
        // i is declared in the for header, before the loop's brace, so it belongs to f's body
        // scope.
        Assert.Equal((body.Id, body.Id, body.Id), (x.ScopeId, local.ScopeId, Sym("i", HlslSymbolKind.Variable).ScopeId));
        Assert.Equal(Path + ":" + local.Span.Start + ":k", local.Id);

        // Inside f the local k shadows the global, even from the inner loop; in g it does not.
        Assert.Equal(local.Id, Ref(At("k +=")).CandidateIds.Single());
        Assert.Equal(local.Id, Ref(At("k, i")).CandidateIds.Single());
        Assert.Equal("hlsl:k", Ref(At("k + f")).CandidateIds.Single());
        // "x; for" is the use of x in "float k = x;".
        Assert.Equal(x.Id, Ref(At("x; for")).CandidateIds.Single());

        // Calls: span through ')' and top-level arguments; an empty argument is not counted;
        // members after '.', declaration names and types in type position are no references.
        var lerp = Ref(At("lerp"));
        // CallSpan runs from lerp to just past its closing ')', three characters after the start
        // of ".r);".
        Assert.Equal((At("lerp"), At(".r);") + 3), (lerp.CallSpan.Start, lerp.CallSpan.End));
        // Commas inside the nested Sample call do not split lerp's arguments.
        Assert.Equal(new[] { "k", "x", "Tex.Sample(Samp, x).r" }, lerp.Arguments.Select(s => text.Substring(s.Start, s.Length)));
        Assert.Single(Ref(At("mul(k, )")).Arguments);
        // mul has no declaration in this text, yet its reference still gets the candidate id
        // hlsl:mul.
        Assert.Equal("hlsl:mul", Ref(At("mul")).CandidateIds.Single());
        Assert.DoesNotContain(a.References, r => r.Name is "Sample" or "r" or "float" or "int" || r.Span.Start == f.Span.Start || r.Span.Start == local.Span.Start);
        Assert.Contains(a.References, r => r.Name == "f" && r.CandidateIds.Single() == "hlsl:f");
        // The empty argument in the mul call raises no diagnostic.
        Assert.Empty(a.diagnostics);
    }

    [Fact]
    public void unbalanced_brackets_inside_a_region_are_reported()
    {
        var text = "Code [[\nfloat f(float a[2]) { return g(a[0]; }\n}\nfloat h( { c]; }\n]]";
        var got = Analyze(text).diagnostics.Select(d => (d.Code, d.Message, text.Substring(d.Span.Start, d.Span.Length)));
        // Diagnostics come in text order, each spanning one bracket. g( is never closed, the lone
        // '}' line has no opener, h( is never closed, and the ']' after c has no '['.
        Assert.Equal(new[]
        {
            ("CWFX301", "Unclosed '('", "("),
            ("CWFX301", "Unexpected '}'", "}"),
            ("CWFX301", "Unclosed '('", "("),
            ("CWFX301", "Unexpected ']'", "]")
        }, got);
    }
}
