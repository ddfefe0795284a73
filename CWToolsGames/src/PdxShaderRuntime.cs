/*
 * Collects the named declarations and cross-block references of shader files, and links references
 * to declarations by string id. declarationsIn walks a file's syntax tree for named blocks, tying
 * each MainCode to the stage block around it, and adds the top-level HLSL symbols.
 * semanticReferencesIn records the names that Effects and MainCodes use, marking each live or not
 * by the preprocessor regions. Both run once per snapshot and are read back through it.
 * resolveSemanticReferences then matches reference target ids to declaration ids. buildModel
 * assembles the project's snapshots from resources, editor overlays and a shared list of vanilla
 * sources.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.FSharp.Collections;
using Microsoft.FSharp.Core;
using static CWTools.Utilities.Position;

namespace CWTools.Games
{
    /// <summary>
    /// What the shader files declare and how their blocks name one another, across a project.
    /// </summary>
    public static class PdxShaderRuntime
    {
        /// <summary>
        /// Member names become part of declaration ids, and semanticReferencesIn spells its target
        /// prefixes with the same names, so renaming a member breaks the matching.
        /// </summary>
        public enum ShaderDeclarationKind
        {
            VertexMainCode,
            PixelMainCode,
            GeometryMainCode,
            ConstantBuffer,
            VertexStruct,
            BlendState,
            DepthStencilState,
            RasterizerState,
            Sampler,
            Effect,
            HlslFunction,
            HlslStruct,
            HlslGlobal,
            HlslMacro
        }

        /// <summary>
        /// Id is the key that resolveSemanticReferences matches on. Range covers the name token
        /// when the block has one.
        /// </summary>
        public sealed record ShaderDeclaration(
            string Id,
            string Name,
            ShaderDeclarationKind Kind,
            string FilePath,
            PdxShaderProject.ShaderOrigin Origin,
            range Range);

        /// <summary>The tags the unresolved-reference messages are chosen by.</summary>
        public enum ShaderSemanticReferenceKind
        {
            /// <summary>
            /// The values are set explicitly, so reordering the members does not change them.
            /// </summary>
            EffectVertexShader = 0,
            EffectPixelShader = 1,
            EffectGeometryShader = 2,
            EffectRenderState = 3,
            MainCodeConstantBuffer = 4
        }

        /// <summary>The syntax node a reference was read from, with its file and text.</summary>
        public sealed record PackedNode(string filepath, PdxShaderSyntax.ShaderSyntaxNode node, FSharpOption<string> text);

        /// <summary>
        /// One block naming another. Fields, not properties, because callers take the range by ref.
        /// </summary>
        public sealed record ShaderSemanticReference
        {
            public ShaderSemanticReferenceKind Kind;
            public string Name;
            /// <summary>
            /// Holds one id: the target kind name and the referenced name joined by a colon, such
            /// as VertexMainCode:MyVS.
            /// </summary>
            public FSharpList<string> TargetIds;
            public string FilePath;
            /// <summary>
            /// Covers the name without its quotes.
            /// </summary>
            public range Range;
            /// <summary>
            /// Empty until resolveSemanticReferences fills it, with the best match first.
            /// </summary>
            public FSharpList<ShaderDeclaration> Definitions;
            /// <summary>
            /// Set by enabledAt at the name's start offset.
            /// </summary>
            public bool enabled;
            public PackedNode packedNode;

            /// <summary>
            /// The first definition, or None when nothing matched.
            /// </summary>
            public FSharpOption<ShaderDeclaration> symbol => ListModule.TryHead(Definitions);
        }

        public static FSharpList<ShaderDeclaration> declarationsFromSnapshot(PdxShaderProject.ShaderSnapshot snapshot) =>
            PdxShaderProject.semanticSnapshot(snapshot).declarations;

        public static FSharpList<ShaderSemanticReference> semanticReferencesFromSnapshot(PdxShaderProject.ShaderSnapshot snapshot) =>
            PdxShaderProject.semanticSnapshot(snapshot).references;

        /// <summary>
        /// Each end goes through posFromOffset, which rescans the text from its start.
        /// </summary>
        internal static range rangeOf(string filepath, string text, int start, int end) =>
            mkRange(filepath, PdxShaderProject.posFromOffset(text, start), PdxShaderProject.posFromOffset(text, end));

        /// <summary>
        /// A MainCode declares something only inside a VertexShader, PixelShader or GeometryShader
        /// block; anywhere else it is skipped. Sampler and TextureSampler blocks share one kind, so
        /// same-named ones get the same id.
        /// </summary>
        private static FSharpOption<ShaderDeclarationKind> blockKind(PdxShaderSyntax.ShaderNodeKind kind, string stage)
        {
            switch (kind)
            {
                case PdxShaderSyntax.ShaderNodeKind.MainCode:
                    return stage switch
                    {
                        "VertexShader" => ShaderDeclarationKind.VertexMainCode,
                        "PixelShader" => ShaderDeclarationKind.PixelMainCode,
                        "GeometryShader" => ShaderDeclarationKind.GeometryMainCode,
                        _ => null
                    };
                case PdxShaderSyntax.ShaderNodeKind.ConstantBuffer: return ShaderDeclarationKind.ConstantBuffer;
                case PdxShaderSyntax.ShaderNodeKind.VertexStruct: return ShaderDeclarationKind.VertexStruct;
                case PdxShaderSyntax.ShaderNodeKind.BlendState: return ShaderDeclarationKind.BlendState;
                case PdxShaderSyntax.ShaderNodeKind.DepthStencilState: return ShaderDeclarationKind.DepthStencilState;
                case PdxShaderSyntax.ShaderNodeKind.RasterizerState: return ShaderDeclarationKind.RasterizerState;
                case PdxShaderSyntax.ShaderNodeKind.Sampler:
                case PdxShaderSyntax.ShaderNodeKind.TextureSampler: return ShaderDeclarationKind.Sampler;
                case PdxShaderSyntax.ShaderNodeKind.Effect: return ShaderDeclarationKind.Effect;
                default: return null;
            }
        }

        /// <summary>
        /// Global variables, resources, samplers and textures all become HlslGlobal; other symbol
        /// kinds are not declared.
        /// </summary>
        private static FSharpOption<ShaderDeclarationKind> hlslKind(PdxShaderHlsl.HlslSymbolKind kind)
        {
            switch (kind)
            {
                case PdxShaderHlsl.HlslSymbolKind.FunctionSymbol: return ShaderDeclarationKind.HlslFunction;
                case PdxShaderHlsl.HlslSymbolKind.StructSymbol: return ShaderDeclarationKind.HlslStruct;
                case PdxShaderHlsl.HlslSymbolKind.GlobalVariableSymbol:
                case PdxShaderHlsl.HlslSymbolKind.ResourceSymbol:
                case PdxShaderHlsl.HlslSymbolKind.SamplerSymbol:
                case PdxShaderHlsl.HlslSymbolKind.Texture: return ShaderDeclarationKind.HlslGlobal;
                case PdxShaderHlsl.HlslSymbolKind.MacroSymbol: return ShaderDeclarationKind.HlslMacro;
                default: return null;
            }
        }

        /// <summary>
        /// The named blocks, a MainCode by the stage block around it, and the top-level HLSL
        /// symbols. Ids are kind + ":" + name, the HLSL ones the symbol's own id, so lookups
        /// across files need nothing but the id.
        /// </summary>
        internal static FSharpList<ShaderDeclaration> declarationsIn(
            PdxShaderProject.ShaderOrigin origin, string filepath, string text,
            PdxShaderSyntax.ShaderSyntaxTree syntax, PdxShaderHlsl.HlslAnalysis hlsl)
        {
            var found = new List<ShaderDeclaration>();
            void visit(PdxShaderSyntax.ShaderSyntaxNode node, string stage)
            {
                if (node is PdxShaderSyntax.ShaderSyntaxNode.BlockHeader header)
                {
                    var kind = blockKind(node.Kind, stage);
                    // Only a block with both a name and a mapped kind is declared. The id starts
                    // with the kind's enum name, so a vertex MainCode named MyVS gets
                    // VertexMainCode:MyVS.
                    if (header.Item.name != null && kind != null)
                    {
                        var name = header.Item.name.Value;
                        // When the first child is a token it is taken as the name and gives the
                        // range; otherwise the whole block's span is used.
                        var span = !node.children.IsEmpty && node.children.Head is PdxShaderSyntax.ShaderSyntaxNode.Token nameToken ? nameToken.Span : node.Span;
                        found.Add(new ShaderDeclaration(kind.Value + ":" + name, name, kind.Value, filepath, origin, rangeOf(filepath, text, span.Start, span.End)));
                    }
                    // The stage changes after the block's own declaration and applies only to its
                    // descendants; because stage is a parameter, siblings keep the one they were
                    // given.
                    if (header.Item.keyword is "VertexShader" or "PixelShader" or "GeometryShader") stage = header.Item.keyword;
                }
                foreach (var child in node.children) visit(child, stage);
            }
            visit(syntax.root, null);
            foreach (var symbol in hlsl.Symbols)
            {
                var kind = hlslKind(symbol.Kind);
                // Only symbols whose id is exactly hlsl: followed by the name are kept.
                if (kind != null && symbol.Id == "hlsl:" + symbol.Name)
                    found.Add(new ShaderDeclaration(symbol.Id, symbol.Name, kind.Value, filepath, origin, rangeOf(filepath, text, symbol.Span.Start, symbol.Span.End)));
            }
            return ListModule.OfSeq(found);
        }

        /// <summary>
        /// Strips one pair of surrounding double quotes, and only when both ends have one; a lone
        /// quote stays.
        /// </summary>
        private static string unquote(string text) =>
            text.Length >= 2 && text[0] == '"' && text[text.Length - 1] == '"' ? text.Substring(1, text.Length - 2) : text;

        /// <summary>
        /// A reference is live when some default platform variant enables every conditional
        /// region around it, so names used only on no platform are not reported as unknown.
        /// </summary>
        private static bool enabledAt(PdxShaderPreprocessor.PreprocessorResult preprocessor, int offset)
        {
            // Regions are half-open, so an offset at a region's end is outside it.
            var around = preprocessor.regions.Where(r => r.Span.Start <= offset && offset < r.Span.End).ToList();
            // One variant must enable every surrounding region at once. Inside #ifdef PDX_HLSL the
            // DirectX variant does. Inside #if defined(PDX_HLSL) && defined(PDX_GLSL) neither
            // variant does, so the reference is not live.
            return around.Count == 0
                   || PdxShaderPreprocessor.defaultPlatformVariants.Any(v => around.All(r => PdxShaderPreprocessor.isEnabled(r.Condition, v)));
        }

        /// <summary>
        /// An Effect naming its stages' MainCodes and render states, and a MainCode naming its
        /// constant buffers. Definitions are left empty for resolveSemanticReferences to fill.
        /// </summary>
        internal static FSharpList<ShaderSemanticReference> semanticReferencesIn(
            string filepath, string text, PdxShaderSyntax.ShaderSyntaxTree syntax, PdxShaderPreprocessor.PreprocessorResult preprocessor)
        {
            var found = new List<ShaderSemanticReference>();
            void add(ShaderSemanticReferenceKind kind, string target, PdxShaderSyntax.ShaderSyntaxNode node)
            {
                // Only a plain token can be a reference; a value parsed as any other kind of node
                // is skipped.
                if (node is not PdxShaderSyntax.ShaderSyntaxNode.Token token) return;
                var name = unquote(token.Item1.text);
                // When quotes were removed, the range moves one character inward at each end. A
                // quoted MyVS token spanning 10 to 16 gives the name MyVS and the range 11 to 15.
                var quoted = name.Length != token.Item1.text.Length ? 1 : 0;
                // Liveness is judged at this offset, the name's first character inside the quotes.
                var start = token.Span.Start + quoted;
                // packedNode is a new token node built from the same token data, tagged as an
                // identifier, together with the unquoted name.
                found.Add(new ShaderSemanticReference
                {
                    Kind = kind,
                    Name = name,
                    TargetIds = FSharpList<string>.Cons(target + ":" + name, FSharpList<string>.Empty),
                    FilePath = filepath,
                    Range = rangeOf(filepath, text, start, token.Span.End - quoted),
                    Definitions = FSharpList<ShaderDeclaration>.Empty,
                    enabled = enabledAt(preprocessor, start),
                    packedNode = new PackedNode(filepath,
                        new PdxShaderSyntax.ShaderSyntaxNode.Token(token.Item1, FSharpOption<PdxShaderSyntax.ShaderTokenKind>.Some(PdxShaderSyntax.ShaderTokenKind.Identifier)),
                        FSharpOption<string>.Some(name))
                });
            }
            void visit(PdxShaderSyntax.ShaderSyntaxNode node)
            {
                if (node.Kind == PdxShaderSyntax.ShaderNodeKind.Effect)
                {
                    // Only Property children with a key and at least one child are read, and only
                    // the first child is taken as the value.
                    foreach (var property in node.children.Where(c => c.Kind == PdxShaderSyntax.ShaderNodeKind.Property && c.Key != null && !c.children.IsEmpty))
                    {
                        switch (property.Key.Value)
                        {
                            case "VertexShader": add(ShaderSemanticReferenceKind.EffectVertexShader, "VertexMainCode", property.children.Head); break;
                            case "PixelShader": add(ShaderSemanticReferenceKind.EffectPixelShader, "PixelMainCode", property.children.Head); break;
                            case "GeometryShader": add(ShaderSemanticReferenceKind.EffectGeometryShader, "GeometryMainCode", property.children.Head); break;
                            case "BlendState":
                            case "DepthStencilState":
                            // A render state uses its property key as the target kind, which
                            // matches the BlendState, DepthStencilState and RasterizerState
                            // declaration kinds.
                            case "RasterizerState": add(ShaderSemanticReferenceKind.EffectRenderState, property.Key.Value, property.children.Head); break;
                        }
                    }
                }
                else if (node.Kind == PdxShaderSyntax.ShaderNodeKind.MainCode)
                {
                    // Every child of a ConstantBuffers block directly under the MainCode becomes a
                    // reference; add drops children that are not tokens.
                    foreach (var buffers in node.children.Where(c => c is PdxShaderSyntax.ShaderSyntaxNode.BlockHeader h && h.Item.keyword == "ConstantBuffers"))
                    {
                        foreach (var name in buffers.children) add(ShaderSemanticReferenceKind.MainCodeConstantBuffer, "ConstantBuffer", name);
                    }
                }
                // Recursion continues into every child, matched or not, so nested Effects and
                // MainCodes are found too.
                foreach (var child in node.children) visit(child);
            }
            visit(syntax.root);
            return ListModule.OfSeq(found);
        }

        /// <summary>
        /// Each reference with the declarations it names, the current document's first, then by
        /// file and position, so the first definition is the one an editor should jump to.
        /// </summary>
        public static FSharpList<ShaderSemanticReference> resolveSemanticReferences(
            FSharpList<PdxShaderProject.ShaderSnapshot> units,
            FSharpList<ShaderDeclaration> declarations,
            FSharpList<ShaderSemanticReference> references)
        {
            // A lookup gives an empty sequence for an unknown id, so a reference with no match
            // ends up with no definitions.
            var byId = declarations.ToLookup(d => d.Id, StringComparer.Ordinal);
            // with copies each reference and changes only Definitions, so the input references
            // keep their empty lists. Distinct drops declarations equal by value. The rest are
            // ordered CurrentDocument before RuntimeInclude, then by ordinal file path, then by
            // start line and column.
            return ListModule.OfSeq(references.Select(reference => reference with
            {
                Definitions = ListModule.OfSeq(reference.TargetIds.SelectMany(id => byId[id]).Distinct()
                    .OrderBy(d => PdxShaderProject.originRank(d.Origin))
                    .ThenBy(d => d.FilePath, StringComparer.Ordinal)
                    .ThenBy(d => d.Range.StartLine)
                    .ThenBy(d => d.Range.StartColumn))
            }));
        }

        public sealed record ScriptSource(string path, string content);

        /// <summary>
        /// Static, and shared by every buildModel call until setVanillaShaderSources replaces it.
        /// </summary>
        internal static FSharpList<ScriptSource> vanillaShaderSources { get; set; } = FSharpList<ScriptSource>.Empty;

        public static void setVanillaShaderSources(FSharpList<ScriptSource> sources)
        {
            vanillaShaderSources = sources;
        }

        public sealed record ShaderCallEvidence(range range);

        public sealed record ShaderRuntimeModel(FSharpList<PdxShaderProject.ShaderSnapshot> snapshots);

        /// <summary>
        /// Every shader file of the resources, an overlay's text standing in for its file's (or
        /// added when the file is not a resource), then the vanilla sources not already there.
        /// </summary>
        public static ShaderRuntimeModel buildModel(string gameVersion, IEnumerable<Resource> resources, FSharpList<Tuple<string, string>> overlays)
        {
            // When several overlays share a canonical path, the first one is used for matching
            // resources.
            var overlayByPath = new Dictionary<string, Tuple<string, string>>(StringComparer.Ordinal);
            foreach (var overlay in overlays) overlayByPath.TryAdd(PdxShaderProject.canonicalizePath(overlay.Item1), overlay);
            var present = new HashSet<string>(StringComparer.Ordinal);
            var snapshots = new List<PdxShaderProject.ShaderSnapshot>();
            // Every snapshot built here has the RuntimeInclude origin, overlays included.
            void add(string path, string logicalPath, string text)
            {
                // The first text added for a canonical path wins and later ones are ignored.
                // Resources therefore beat overlay-only files, which beat vanilla sources.
                if (present.Add(PdxShaderProject.canonicalizePath(path)))
                    snapshots.Add(PdxShaderProject.createSnapshot(PdxShaderProject.ShaderOrigin.RuntimeInclude, path, logicalPath, text));
            }
            foreach (var resource in resources.Where(r => PdxShaderPaths.isShaderFile.Invoke(r.filepath)))
            {
                var path = PdxShaderProject.canonicalizePath(resource.filepath);
                if (overlayByPath.TryGetValue(path, out var overlay))
                {
                    // The overlay's own spelling of the path, as the open document's ranges use it.
                    add(overlay.Item1, resource.logicalpath, overlay.Item2);
                    continue;
                }
                // A resource whose text cannot be read is left out.
                var text = PdxShaderFeatures.readShaderFileText(resource.filepath);
                if (text != null) add(path, resource.logicalpath, text.Value);
            }
            // Overlays already placed through a resource are skipped by the present set; the rest
            // join with their own path as their logical path.
            foreach (var overlay in overlays) add(overlay.Item1, overlay.Item1, overlay.Item2);
            // Vanilla sources come last, so a resource or overlay at the same canonical path hides
            // them.
            foreach (var source in vanillaShaderSources) add(PdxShaderProject.canonicalizePath(source.path), source.path, source.content);
            return new ShaderRuntimeModel(ListModule.OfSeq(snapshots));
        }

        /// <summary>The places that call the HLSL function name.</summary>
        public static FSharpList<ShaderCallEvidence> callersOf(ShaderRuntimeModel model, string name)
        {
            // Forces the analysis of every snapshot. A reference counts as a call when its name
            // matches exactly and its CallSpan differs from its Span, and the reported range is
            // that Span.
            return ListModule.OfSeq(model.snapshots.SelectMany(snapshot =>
                snapshot.runtime.HlslIndex.References
                    .Where(r => r.Name == name && !r.CallSpan.Equals(r.Span))
                    .Select(r => new ShaderCallEvidence(rangeOf(snapshot.FilePath, snapshot.Text, r.Span.Start, r.Span.End)))));
        }
    }
}
