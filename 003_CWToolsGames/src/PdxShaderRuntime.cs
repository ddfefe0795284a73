using System;
using System.Collections.Generic;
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
            public FSharpList<string> TargetIds;
            public string FilePath;
            public range Range;
            public FSharpList<ShaderDeclaration> Definitions;
            public bool enabled;
            public PackedNode packedNode;

            public FSharpOption<ShaderDeclaration> symbol => ListModule.TryHead(Definitions);
        }

        public static FSharpList<ShaderDeclaration> declarationsFromSnapshot(PdxShaderProject.ShaderSnapshot snapshot) =>
            PdxShaderProject.semanticSnapshot(snapshot).declarations;

        public static FSharpList<ShaderSemanticReference> semanticReferencesFromSnapshot(PdxShaderProject.ShaderSnapshot snapshot) =>
            PdxShaderProject.semanticSnapshot(snapshot).references;

        public static FSharpList<ShaderSemanticReference> resolveSemanticReferences(
            FSharpList<PdxShaderProject.ShaderSnapshot> units,
            FSharpList<ShaderDeclaration> declarations,
            FSharpList<ShaderSemanticReference> references)
        {
            throw new NotImplementedException();
        }

        public sealed record ScriptSource(string path, string content);

        public static void setVanillaShaderSources(FSharpList<ScriptSource> sources)
        {
            throw new NotImplementedException();
        }

        public sealed record ShaderCallEvidence(string caller, range range);

        public sealed record ShaderRuntimeModel(FSharpList<PdxShaderProject.ShaderSnapshot> snapshots);

        public static ShaderRuntimeModel buildModel(string gameVersion, IEnumerable<Resource> resources, FSharpList<Tuple<string, string>> overlays)
        {
            throw new NotImplementedException();
        }

        /// <summary>The places that call the HLSL function name.</summary>
        public static FSharpList<ShaderCallEvidence> callersOf(ShaderRuntimeModel model, string name)
        {
            throw new NotImplementedException();
        }
    }
}
