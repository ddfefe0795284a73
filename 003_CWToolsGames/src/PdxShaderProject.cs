using System;
using Microsoft.FSharp.Collections;
using Microsoft.FSharp.Core;
using static CWTools.Utilities.Position;

namespace CWTools.Games
{
    /// <summary>
    /// Shader files as a project: snapshots of their text, their includes, and the compile unit
    /// that a file and what it includes make.
    /// </summary>
    public static class PdxShaderProject
    {
        public enum ShaderOrigin
        {
            CurrentDocument,
            RuntimeInclude
        }

        /// <summary>The open document ranks before what the runtime includes.</summary>
        public static int originRank(ShaderOrigin origin) => origin == ShaderOrigin.CurrentDocument ? 0 : 1;

        public sealed record ShaderSemanticSnapshot(
            PdxShaderSyntax.ShaderSyntaxTree syntax,
            PdxShaderPreprocessor.PreprocessorResult preprocessor,
            PdxShaderHlsl.HlslAnalysis HlslIndex,
            FSharpList<PdxShaderRuntime.ShaderDeclaration> declarations,
            FSharpList<PdxShaderRuntime.ShaderSemanticReference> references);

        /// <summary>
        /// One file's text at one moment; its analysis is worked out once, on first use.
        /// </summary>
        public sealed class ShaderSnapshot
        {
            private readonly Lazy<ShaderSemanticSnapshot> semantic;

            public ShaderSnapshot(ShaderOrigin origin, string filePath, string logicalPath, string text)
            {
                Origin = origin;
                FilePath = filePath;
                this.logicalPath = logicalPath;
                Text = text;
                semantic = new Lazy<ShaderSemanticSnapshot>(() => throw new NotImplementedException());
            }

            public ShaderOrigin Origin { get; }
            public string FilePath { get; }
            public string logicalPath { get; }
            public string Text { get; }
            public ShaderSemanticSnapshot runtime => semantic.Value;
        }

        public static ShaderSnapshot createSnapshot(ShaderOrigin origin, string filepath, string logicalPath, string text) =>
            new ShaderSnapshot(origin, filepath, logicalPath, text);

        public static ShaderSemanticSnapshot semanticSnapshot(ShaderSnapshot snapshot) => snapshot.runtime;

        public static string canonicalizePath(string path)
        {
            throw new NotImplementedException();
        }

        /// <summary>The 1-based line and 0-based column of an offset.</summary>
        public static pos posFromOffset(string text, int offset)
        {
            throw new NotImplementedException();
        }

        public sealed record IncludeEntry(
            string rawValue,
            int startOffset,
            int endOffset,
            FSharpOption<string> resolvedPath,
            FSharpOption<string> resolvedLogicalPath)
        {
            public int Length => endOffset - startOffset;
        }

        public static FSharpList<IncludeEntry> extractIncludes(ShaderSnapshot snapshot)
        {
            throw new NotImplementedException();
        }

        /// <summary>Shaped like an F# union: Resolved with its candidates, or Unresolved.</summary>
        public abstract class IncludeResolution
        {
            public abstract int Tag { get; }

            public sealed class Resolved : IncludeResolution
            {
                public readonly FSharpList<ShaderSnapshot> _candidates;

                public Resolved(FSharpList<ShaderSnapshot> candidates) => _candidates = candidates;

                public override int Tag => 0;
            }

            public sealed class Unresolved : IncludeResolution
            {
                public override int Tag => 1;
            }
        }

        public static IncludeResolution resolveInclude(FSharpList<ShaderSnapshot> snapshots, ShaderSnapshot from, string target)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Shaped like an F# union (tags 0-3); the base members give what every case shares.
        /// </summary>
        public abstract class IncludeProblem
        {
            public abstract int Tag { get; }
            public abstract string message { get; }
            public abstract int startOffset { get; }
            public abstract int length { get; }
            public virtual FSharpOption<FSharpList<string>> cycle => null;

            public sealed class MissingInclude : IncludeProblem
            {
                public readonly string _includingPath;
                public readonly string _target;
                public readonly int _start;
                public readonly int _length;

                public MissingInclude(string includingPath, string target, int start, int length)
                {
                    _includingPath = includingPath;
                    _target = target;
                    _start = start;
                    _length = length;
                }

                public override int Tag => 0;
                public override string message => $"Include file \"{_target}\" is not loaded";
                public override int startOffset => _start;
                public override int length => _length;
            }

            public sealed class AmbiguousInclude : IncludeProblem
            {
                public readonly string _includingPath;
                public readonly string _target;
                public readonly int _start;
                public readonly int _length;
                public readonly FSharpList<string> _candidates;

                public AmbiguousInclude(string includingPath, string target, int start, int length, FSharpList<string> candidates)
                {
                    _includingPath = includingPath;
                    _target = target;
                    _start = start;
                    _length = length;
                    _candidates = candidates;
                }

                public override int Tag => 1;
                public override string message => $"Include file \"{_target}\" is ambiguous ({_candidates.Length} candidates: {string.Join(", ", _candidates)})";
                public override int startOffset => _start;
                public override int length => _length;
            }

            public sealed class CyclicInclude : IncludeProblem
            {
                public readonly string _includingPath;
                public readonly int _start;
                public readonly int _length;
                public readonly FSharpList<string> _cyclePath;

                public CyclicInclude(string includingPath, int start, int length, FSharpList<string> cyclePath)
                {
                    _includingPath = includingPath;
                    _start = start;
                    _length = length;
                    _cyclePath = cyclePath;
                }

                public override int Tag => 2;
                public override string message => "Include cycle detected: " + string.Join(" -> ", _cyclePath);
                public override int startOffset => _start;
                public override int length => _length;
                public override FSharpOption<FSharpList<string>> cycle => FSharpOption<FSharpList<string>>.Some(_cyclePath);
            }

            public sealed class IncludeBudgetExceeded : IncludeProblem
            {
                public readonly string _includingPath;
                public readonly string _target;
                public readonly int _start;
                public readonly int _length;
                public readonly string _budget;
                public readonly int _limit;

                public IncludeBudgetExceeded(string includingPath, string target, int start, int length, string budget, int limit)
                {
                    _includingPath = includingPath;
                    _target = target;
                    _start = start;
                    _length = length;
                    _budget = budget;
                    _limit = limit;
                }

                public override int Tag => 3;
                public override string message => $"Include {_budget} budget exceeded while resolving \"{_target}\" (limit {_limit})";
                public override int startOffset => _start;
                public override int length => _length;
            }
        }

        public sealed record CompileUnit(FSharpList<ShaderSnapshot> units, FSharpList<IncludeProblem> includeProblems);

        public static CompileUnit buildCompileUnit(FSharpList<ShaderSnapshot> snapshots, ShaderSnapshot current)
        {
            throw new NotImplementedException();
        }
    }
}
