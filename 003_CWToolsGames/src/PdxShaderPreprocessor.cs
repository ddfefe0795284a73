using System;
using Microsoft.FSharp.Collections;
using Microsoft.FSharp.Core;
using static CWTools.Games.PdxShaderSyntax;

namespace CWTools.Games
{
    /// <summary>
    /// The shader's conditional directives: which stretches of text are present under which
    /// condition, and which platform variants enable them.
    /// </summary>
    public static class PdxShaderPreprocessor
    {
        /// <summary>
        /// A #if-style condition. Shaped like an F# union: Defined, Not, And, Or, and Opaque for an
        /// expression that is not understood (taken as true).
        /// </summary>
        public abstract record PresenceCondition
        {
            public sealed record Defined(string name) : PresenceCondition;
            public sealed record Not(PresenceCondition inner) : PresenceCondition;
            public sealed record And(PresenceCondition left, PresenceCondition right) : PresenceCondition;
            public sealed record Or(PresenceCondition left, PresenceCondition right) : PresenceCondition;
            public sealed record Opaque(string text) : PresenceCondition;
        }

        /// <summary>A stretch of text that is present only when Condition holds.</summary>
        public sealed record PresenceRegion(PresenceCondition Condition, TextSpan Span);

        public sealed record PreprocessorDiagnostic(string Code, string Message, TextSpan Span);

        public sealed record PreprocessorResult(FSharpList<PreprocessorDiagnostic> diagnostics, FSharpList<PresenceRegion> regions);

        public sealed record MacroDefinition(string Name, FSharpOption<string> Value);

        public sealed record PlatformVariant(string Name, FSharpMap<string, string> Defines);

        public static FSharpList<PlatformVariant> defaultPlatformVariants
        {
            get { throw new NotImplementedException(); }
        }

        /// <summary>The define names the condition tests.</summary>
        public static FSharpSet<string> symbols(PresenceCondition condition)
        {
            throw new NotImplementedException();
        }

        public static PreprocessorResult analyze(ShaderSyntaxTree tree)
        {
            throw new NotImplementedException();
        }
    }
}
