using System;
using System.Diagnostics;
using CWTools.Common;
using CWTools.Utilities;
using Microsoft.FSharp.Collections;
using Microsoft.FSharp.Core;

namespace CWTools.Games;

public static partial class PdxShaderFeatures
{
    internal sealed partial class IncludeDocumentLink : FSharpFunc<PdxShaderProject.IncludeEntry, FSharpOption<PdxShaderFeatures.ShaderDocumentLink>>
    {
        [DebuggerNonUserCode]
        internal IncludeDocumentLink(string filepath, string filetext, FSharpList<PdxShaderProject.ShaderSnapshot> snapshots, PdxShaderProject.ShaderSnapshot current)
        {
            this.filepath = filepath;
            this.filetext = filetext;
            this.snapshots = snapshots;
            this.current = current;
        }

        /// <summary>
        /// Turns one include statement into a link spanning the statement's start and length in the
        /// open file's text.
        /// </summary>
        public override FSharpOption<PdxShaderFeatures.ShaderDocumentLink> Invoke(PdxShaderProject.IncludeEntry includeEntry)
        {
            // Resolution runs against the open file's snapshot, so a relative target is looked up
            // from that file.
            PdxShaderProject.IncludeResolution includeResolution = PdxShaderProject.resolveInclude(snapshots, current, includeEntry.rawValue);
            if ((object)includeResolution is PdxShaderProject.IncludeResolution.Resolved)
            {
                // An empty F# list has a null tail, so a non-null tail means at least one
                // candidate exists. A Resolved result with no candidates gives no link.
                FSharpList<PdxShaderProject.ShaderSnapshot> tailOrNull = ((PdxShaderProject.IncludeResolution.Resolved)((object)includeResolution))._candidates.TailOrNull;
                if (tailOrNull != null)
                {
                    // Only the first candidate becomes the link target. Any further candidates are
                    // ignored here.
                    PdxShaderProject.ShaderSnapshot headOrDefault = ((PdxShaderProject.IncludeResolution.Resolved)((object)includeResolution))._candidates.HeadOrDefault;
                    return FSharpOption<ShaderDocumentLink>.Some(new ShaderDocumentLink(rangeFromOffset(filepath, filetext, includeEntry.startOffset, includeEntry.Length), headOrDefault.FilePath));
                }
            }
            // Unresolved or non-Resolved results produce no link, so the include text stays plain.
            return null;
        }
    }

    [Serializable]
    internal sealed class SyntaxDiagnosticError : FSharpFunc<PdxShaderSyntax.SyntaxDiagnostic, CWError>
    {
        public PdxShaderProject.ShaderSnapshot snapshot;

        [DebuggerNonUserCode]
        internal SyntaxDiagnosticError(PdxShaderProject.ShaderSnapshot snapshot)
        {
            this.snapshot = snapshot;
        }

        /// <summary>
        /// Syntax diagnostics are always reported as errors, positioned in the snapshot's own path
        /// and text.
        /// </summary>
        public override CWError Invoke(PdxShaderSyntax.SyntaxDiagnostic diagnostic)
        {
            string value;
            // Syntax diagnostic kinds map onto codes: tag 1 gives CWFX102, tags 2 and 3 give
            // CWFX103, tags 4 and 5 give CWFX104. Tag 0 and any other tag fall back to CWFX101.
            switch ((int)diagnostic.Kind)
            {
                case 1:
                    value = "CWFX102";
                    break;
                case 2:
                case 3:
                    value = "CWFX103";
                    break;
                case 4:
                case 5:
                    value = "CWFX104";
                    break;
                default:
                    value = "CWFX101";
                    break;
            }
            Severity item = Severity.Error;
            string path = snapshot.FilePath;
            string text = snapshot.Text;
            int start = diagnostic.Span.Start;
            int num = diagnostic.Span.Length;
            // Zero-length spans are widened to 1 so the error still has a visible extent. The same
            // clamp is passed as the error length below, so both stay equal.
            int end = ((1 < num) ? num : 1);
            Position.range item2 = rangeFromOffset(path, text, start, end);
            num = diagnostic.Span.Length;
            return new CWError(value, item, item2, (1 < num) ? num : 1, diagnostic.Message, null, null);
        }
    }

    [Serializable]
    internal sealed class PreprocessorDiagnosticError : FSharpFunc<PdxShaderPreprocessor.PreprocessorDiagnostic, CWError>
    {
        public PdxShaderProject.ShaderSnapshot snapshot;

        [DebuggerNonUserCode]
        internal PreprocessorDiagnosticError(PdxShaderProject.ShaderSnapshot snapshot)
        {
            this.snapshot = snapshot;
        }

        /// <summary>
        /// Preprocessor diagnostics keep the code they carry and are always errors. Span handling
        /// matches the syntax case, with a minimum width of 1.
        /// </summary>
        public override CWError Invoke(PdxShaderPreprocessor.PreprocessorDiagnostic diagnostic)
        {
            string code = diagnostic.Code;
            Severity item = Severity.Error;
            string path = snapshot.FilePath;
            string text = snapshot.Text;
            int start = diagnostic.Span.Start;
            int num = diagnostic.Span.Length;
            int end = ((1 < num) ? num : 1);
            Position.range item2 = rangeFromOffset(path, text, start, end);
            num = diagnostic.Span.Length;
            return new CWError(code, item, item2, (1 < num) ? num : 1, diagnostic.Message, null, null);
        }
    }

    [Serializable]
    internal sealed class HlslDiagnosticError : FSharpFunc<PdxShaderHlsl.HlslDiagnostic, CWError>
    {
        public PdxShaderProject.ShaderSnapshot snapshot;

        [DebuggerNonUserCode]
        internal HlslDiagnosticError(PdxShaderProject.ShaderSnapshot snapshot)
        {
            this.snapshot = snapshot;
        }

        /// <summary>
        /// HLSL diagnostics are reported as warnings, not errors, and keep their own code. Span
        /// width has the same minimum of 1.
        /// </summary>
        public override CWError Invoke(PdxShaderHlsl.HlslDiagnostic diagnostic)
        {
            string code = diagnostic.Code;
            Severity item = Severity.Warning;
            string path = snapshot.FilePath;
            string text = snapshot.Text;
            int start = diagnostic.Span.Start;
            int num = diagnostic.Span.Length;
            int end = ((1 < num) ? num : 1);
            Position.range item2 = rangeFromOffset(path, text, start, end);
            num = diagnostic.Span.Length;
            return new CWError(code, item, item2, (1 < num) ? num : 1, diagnostic.Message, null, null);
        }
    }

    [Serializable]
    internal sealed class SnapshotDeclarations : FSharpFunc<PdxShaderProject.ShaderSnapshot, FSharpList<PdxShaderRuntime.ShaderDeclaration>>
    {
        [DebuggerNonUserCode]
        internal SnapshotDeclarations()
        {
        }

        /// <summary>
        /// Shared stateless instance; it only forwards to the runtime's declaration extraction.
        /// </summary>
        public override FSharpList<PdxShaderRuntime.ShaderDeclaration> Invoke(PdxShaderProject.ShaderSnapshot snapshot)
        {
            return PdxShaderRuntime.declarationsFromSnapshot(snapshot);
        }

        internal static readonly SnapshotDeclarations Instance = new SnapshotDeclarations();
    }

    [Serializable]
    internal sealed class SnapshotReferences : FSharpFunc<PdxShaderProject.ShaderSnapshot, FSharpList<PdxShaderRuntime.ShaderSemanticReference>>
    {
        [DebuggerNonUserCode]
        internal SnapshotReferences()
        {
        }

        /// <summary>
        /// Shared stateless instance; it only forwards to the runtime's semantic reference
        /// extraction.
        /// </summary>
        public override FSharpList<PdxShaderRuntime.ShaderSemanticReference> Invoke(PdxShaderProject.ShaderSnapshot snapshot)
        {
            return PdxShaderRuntime.semanticReferencesFromSnapshot(snapshot);
        }

        internal static readonly SnapshotReferences Instance = new SnapshotReferences();
    }

    [Serializable]
    internal sealed class UnresolvedReferenceError : FSharpFunc<PdxShaderRuntime.ShaderSemanticReference, FSharpOption<CWError>>
    {
        [DebuggerNonUserCode]
        internal UnresolvedReferenceError()
        {
        }

        public override FSharpOption<CWError> Invoke(PdxShaderRuntime.ShaderSemanticReference reference)
        {
            // Reference kinds 0 to 4 map to a code and message. Tags 0 to 2 share CWFX001 and
            // differ only in the stage named. Any other tag yields no pair, so no error is
            // produced for it.
            FSharpOption<Tuple<string, string>> fSharpOption = (int)reference.Kind switch
            {
                0 => FSharpOption<Tuple<string, string>>.Some(new Tuple<string, string>("CWFX001", PrintfModule.PrintFormatToStringThen(new PrintfFormat<FSharpFunc<string, string>, Unit, string, string, string>("Effect references undefined Vertex MainCode \"%s\"")).Invoke(reference.Name))),
                1 => FSharpOption<Tuple<string, string>>.Some(new Tuple<string, string>("CWFX001", PrintfModule.PrintFormatToStringThen(new PrintfFormat<FSharpFunc<string, string>, Unit, string, string, string>("Effect references undefined Pixel MainCode \"%s\"")).Invoke(reference.Name))),
                2 => FSharpOption<Tuple<string, string>>.Some(new Tuple<string, string>("CWFX001", PrintfModule.PrintFormatToStringThen(new PrintfFormat<FSharpFunc<string, string>, Unit, string, string, string>("Effect references undefined Geometry MainCode \"%s\"")).Invoke(reference.Name))),
                3 => FSharpOption<Tuple<string, string>>.Some(new Tuple<string, string>("CWFX003", PrintfModule.PrintFormatToStringThen(new PrintfFormat<FSharpFunc<string, string>, Unit, string, string, string>("Effect references undefined render state \"%s\"")).Invoke(reference.Name))),
                4 => FSharpOption<Tuple<string, string>>.Some(new Tuple<string, string>("CWFX002", PrintfModule.PrintFormatToStringThen(new PrintfFormat<FSharpFunc<string, string>, Unit, string, string, string>("MainCode references undefined ConstantBuffer \"%s\"")).Invoke(reference.Name))),
                _ => null,
            };
            FSharpOption<Tuple<string, string>> fSharpOption2 = fSharpOption;
            // A kind with no mapped code produces None, so the caller can drop it instead of
            // raising an error.
            if (fSharpOption2 == null)
            {
                return null;
            }
            FSharpOption<Tuple<string, string>> option = fSharpOption2;
            string item = option.Value.Item1;
            string item2 = option.Value.Item2;
            Severity item3 = Severity.Warning;
            Position.range range = reference.Range;
            ref Position.range range2 = ref reference.Range;
            // The error width comes from two bit fields of the packed range code, their
            // difference, clamped below at 1. A reference whose fields give 0 or a negative value
            // still gets width 1.
            int num = (int)((range2.code & 9218868437227405312L) >> 52);
            ref Position.range range3 = ref reference.Range;
            int num2 = num - (int)((range3.code & 4292870144L) >> 21);
            int end = ((1 < num2) ? num2 : 1);
            return FSharpOption<CWError>.Some(new CWError(item, item3, range, end, item2, null, null));
        }

        internal static readonly UnresolvedReferenceError Instance = new UnresolvedReferenceError();
    }

    [Serializable]
    internal sealed class IsUnresolvedReference : FSharpFunc<PdxShaderRuntime.ShaderSemanticReference, bool>
    {
        [DebuggerNonUserCode]
        internal IsUnresolvedReference()
        {
        }

        /// <summary>
        /// A reference counts as unresolved only when its definitions list is empty (null tail).
        /// </summary>
        public override bool Invoke(PdxShaderRuntime.ShaderSemanticReference reference)
        {
            return reference.Definitions.TailOrNull == null;
        }

        internal static readonly IsUnresolvedReference Instance = new IsUnresolvedReference();
    }

    [Serializable]
    internal sealed class IsReferenceInFile : FSharpFunc<PdxShaderRuntime.ShaderSemanticReference, bool>
    {
        public string filepath;

        [DebuggerNonUserCode]
        internal IsReferenceInFile(string filepath)
        {
            this.filepath = filepath;
        }

        /// <summary>
        /// Paths are compared after canonicalization with ordinal, case-sensitive matching. Two
        /// spellings that canonicalize to the same string count as the same file.
        /// </summary>
        public override bool Invoke(PdxShaderRuntime.ShaderSemanticReference reference)
        {
            string referencePath = reference.FilePath;
            return string.Equals(PdxShaderProject.canonicalizePath(referencePath), PdxShaderProject.canonicalizePath(filepath), StringComparison.Ordinal);
        }
    }

    [Serializable]
    internal sealed class IsCurrentFile : FSharpFunc<string, bool>
    {
        public string filepath;

        [DebuggerNonUserCode]
        internal IsCurrentFile(string filepath)
        {
            this.filepath = filepath;
        }

        /// <summary>
        /// Same canonical ordinal comparison as reference filtering, used to test entries of a
        /// cycle path.
        /// </summary>
        public override bool Invoke(string path)
        {
            return string.Equals(PdxShaderProject.canonicalizePath(path), PdxShaderProject.canonicalizePath(filepath), StringComparison.Ordinal);
        }
    }

    [Serializable]
    internal sealed class AmbiguousFormatThird : FSharpFunc<string, string>
    {
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        public FSharpFunc<string, string> inner;

        [DebuggerNonUserCode]
        internal AmbiguousFormatThird(FSharpFunc<string, string> inner)
        {
            this.inner = inner;
        }

        /// <summary>
        /// Last stage of the curried ambiguous-include formatter; it applies the candidate list
        /// text.
        /// </summary>
        public override string Invoke(string value)
        {
            return inner.Invoke(value);
        }
    }

    [Serializable]
    internal sealed class AmbiguousFormatSecond : FSharpFunc<int, FSharpFunc<string, string>>
    {
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        public FSharpFunc<int, FSharpFunc<string, string>> inner;

        [DebuggerNonUserCode]
        internal AmbiguousFormatSecond(FSharpFunc<int, FSharpFunc<string, string>> inner)
        {
            this.inner = inner;
        }

        /// <summary>
        /// Middle stage; it applies the candidate count and wraps the rest so the three arguments
        /// can be passed in one fast call.
        /// </summary>
        public override FSharpFunc<string, string> Invoke(int value)
        {
            FSharpFunc<string, string> next = inner.Invoke(value);
            return new AmbiguousFormatThird(next);
        }
    }

    [Serializable]
    internal sealed class AmbiguousFormatFirst : FSharpFunc<string, FSharpFunc<int, FSharpFunc<string, string>>>
    {
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        public FSharpFunc<string, FSharpFunc<int, FSharpFunc<string, string>>> inner;

        [DebuggerNonUserCode]
        internal AmbiguousFormatFirst(FSharpFunc<string, FSharpFunc<int, FSharpFunc<string, string>>> inner)
        {
            this.inner = inner;
        }

        /// <summary>
        /// First stage; it applies the include target.
        /// </summary>
        public override FSharpFunc<int, FSharpFunc<string, string>> Invoke(string value)
        {
            FSharpFunc<int, FSharpFunc<string, string>> next = inner.Invoke(value);
            return new AmbiguousFormatSecond(next);
        }
    }

    [Serializable]
    internal sealed class BudgetFormatThird : FSharpFunc<int, string>
    {
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        public FSharpFunc<int, string> inner;

        [DebuggerNonUserCode]
        internal BudgetFormatThird(FSharpFunc<int, string> inner)
        {
            this.inner = inner;
        }

        /// <summary>
        /// Last stage of the curried budget formatter; it applies the numeric limit.
        /// </summary>
        public override string Invoke(int value)
        {
            return inner.Invoke(value);
        }
    }

    [Serializable]
    internal sealed class BudgetFormatSecond : FSharpFunc<string, FSharpFunc<int, string>>
    {
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        public FSharpFunc<string, FSharpFunc<int, string>> inner;

        [DebuggerNonUserCode]
        internal BudgetFormatSecond(FSharpFunc<string, FSharpFunc<int, string>> inner)
        {
            this.inner = inner;
        }

        /// <summary>
        /// Middle stage; it applies the target name.
        /// </summary>
        public override FSharpFunc<int, string> Invoke(string value)
        {
            FSharpFunc<int, string> next = inner.Invoke(value);
            return new BudgetFormatThird(next);
        }
    }

    [Serializable]
    internal sealed class BudgetFormatFirst : FSharpFunc<string, FSharpFunc<string, FSharpFunc<int, string>>>
    {
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        public FSharpFunc<string, FSharpFunc<string, FSharpFunc<int, string>>> inner;

        [DebuggerNonUserCode]
        internal BudgetFormatFirst(FSharpFunc<string, FSharpFunc<string, FSharpFunc<int, string>>> inner)
        {
            this.inner = inner;
        }

        /// <summary>
        /// First stage; it applies the budget name, which is the first %s in the message.
        /// </summary>
        public override FSharpFunc<string, FSharpFunc<int, string>> Invoke(string value)
        {
            FSharpFunc<string, FSharpFunc<int, string>> next = inner.Invoke(value);
            return new BudgetFormatSecond(next);
        }
    }

    [Serializable]
    internal sealed class IncludeProblemToError : FSharpFunc<PdxShaderProject.IncludeProblem, FSharpOption<CWError>>
    {
        public string filepath;

        public string filetext;

        [DebuggerNonUserCode]
        internal IncludeProblemToError(string filepath, string filetext)
        {
            this.filepath = filepath;
            this.filetext = filetext;
        }

        /// <summary>
        /// Each include problem becomes an error only when its including file canonically matches
        /// the open file. A problem raised in any other file, or a tag outside 0 to 3, yields None.
        /// </summary>
        public override FSharpOption<CWError> Invoke(PdxShaderProject.IncludeProblem problem)
        {
            switch (problem.Tag)
            {
                case 0:
                    {
                        PdxShaderProject.IncludeProblem.MissingInclude missingInclude = (PdxShaderProject.IncludeProblem.MissingInclude)((object)problem);
                        string includingPath = missingInclude._includingPath;
                        // The missing-target error is anchored at the include statement's start
                        // and length in the open file.
                        if (string.Equals(PdxShaderProject.canonicalizePath(includingPath), PdxShaderProject.canonicalizePath(filepath), StringComparison.Ordinal))
                        {
                            string target = missingInclude._target;
                            int start = missingInclude._start;
                            int length = missingInclude._length;
                            return FSharpOption<CWError>.Some(PdxShaderFeatures.includeProblemError(filepath, filetext, PrintfModule.PrintFormatToStringThen(new PrintfFormat<FSharpFunc<string, string>, Unit, string, string, string>("Include file \"%s\" is not loaded")).Invoke(target), start, length));
                        }

                        break;
                    }
                case 1:
                    {
                        PdxShaderProject.IncludeProblem.AmbiguousInclude ambiguousInclude = (PdxShaderProject.IncludeProblem.AmbiguousInclude)((object)problem);
                        string includingPath = ambiguousInclude._includingPath;
                        if (string.Equals(PdxShaderProject.canonicalizePath(includingPath), PdxShaderProject.canonicalizePath(filepath), StringComparison.Ordinal))
                        {
                            string target = ambiguousInclude._target;
                            int start = ambiguousInclude._start;
                            int length = ambiguousInclude._length;
                            FSharpList<string> candidates = ambiguousInclude._candidates;
                            FSharpFunc<string, FSharpFunc<int, FSharpFunc<string, string>>> format = PrintfModule.PrintFormatToStringThen(new PrintfFormat<FSharpFunc<string, FSharpFunc<int, FSharpFunc<string, string>>>, Unit, string, string, Tuple<string, int, string>>("Include file \"%s\" is ambiguous (%d candidates: %s)"));
                            // The count and the list text come from the same candidates list. For
                            // example, candidates x.fxh and y.fxh give "(2 candidates: x.fxh,
                            // y.fxh)".
                            int count = candidates.Length;
                            string text = StringModule.Concat(", ", candidates);
                            return FSharpOption<CWError>.Some(PdxShaderFeatures.includeProblemError(filepath, filetext, FSharpFunc<string, int>.InvokeFast<string, string>(new AmbiguousFormatFirst(format), target, count, text), start, length));
                        }

                        break;
                    }
                case 2:
                    {
                        PdxShaderProject.IncludeProblem.CyclicInclude cyclicInclude = (PdxShaderProject.IncludeProblem.CyclicInclude)((object)problem);
                        string includingPath = cyclicInclude._includingPath;
                        if (string.Equals(PdxShaderProject.canonicalizePath(includingPath), PdxShaderProject.canonicalizePath(filepath), StringComparison.Ordinal))
                        {
                            int start = cyclicInclude._start;
                            int length = cyclicInclude._length;
                            // Cycle members are joined with " -> " in the order of the cycle path,
                            // for example "a -> b -> a".
                            FSharpList<string> cyclePath = cyclicInclude._cyclePath;
                            return FSharpOption<CWError>.Some(PdxShaderFeatures.includeProblemError(filepath, filetext, PrintfModule.PrintFormatToStringThen(new PrintfFormat<FSharpFunc<string, string>, Unit, string, string, string>("Include cycle detected: %s")).Invoke(StringModule.Concat(" -> ", cyclePath)), start, length));
                        }

                        break;
                    }
                case 3:
                    {
                        PdxShaderProject.IncludeProblem.IncludeBudgetExceeded includeBudgetExceeded = (PdxShaderProject.IncludeProblem.IncludeBudgetExceeded)((object)problem);
                        string includingPath = includeBudgetExceeded._includingPath;
                        if (string.Equals(PdxShaderProject.canonicalizePath(includingPath), PdxShaderProject.canonicalizePath(filepath), StringComparison.Ordinal))
                        {
                            string target = includeBudgetExceeded._target;
                            int start = includeBudgetExceeded._start;
                            // The format's argument order is budget, then target, then limit. This
                            // differs from the field read order, so keep the three InvokeFast
                            // arguments aligned with the %s %s %d placeholders.
                            int limit = includeBudgetExceeded._limit;
                            int length = includeBudgetExceeded._length;
                            string budget = includeBudgetExceeded._budget;
                            FSharpFunc<string, FSharpFunc<string, FSharpFunc<int, string>>> format = PrintfModule.PrintFormatToStringThen(new PrintfFormat<FSharpFunc<string, FSharpFunc<string, FSharpFunc<int, string>>>, Unit, string, string, Tuple<string, string, int>>("Include %s budget exceeded while resolving \"%s\" (limit %d)"));
                            return FSharpOption<CWError>.Some(PdxShaderFeatures.includeProblemError(filepath, filetext, FSharpFunc<string, string>.InvokeFast<int, string>(new BudgetFormatFirst(format), budget, target, limit), start, length));
                        }
                        break;
                    }
            }
            return null;
        }
    }

    [Serializable]
    internal sealed class CycleThroughCurrentFile : FSharpFunc<PdxShaderProject.IncludeProblem, FSharpOption<FSharpList<string>>>
    {
        public string filepath;

        public FSharpFunc<string, bool> isCurrentFile;

        [DebuggerNonUserCode]
        internal CycleThroughCurrentFile(string filepath, FSharpFunc<string, bool> isCurrentFile)
        {
            this.filepath = filepath;
            this.isCurrentFile = isCurrentFile;
        }

        /// <summary>
        /// Picks cycles reported for some other including file whose path still passes through the
        /// open file. This lets the open file show a cycle it takes part in without having raised
        /// it itself. Cycles raised by the open file are left to the include-problem errors, so
        /// they are not reported twice.
        /// </summary>
        public override FSharpOption<FSharpList<string>> Invoke(PdxShaderProject.IncludeProblem problem)
        {
            if (problem.Tag == 2)
            {
                PdxShaderProject.IncludeProblem.CyclicInclude cyclicInclude = (PdxShaderProject.IncludeProblem.CyclicInclude)((object)problem);
                string includingPath = cyclicInclude._includingPath;
                FSharpList<string> cyclePath = cyclicInclude._cyclePath;
                // Both conditions are needed. The first excludes cycles already reported for this
                // file, and the second keeps only cycles that contain it.
                if (!string.Equals(PdxShaderProject.canonicalizePath(includingPath), PdxShaderProject.canonicalizePath(filepath), StringComparison.Ordinal) && ListModule.Exists(isCurrentFile, cyclePath))
                {
                    return FSharpOption<FSharpList<string>>.Some(cyclePath);
                }
            }
            return null;
        }
    }

    [Serializable]
    internal sealed partial class IncludeCycleError : FSharpFunc<FSharpList<string>, CWError>
    {
        public string filepath;

        public string filetext;

        /// <summary>
        /// The include entry in the open file that a cycle error found elsewhere is positioned at.
        /// </summary>
        public PdxShaderProject.IncludeEntry anchor;
    }
}
