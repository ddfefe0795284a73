/*
 * Checks the shader project features against a small mod written under a fresh temp folder for
 * each test-class instance. The constructor writes three files and builds resources that pair each
 * absolute path with a logical "gfx/FX/..." path, and Dispose deletes the whole tree. The helpers
 * turn text offsets into positions, so expected ranges come from the same strings the features
 * read. Tests of include resolution, compile units and references build in-memory snapshots with
 * createSnapshot instead of using disk files.
 */
using System;
using System.IO;
using System.Linq;
using CWTools.Games;
using Microsoft.FSharp.Collections;
using Xunit;
using static CWTools.Games.PdxShaderProject;
using static CWTools.Utilities.Position;

namespace Tests;

/// <summary>
/// A small mod on disk: main.shader includes a.fxh, b.fxh and a missing file; b.fxh includes
/// main.shader back, closing a cycle.
/// </summary>
public class ShaderProjectTests : IDisposable
{
    /// <summary>
    /// VS_Main calls Helper from a.fxh, and Effect Broken names PS_Missing, which nothing declares;
    /// that yields the single unknown-reference error the validation test expects.
    /// </summary>
    private const string MainText =
        "Includes = {\n\t\"a.fxh\"\n\t\"missing.fxh\"\n}\n#include \"b.fxh\"\n\n" +
        "VertexShader = {\n\tMainCode VS_Main {\n\t\tInput = \"VS_IN\"\n\t\tOutput = \"VS_OUT\"\n\t\tConstantBuffers = { Common }\n" +
        "\t\tCode\n\t\t[[\n\t\t\tVS_OUT main( VS_IN In ) { VS_OUT o; o.pos = Helper( In.pos ); return o; }\n\t\t]]\n\t}\n}\n" +
        "Effect Standard {\n\tVertexShader = \"VS_Main\"\n}\n" +
        "Effect Broken {\n\tVertexShader = \"VS_Main\"\n\tPixelShader = \"PS_Missing\"\n}\n";
    /// <summary>
    /// Declares ConstantBuffer Common and defines Helper, with no includes and no references, so
    /// validating this file alone yields no errors.
    /// </summary>
    private const string AText = "ConstantBuffer Common {\n}\nCode\n[[\n\tfloat4 Helper( float4 x ) { return x * 2.0; }\n]]\n";
    /// <summary>
    /// Includes main.shader back, references VS_Main and calls Helper, so reference searches
    /// started in main.shader also find hits here.
    /// </summary>
    private const string BText = "Includes = { \"main.shader\" }\nEffect Other {\n\tVertexShader = \"VS_Main\"\n}\n" +
        "Code\n[[\n\tfloat4 UseIt() { return Helper( float4( 0, 0, 0, 0 ) ); }\n]]\n";

    /// <summary>
    /// The "N" format gives 32 hex digits with no hyphens, so each instance gets its own folder
    /// name.
    /// </summary>
    private readonly string root = Path.Combine(Path.GetTempPath(), "shaderproject-" + Guid.NewGuid().ToString("N"));
    private readonly string fx;
    private readonly Resource[] resources;

    public ShaderProjectTests()
    {
        // Mirrors the logical "gfx/FX/<name>" paths given to the resources below.
        fx = Path.Combine(root, "mod", "gfx", "FX");
        Directory.CreateDirectory(fx);
        File.WriteAllText(file("main.shader"), MainText);
        File.WriteAllText(file("a.fxh"), AText);
        File.WriteAllText(file("b.fxh"), BText);
        // Resources keep the order main, a, b; each pairs the absolute file path with its logical
        // path.
        resources = new[] { "main.shader", "a.fxh", "b.fxh" }.Select(n => new Resource(file(n), "gfx/FX/" + n)).ToArray();
    }

    /// <summary>
    /// Deleting recursively also removes the vanilla folder and symbolic link created by the first
    /// test.
    /// </summary>
    public void Dispose() => Directory.Delete(root, true);

    private string file(string name) => Path.Combine(fx, name);

    /// <summary>The start of every occurrence of word in text, as (file, line, column).</summary>
    private static (string, int, int)[] occurrences(string path, string text, string word) =>
        Enumerable.Range(0, text.Length).Where(i => string.CompareOrdinal(text, i, word, 0, word.Length) == 0)
            .Select(i => posFromOffset(text, i)).Select(p => (path, p.Line, p.Column)).ToArray();

    /// <summary>
    /// Keeps only the file and start of each range, so the result compares directly with the
    /// occurrences output.
    /// </summary>
    private static (string, int, int)[] starts(FSharpList<range> ranges) => ranges.Select(r => (r.FileName, r.StartLine, r.StartColumn)).ToArray();

    /// <summary>
    /// Returns the position of the nth match, counted from zero; nth = 2 gives the third.
    /// </summary>
    private static pos posOf(string text, string word, int nth = 0)
    {
        var i = -1;
        // Each pass searches from one past the previous hit, so the matches found may overlap.
        for (var n = 0; n <= nth; n++) i = text.IndexOf(word, i + 1, StringComparison.Ordinal);
        return posFromOffset(text, i);
    }

    /// <summary>
    /// The path serves as both the physical and the logical path.
    /// </summary>
    private static ShaderSnapshot snap(string path, string text, ShaderOrigin origin = ShaderOrigin.RuntimeInclude) =>
        createSnapshot(origin, path, path, text);

    [Fact]
    public void loadVanillaFxSources_reads_every_shader_file_under_gfx_once_and_skips_unreadable_ones()
    {
        var vanilla = Path.Combine(root, "vanilla");
        Directory.CreateDirectory(Path.Combine(vanilla, "gfx", "FX"));
        File.WriteAllText(Path.Combine(vanilla, "gfx", "FX", "x.fxh"), "// x");
        File.WriteAllText(Path.Combine(vanilla, "gfx", "y.shader"), "// y");
        File.WriteAllText(Path.Combine(vanilla, "gfx", "notes.txt"), "not a shader");
        // The link points at a file that does not exist, so it is an unreadable shader that the
        // loader must skip; notes.txt is skipped by its extension.
        File.CreateSymbolicLink(Path.Combine(vanilla, "gfx", "FX", "gone.fxh"), Path.Combine(vanilla, "nowhere"));
        try
        {
            PdxShaderFeatures.loadVanillaFxSources(vanilla);
            // Only file names and contents are compared, sorted, because the order of the sources
            // is not part of the contract.
            var sources = PdxShaderFeatures.vanillaShaderSources().Select(s => (fileName: Path.GetFileName(s.path), s.content)).OrderBy(s => s.fileName);
            // y.shader sits directly under gfx rather than in FX, so the search covers all of gfx.
            Assert.Equal(new[] { ("x.fxh", "// x"), ("y.shader", "// y") }, sources);
        }
        finally
        {
            // Both vanilla source caches are global state, so they are cleared even when the
            // assertions fail.
            PdxShaderFeatures.vanillaFxSources = FSharpList<PdxShaderFeatures.ShaderSource>.Empty;
            PdxShaderRuntime.setVanillaShaderSources(FSharpList<PdxShaderRuntime.ScriptSource>.Empty);
        }
    }

    [Fact]
    public void documentLinks_link_each_include_that_exists_to_its_file_uri()
    {
        var links = PdxShaderFeatures.documentLinks(resources, file("main.shader"), MainText);
        // missing.fxh is listed but produces no link, so only the two files that exist appear, in
        // text order.
        Assert.Equal(new[] { new Uri(file("a.fxh")).AbsoluteUri, new Uri(file("b.fxh")).AbsoluteUri }, links.Select(l => l.target));
        // The link range starts at the opening quote, not at the file name.
        Assert.Equal(posOf(MainText, "\"a.fxh\""), links.Head.range.Start);
    }

    [Fact]
    public void validateFromResources_reports_missing_includes_cycles_unknown_references_and_frontend_diagnostics()
    {
        var main = file("main.shader");
        var errors = PdxShaderFeatures.validateFromResources(resources, main, MainText);
        // The messages are sorted ordinally because their order is not asserted.
        var messages = errors.Select(e => e.message).OrderBy(m => m, StringComparer.Ordinal);
        Assert.Equal(new[]
        {
            $"Circular shader include: {main} -> {file("b.fxh")} -> {main}",
            "Include file \"missing.fxh\" is not loaded",
            "Unknown shader reference: PS_Missing"
        }, messages);
        var unknown = errors.Single(e => e.message.EndsWith("PS_Missing")).range;
        // The range runs from PS_Missing to the third quote-newline-brace in the text, which is
        // the closing quote after PS_Missing, so it covers only the name.
        Assert.Equal((posOf(MainText, "PS_Missing"), posOf(MainText, "\"\n}", 2)), (unknown.Start, unknown.End));
        Assert.Empty(PdxShaderFeatures.validateFromResources(resources, file("a.fxh"), AText));

        // This text has a stray #endif, an unclosed Effect block and a malformed HLSL function.
        var broken = "Effect E {\n#endif\nCode\n[[\n\tfloat4 f( { return 0; }\n]]\n";
        var tree = PdxShaderSyntax.parse("/m/broken.shader", broken);
        // The expected list concatenates the syntax, preprocessor and HLSL diagnostics in that
        // order.
        var expected = tree.diagnostics.Select(d => d.Message)
            .Concat(PdxShaderPreprocessor.analyze(tree).diagnostics.Select(d => d.Message))
            .Concat(PdxShaderHlsl.analyze("/m/broken.shader", tree).diagnostics.Select(d => d.Message)).ToList();
        // Requiring at least three messages keeps the equality below from passing on empty lists.
        Assert.True(expected.Count >= 3);
        // With no resources, validation returns exactly the front-end messages, in the same order.
        Assert.Equal(expected, PdxShaderFeatures.validateFromResources(Array.Empty<Resource>(), "/m/broken.shader", broken).Select(e => e.message));

        // A listed file that is gone is skipped, and the open document, under any spelling of its
        // path, is read from the editor text and not from its saved copy.
        File.AppendAllText(file("b.fxh"), "#include \"gone.fxh\"\n");
        // gone.fxh is listed as a resource, but it is never written to disk.
        var listed = resources.Append(new Resource(file("gone.fxh"), "gfx/FX/gone.fxh"));
        // Renaming the declaration in the editor text leaves the Effect's "VS_Main" unknown; the
        // assertion can only hold if the edited text is analysed instead of the saved file.
        var edited = MainText.Replace("MainCode VS_Main", "MainCode VS_New");
        Assert.Contains("Unknown shader reference: VS_Main",
            PdxShaderFeatures.validateFromResources(listed, main.Replace("/FX/", "/fx/"), edited).Select(e => e.message));
    }

    [Fact]
    public void references_at_a_main_code_or_an_hlsl_function_span_the_included_files_sorted_once()
    {
        var main = file("main.shader");
        var mainCode = PdxShaderFeatures.referencesAt(resources, posOf(MainText, "VS_Main"), main, MainText);
        // Hits come in file-path order (b.fxh before main.shader) and each appears once, even
        // though b.fxh includes main.shader back.
        Assert.Equal(occurrences(file("b.fxh"), BText, "VS_Main").Concat(occurrences(main, MainText, "VS_Main")), starts(mainCode));

        var helper = PdxShaderFeatures.referencesAt(resources, posOf(MainText, "Helper"), main, MainText);
        // An HLSL function reaches its definition in a.fxh and its call sites in b.fxh and
        // main.shader, again sorted by file.
        Assert.Equal(occurrences(file("a.fxh"), AText, "Helper").Concat(occurrences(file("b.fxh"), BText, "Helper")).Concat(occurrences(main, MainText, "Helper")), starts(helper));
    }

    [Fact]
    public void renameTargetAt_names_the_block_under_the_cursor_and_edits_its_references()
    {
        var main = file("main.shader");
        var at = posOf(MainText, "VS_Main");
        // The call returns an F# option, and .Value unwraps Some.
        var target = PdxShaderFeatures.renameTargetAt(resources, at, main, MainText).Value;
        Assert.Equal(("VS_Main", "MainCode"), (target.name, target.kind));
        // The rename range covers exactly the name, from its first character to its length.
        Assert.Equal((at, mkPos(at.Line, at.Column + "VS_Main".Length)), (target.range.Start, target.range.End));
        // The rename edits are exactly the reference set for the same position.
        Assert.Equal(PdxShaderFeatures.referencesAt(resources, at, main, MainText), target.edits);
        // A position with no renameable block under it yields null, which is how F# None appears
        // here.
        Assert.Null(PdxShaderFeatures.renameTargetAt(resources, mkPos(6, 0), main, MainText));
    }

    [Fact]
    public void signatureHelpAt_describes_the_intrinsic_being_called()
    {
        var text = "Code\n[[\n\tfloat4 f( float4 a ) { return mul( a,  ); }\n]]\n";
        // Offset of "a,  " plus 3 lands on the second space, inside the empty second argument
        // after one comma, so the active parameter is 1.
        var help = PdxShaderFeatures.signatureHelpAt(Array.Empty<Resource>(), posFromOffset(text, text.IndexOf("a,  ", StringComparison.Ordinal) + 3), "/m/s.shader", text).Value;
        Assert.StartsWith("mul(", help.label);
        Assert.Equal(1, help.activeParameter.Value);
        Assert.False(string.IsNullOrEmpty(help.documentation.Value.text));

        // The active parameter is the argument the cursor is in, not the count of those written.
        text = "Code\n[[\n\tfloat4 g( float4 v, float h ) { return float4(v.x, h, v.z, 1.0); }\n]]\n";
        // A local helper that returns the active parameter at a text offset.
        int activeAt(int offset) => PdxShaderFeatures.signatureHelpAt(Array.Empty<Resource>(), posFromOffset(text, offset), "/m/s.shader", text).Value.activeParameter.Value;
        Assert.Equal(0, activeAt(text.IndexOf("v.x", StringComparison.Ordinal) + 1));
        // The cursor just after h is in argument 1, even though two more arguments follow it.
        Assert.Equal(1, activeAt(text.IndexOf("h, v.z", StringComparison.Ordinal) + 1));
    }

    [Fact]
    public void includes_resolve_against_the_including_folder_an_ancestor_or_a_path_suffix()
    {
        var main = createSnapshot(ShaderOrigin.CurrentDocument, file("main.shader"), "gfx/FX/main.shader", MainText);
        var entries = extractIncludes(main).ToList();
        // Entries come in text order: the Includes block first, then the #include directive.
        Assert.Equal(new[] { "a.fxh", "missing.fxh", "b.fxh" }, entries.Select(e => e.rawValue));
        // Each entry's offset and length cover the quoted string, quotes included.
        Assert.Equal(new[] { "\"a.fxh\"", "\"missing.fxh\"", "\"b.fxh\"" }, entries.Select(e => MainText.Substring(e.startOffset, e.Length)));
        // An include that cannot be found has no resolved path, which shows up as null through ?.
        Assert.Equal(new[] { file("a.fxh"), null, file("b.fxh") }, entries.Select(e => e.resolvedPath?.Value));
        Assert.Equal(new[] { "gfx/FX/a.fxh", null, "gfx/FX/b.fxh" }, entries.Select(e => e.resolvedLogicalPath?.Value));

        Directory.CreateDirectory(Path.Combine(fx, "sub"));
        var deepText = "#include \"gfx/FX/a.fxh\"\n";
        // deep.fxh sits in a sub folder but includes "gfx/FX/a.fxh", which resolves through the
        // logical root rather than the including folder.
        var deep = createSnapshot(ShaderOrigin.CurrentDocument, Path.Combine(fx, "sub", "deep.fxh"), "gfx/FX/sub/deep.fxh", deepText);
        var deepEntry = extractIncludes(deep).Single();
        Assert.Equal((file("a.fxh"), "gfx/FX/a.fxh"), (deepEntry.resolvedPath.Value, deepEntry.resolvedLogicalPath.Value));

        var a = snap(file("a.fxh"), AText);
        // a.fxh appears twice under the same path, and only the first snapshot becomes a
        // candidate.
        var snapshots = ListModule.OfSeq(new[] { a, snap(file("a.fxh"), AText), deep });
        // sub holds no a.fxh, so the bare name resolves by matching a path suffix.
        var bySuffix = Assert.IsType<IncludeResolution.Resolved>(resolveInclude(snapshots, deep, "a.fxh"));
        Assert.Same(a, Assert.Single(bySuffix._candidates));
        Assert.IsType<IncludeResolution.Unresolved>(resolveInclude(snapshots, deep, "missing.fxh"));

        var modCopy = snap("/mod/jomini/x.fxh", "");
        var vanillaCopy = snap("/vanilla/jomini/x.fxh", "");
        // Both copies share the suffix jomini/x.fxh; resolving from modCopy returns only
        // vanillaCopy, not the including file itself.
        var overriding = Assert.IsType<IncludeResolution.Resolved>(resolveInclude(ListModule.OfSeq(new[] { modCopy, vanillaCopy }), modCopy, "jomini/x.fxh"));
        Assert.Same(vanillaCopy, Assert.Single(overriding._candidates));
    }

    [Fact]
    public void an_include_several_files_answer_is_ambiguous_and_takes_the_first()
    {
        var one = snap("/x/one/c.fxh", "");
        var main = snap("/y/main.shader", "Includes = { \"c.fxh\" }\n");
        // c.fxh has two snapshots at one path and one at another path, so there are two distinct
        // candidates.
        var unit = buildCompileUnit(ListModule.OfSeq(new[] { one, snap("/x/one/c.fxh", ""), snap("/x/two/c.fxh", ""), main }), main);
        // The first candidate is still walked, after main.
        Assert.Equal(new[] { main, one }, unit.units);
        var problem = Assert.IsType<IncludeProblem.AmbiguousInclude>(Assert.Single(unit.includeProblems));
        Assert.Equal(new[] { "/x/one/c.fxh", "/x/two/c.fxh" }, problem._candidates);
        // The message reports the candidate count and lists the distinct paths.
        Assert.Equal("Include file \"c.fxh\" is ambiguous (2 candidates: /x/one/c.fxh, /x/two/c.fxh)", problem.message);
    }

    [Fact]
    public void include_cycles_are_reported_with_their_path_and_not_followed()
    {
        var a = snap("/c/a.fxh", "Includes = { \"b.fxh\" }\n");
        var b = snap("/c/b.fxh", "Includes = { \"a.fxh\" }\n");
        var self = snap("/c/s.fxh", "#include \"s.fxh\"\n");
        var top = snap("/c/top.shader", "Includes = { \"a.fxh\" }\n");
        var snapshots = ListModule.OfSeq(new[] { top, a, b, self });

        var unit = buildCompileUnit(snapshots, top);
        // b's include of a.fxh closes the cycle and is not followed again, so each file appears
        // once.
        Assert.Equal(new[] { top, a, b }, unit.units);
        var cycle = Assert.IsType<IncludeProblem.CyclicInclude>(Assert.Single(unit.includeProblems));
        // The problem is reported at b's include entry: "Includes = { " is 13 characters, and the
        // quoted "a.fxh" is 7 long.
        Assert.Equal(("/c/b.fxh", 13, 7), (cycle._includingPath, cycle.startOffset, cycle.length));
        // The cycle path starts at the first repeated file, so top is not part of it.
        Assert.Equal(new[] { "/c/a.fxh", "/c/b.fxh", "/c/a.fxh" }, cycle.cycle.Value);

        var selfUnit = buildCompileUnit(snapshots, self);
        Assert.Equal(new[] { self }, selfUnit.units);
        Assert.Equal(new[] { "/c/s.fxh", "/c/s.fxh" }, Assert.Single(selfUnit.includeProblems).cycle.Value);
    }

    [Fact]
    public void include_depth_and_file_budgets_stop_the_walk()
    {
        // Forty files each include the next one: f0 includes f1, and so on up to f39.
        var chain = ListModule.OfSeq(Enumerable.Range(0, 40).Select(i => snap($"/d/f{i}.fxh", $"Includes = {{ \"f{i + 1}.fxh\" }}\n")));
        var deep = buildCompileUnit(chain, chain.Head);
        // The walk holds f0 through f32 (33 files) and stops when f32 tries to include f33 at
        // depth limit 32.
        Assert.Equal(33, deep.units.Length);
        var depth = Assert.IsType<IncludeProblem.IncludeBudgetExceeded>(Assert.Single(deep.includeProblems));
        Assert.Equal(("/d/f32.fxh", "depth", 32), (depth._includingPath, depth._budget, depth._limit));
        Assert.Equal("Include depth budget exceeded while resolving \"f33.fxh\" (limit 32)", depth.message);

        // A single hub includes 300 empty leaves, so the walk tests the file count rather than the
        // depth.
        var hub = snap("/h/hub.shader", "Includes = {" + string.Concat(Enumerable.Range(0, 300).Select(i => $" \"g{i}.fxh\"")) + " }\n");
        var leaves = Enumerable.Range(0, 300).Select(i => snap($"/h/g{i}.fxh", ""));
        var wide = buildCompileUnit(ListModule.OfSeq(leaves.Prepend(hub)), hub);
        // The file budget admits 256 units, the hub plus 255 leaves, so 300 - 255 = 45 includes
        // are refused.
        Assert.Equal(256, wide.units.Length);
        Assert.Equal(45, wide.includeProblems.Length);
        Assert.All(wide.includeProblems, p => Assert.Equal("file", Assert.IsType<IncludeProblem.IncludeBudgetExceeded>(p)._budget));
    }

    [Fact]
    public void references_resolve_to_the_current_document_first_then_by_file()
    {
        var lib = snap("/a/lib.fxh", "VertexShader = {\n\tMainCode VS_Main {\n\t}\n}\n");
        var text = "VertexShader = {\n\tMainCode VS_Main {\n\t}\n}\nEffect E {\n\tVertexShader = \"VS_Main\"\n\tPixelShader = \"PS_None\"\n}\n";
        var current = snap("/z/main.shader", text, ShaderOrigin.CurrentDocument);
        var units = ListModule.OfSeq(new[] { lib, current });
        // Declarations are gathered from every unit, so VS_Main is declared twice, once in lib and
        // once in the current document.
        var declarations = ListModule.OfSeq(units.SelectMany(s => s.runtime.declarations));
        var resolved = PdxShaderRuntime.resolveSemanticReferences(units, declarations, current.runtime.references).ToList();

        Assert.Equal(new[] { "VS_Main", "PS_None" }, resolved.Select(r => r.Name));
        // The definition in the current document comes before the one in lib.fxh.
        Assert.Equal(new[] { "/z/main.shader", "/a/lib.fxh" }, resolved[0].Definitions.Select(d => d.FilePath));
        Assert.Equal("VertexMainCode:VS_Main", resolved[0].symbol.Value.Id);
        // The reference range runs from the second VS_Main, inside the Effect, up to its closing
        // quote.
        Assert.Equal((posOf(text, "VS_Main", 1), posOf(text, "\"\n\tPixel")), (resolved[0].Range.Start, resolved[0].Range.End));
        // An unresolved reference stays in the results, with no definitions.
        Assert.Empty(resolved[1].Definitions);
    }

    [Fact]
    public void references_no_platform_enables_are_not_reported()
    {
        // NEVER_DEFINED is enabled under no platform variant, so Nope goes unreported, while the
        // PDX_OPENGL region is checked and Seen is reported.
        var text = "#ifdef NEVER_DEFINED\nEffect Hidden {\n\tPixelShader = \"Nope\"\n}\n#endif\n" +
                   "#ifdef PDX_OPENGL\nEffect Shown {\n\tPixelShader = \"Seen\"\n}\n#endif\n";
        var messages = PdxShaderFeatures.validateFromResources(Array.Empty<Resource>(), "/m/p.shader", text).Select(e => e.message);
        Assert.Equal(new[] { "Unknown shader reference: Seen" }, messages);
    }
}
