using System;
using Microsoft.FSharp.Collections;
using Microsoft.FSharp.Core;
using static CWTools.Games.PdxShaderSyntax;

namespace CWTools.Games
{
    /// <summary>
    /// Analysis of the HLSL between [[ and ]]: its symbols, scopes, references and bracket errors.
    /// </summary>
    public static class PdxShaderHlsl
    {
        /// <summary>
        /// 0 and 1 are the type kinds, 6 functions and 10 macros: completion switches on these tags.
        /// </summary>
        public enum HlslSymbolKind
        {
            TypeSymbol = 0,
            StructSymbol = 1,
            GlobalVariableSymbol = 2,
            ResourceSymbol = 3,
            SamplerSymbol = 4,
            Parameter = 5,
            FunctionSymbol = 6,
            Variable = 7,
            Field = 8,
            Texture = 9,
            MacroSymbol = 10,
            VertexShader = 11,
            Shader = 12,
            Namespace = 13
        }

        public enum ScalarKind
        {
            Bool,
            Int,
            Uint,
            Half,
            Float,
            Double
        }

        /// <summary>A declared type as written, such as float4 or a struct's name.</summary>
        public sealed record HlslType(string Name)
        {
            public override string ToString() => Name;
        }

        public sealed record HlslParameter(string Name, HlslType Type);

        public sealed record HlslSymbol(
            string Id,
            string Name,
            HlslSymbolKind Kind,
            HlslType Type,
            TextSpan Span,
            int ScopeId,
            FSharpList<HlslParameter> Parameters);

        /// <summary>
        /// A use of a name. Span is the name; CallSpan runs through a call's closing parenthesis
        /// (the name alone when it is no call); CandidateIds are the symbols the name may stand for.
        /// </summary>
        public sealed record HlslReference(
            string Name,
            TextSpan Span,
            TextSpan CallSpan,
            FSharpList<TextSpan> Arguments,
            FSharpList<string> CandidateIds);

        public sealed record HlslScope(int Id, TextSpan Span, FSharpOption<int> Parent);

        public sealed record HlslDiagnostic(string Code, string Message, TextSpan Span);

        public sealed record HlslAnalysis(
            FSharpList<HlslSymbol> Symbols,
            FSharpList<HlslReference> References,
            FSharpList<HlslScope> Scopes,
            FSharpList<HlslDiagnostic> diagnostics);

        public static HlslAnalysis analyze(string filepath, ShaderSyntaxTree tree)
        {
            throw new NotImplementedException();
        }
    }
}
