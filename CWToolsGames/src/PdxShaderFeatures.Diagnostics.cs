/*
 * Turns shader-project data for one file into editor features: include document links, syntax,
 * preprocessor and HLSL diagnostics, unresolved-reference warnings and include-problem errors.
 * Each class is a closure that captures what it needs (a file path and text, or a snapshot) and
 * maps one input item to a CWError, an option or a bool, with null standing for F# None. Source
 * offsets become ranges through rangeFromOffset over the captured text, so the offsets must belong
 * to that same text. File matching canonicalizes both paths and compares them ordinally. Classes
 * that capture nothing share one static Instance, and the Ambiguous and Budget format classes feed
 * curried printf arguments in one at a time.
 */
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
        /// <summary>
        /// Captures the current file's path and text, every project snapshot, and the snapshot the
        /// include belongs to. Each Invoke reuses them to resolve one include entry.
        /// </summary>
        [DebuggerNonUserCode]
        internal IncludeDocumentLink(string filepath, string filetext, FSharpList<PdxShaderProject.ShaderSnapshot> snapshots, PdxShaderProject.ShaderSnapshot current)
        {
            this.filepath = filepath;
            this.filetext = filetext;
            this.snapshots = snapshots;
            this.current = current;
        }

        /// <summary>
        /// Resolves the include's raw text against all snapshots, relative to the current one. Only
        /// a Resolved result with at least one candidate becomes a link, and the link goes from the
        /// include's span to the first candidate's file. Any other resolution kind gives None.
        /// </summary>
        public override FSharpOption<PdxShaderFeatures.ShaderDocumentLink> Invoke(PdxShaderProject.IncludeEntry includeEntry)
        {
            // The raw include value is passed as written. Resolution and path handling happen
            // inside resolveInclude, not here.
            PdxShaderProject.IncludeResolution includeResolution = PdxShaderProject.resolveInclude(snapshots, current, includeEntry.rawValue);
            if (includeResolution is PdxShaderProject.IncludeResolution.Resolved resolved)
            {
                // A Resolved result with no candidates gives no link.
                if (!resolved._candidates.IsEmpty)
                {
                    // Only the head candidate is used, so when several files match, the link goes
                    // to whichever one resolveInclude listed first. The start offset and length
                    // index into filetext, so that text must be the same text the include entries
                    // were parsed from.
                    return FSharpOption<ShaderDocumentLink>.Some(new ShaderDocumentLink(rangeFromOffset(filepath, filetext, includeEntry.startOffset, includeEntry.Length), resolved._candidates.Head.FilePath));
                }
            }
            // Null is the F# None here. It is also what callers get for non-Resolved results.
            return null;
        }
    }

    [Serializable]
    internal sealed class SyntaxDiagnosticError : FSharpFunc<PdxShaderSyntax.SyntaxDiagnostic, CWError>
    {
        /// <summary>
        /// Supplies both the file path and the text that the diagnostic span offsets are measured
        /// in. A diagnostic from a different snapshot would be placed at the wrong position.
        /// </summary>
        public PdxShaderProject.ShaderSnapshot snapshot;

        [DebuggerNonUserCode]
        internal SyntaxDiagnosticError(PdxShaderProject.ShaderSnapshot snapshot)
        {
            this.snapshot = snapshot;
        }

        /// <summary>
        /// Turns one syntax diagnostic into an error-severity CWError. The code is chosen from the
        /// diagnostic kind, and the message is taken from the diagnostic itself.
        /// </summary>
        public override CWError Invoke(PdxShaderSyntax.SyntaxDiagnostic diagnostic)
        {
            string value;
            // An unclosed string, or any kind not listed, falls back to CWFX101.
            switch (diagnostic.Kind)
            {
                case PdxShaderSyntax.SyntaxDiagnosticKind.UnclosedComment:
                    value = "CWFX102";
                    break;
                case PdxShaderSyntax.SyntaxDiagnosticKind.UnclosedBlock:
                case PdxShaderSyntax.SyntaxDiagnosticKind.UnclosedRegion:
                    value = "CWFX103";
                    break;
                case PdxShaderSyntax.SyntaxDiagnosticKind.UnexpectedCloser:
                case PdxShaderSyntax.SyntaxDiagnosticKind.MissingName:
                    value = "CWFX104";
                    break;
                default:
                    value = "CWFX101";
                    break;
            }
            // Zero-length spans are widened to 1 so the error still has a visible extent, and the
            // error length is that same width.
            int length = (1 < diagnostic.Span.Length) ? diagnostic.Span.Length : 1;
            // Example: a span starting at offset 10 with length 0 becomes a range at offset 10 of
            // width 1, and the error length is 1. A span of length 7 keeps 7 for both.
            return new CWError(value, Severity.Error, rangeFromOffset(snapshot.FilePath, snapshot.Text, diagnostic.Span.Start, length), length, diagnostic.Message, null, null);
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
        /// Unlike syntax diagnostics, preprocessor diagnostics carry their own code string, which
        /// is copied through unchanged.
        /// </summary>
        public override CWError Invoke(PdxShaderPreprocessor.PreprocessorDiagnostic diagnostic)
        {
            string code = diagnostic.Code;
            // Same clamp as for syntax diagnostics: a length of 0 becomes 1, and a length of 5
            // stays 5. That value is used both for the range and for the error length.
            int length = (1 < diagnostic.Span.Length) ? diagnostic.Span.Length : 1;
            // Preprocessor problems are reported at Error severity.
            return new CWError(code, Severity.Error, rangeFromOffset(snapshot.FilePath, snapshot.Text, diagnostic.Span.Start, length), length, diagnostic.Message, null, null);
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

        public override CWError Invoke(PdxShaderHlsl.HlslDiagnostic diagnostic)
        {
            string code = diagnostic.Code;
            int length = (1 < diagnostic.Span.Length) ? diagnostic.Span.Length : 1;
            // HLSL diagnostics use the same span clamp, but they are reported as Warning rather
            // than Error.
            return new CWError(code, Severity.Warning, rangeFromOffset(snapshot.FilePath, snapshot.Text, diagnostic.Span.Start, length), length, diagnostic.Message, null, null);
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
        /// Stateless adapter that exposes declarationsFromSnapshot as an F# function value. It
        /// holds no fields, so the shared Instance can be reused across snapshots.
        /// </summary>
        public override FSharpList<PdxShaderRuntime.ShaderDeclaration> Invoke(PdxShaderProject.ShaderSnapshot snapshot)
        {
            return PdxShaderRuntime.declarationsFromSnapshot(snapshot);
        }

        /// <summary>
        /// Single shared instance. The class has no state, so no per-call construction is needed.
        /// </summary>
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
        /// Stateless adapter over semanticReferencesFromSnapshot, used the same way as
        /// SnapshotDeclarations.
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

        /// <summary>
        /// Does not look at reference.Definitions. It builds a warning for any reference of a
        /// listed kind, resolved or not, so whether the reference is undefined must be decided by
        /// the caller.
        /// </summary>
        public override FSharpOption<CWError> Invoke(PdxShaderRuntime.ShaderSemanticReference reference)
        {
            // Each reference kind maps to a code and message. The three shader stages share
            // CWFX001 and differ only in the stage named. Any other kind yields no pair, so no
            // error is produced for it.
            FSharpOption<Tuple<string, string>> codeAndMessage = reference.Kind switch
            {
                PdxShaderRuntime.ShaderSemanticReferenceKind.EffectVertexShader => FSharpOption<Tuple<string, string>>.Some(new Tuple<string, string>("CWFX001", PrintfModule.PrintFormatToStringThen(new PrintfFormat<FSharpFunc<string, string>, Unit, string, string, string>("Effect references undefined Vertex MainCode \"%s\"")).Invoke(reference.Name))),
                PdxShaderRuntime.ShaderSemanticReferenceKind.EffectPixelShader => FSharpOption<Tuple<string, string>>.Some(new Tuple<string, string>("CWFX001", PrintfModule.PrintFormatToStringThen(new PrintfFormat<FSharpFunc<string, string>, Unit, string, string, string>("Effect references undefined Pixel MainCode \"%s\"")).Invoke(reference.Name))),
                PdxShaderRuntime.ShaderSemanticReferenceKind.EffectGeometryShader => FSharpOption<Tuple<string, string>>.Some(new Tuple<string, string>("CWFX001", PrintfModule.PrintFormatToStringThen(new PrintfFormat<FSharpFunc<string, string>, Unit, string, string, string>("Effect references undefined Geometry MainCode \"%s\"")).Invoke(reference.Name))),
                PdxShaderRuntime.ShaderSemanticReferenceKind.EffectRenderState => FSharpOption<Tuple<string, string>>.Some(new Tuple<string, string>("CWFX003", PrintfModule.PrintFormatToStringThen(new PrintfFormat<FSharpFunc<string, string>, Unit, string, string, string>("Effect references undefined render state \"%s\"")).Invoke(reference.Name))),
                PdxShaderRuntime.ShaderSemanticReferenceKind.MainCodeConstantBuffer => FSharpOption<Tuple<string, string>>.Some(new Tuple<string, string>("CWFX002", PrintfModule.PrintFormatToStringThen(new PrintfFormat<FSharpFunc<string, string>, Unit, string, string, string>("MainCode references undefined ConstantBuffer \"%s\"")).Invoke(reference.Name))),
                _ => null,
            };
            // A kind outside the five listed ones produces no pair and therefore no error.
            if (codeAndMessage == null)
            {
                return null;
            }
            // The error width is the end column less the start column, clamped below at 1. A
            // reference whose columns give 0 or a negative value still gets width 1.
            int width = reference.Range.EndColumn - reference.Range.StartColumn;
            // The range is taken straight from the reference rather than rebuilt from offsets, and
            // severity is Warning. Example: start column 4 and end column 9 give a width of 5.
            return FSharpOption<CWError>.Some(new CWError(codeAndMessage.Value.Item1, Severity.Warning, reference.Range, (1 < width) ? width : 1, codeAndMessage.Value.Item2, null, null));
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
        /// A reference counts as unresolved only when its definitions list is empty.
        /// </summary>
        public override bool Invoke(PdxShaderRuntime.ShaderSemanticReference reference)
        {
            // An empty definitions list is the only test. A reference with one or more definitions
            // is never treated as unresolved, even if those definitions live in other files.
            return reference.Definitions.IsEmpty;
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
        /// Keeps only references that belong to the captured file.
        /// </summary>
        public override bool Invoke(PdxShaderRuntime.ShaderSemanticReference reference)
        {
            string referencePath = reference.FilePath;
            // Both sides are canonicalized on every call, including the captured path, and then
            // compared ordinally. After canonicalization, paths that differ only in case count as
            // different.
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

        public override bool Invoke(string path)
        {
            // Same canonicalize-then-ordinal comparison as IsReferenceInFile, applied to a bare
            // path string. This lets it be used as a predicate over lists of paths.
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
        /// Last stage of the ambiguous-include format chain. It applies the final string argument,
        /// the joined candidate list, and returns the finished message.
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
        /// Applies the candidate count to the partially applied formatter, then wraps the result so
        /// the next argument goes through AmbiguousFormatThird.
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
        /// First stage: applies the target name to the curried string -&gt; int -&gt; string -&gt;
        /// string formatter. Arguments must arrive in placeholder order: target, count, then
        /// candidate text.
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
        /// Last stage of the budget format chain. It applies the integer limit and returns the
        /// finished message.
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
        /// Applies the target name to the formatter, which already holds the budget name, and
        /// passes the rest of the work to BudgetFormatThird.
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
        /// First stage: the curried formatter takes the budget name, then the target, then the
        /// limit. This is the order of the %s, %s and %d placeholders.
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
        /// Turns one include problem into an error, but only when the problem's including file is
        /// the captured file. Problems recorded against other files give None.
        /// </summary>
        public override FSharpOption<CWError> Invoke(PdxShaderProject.IncludeProblem problem)
        {
            // The casts tie each tag to a case: 0 is MissingInclude, 1 is AmbiguousInclude, 2 is
            // CyclicInclude and 3 is IncludeBudgetExceeded. Any other tag falls through to None.
            switch (problem.Tag)
            {
                case 0:
                    {
                        PdxShaderProject.IncludeProblem.MissingInclude missingInclude = (PdxShaderProject.IncludeProblem.MissingInclude)problem;
                        string includingPath = missingInclude._includingPath;
                        // This canonicalized ordinal comparison guards every case. Without it, an
                        // included file's problems would be placed at offsets in the wrong text.
                        if (string.Equals(PdxShaderProject.canonicalizePath(includingPath), PdxShaderProject.canonicalizePath(filepath), StringComparison.Ordinal))
                        {
                            string target = missingInclude._target;
                            int start = missingInclude._start;
                            int length = missingInclude._length;
                            // The span start and length come from the problem and index into
                            // filetext. The message names the include target as written.
                            return FSharpOption<CWError>.Some(PdxShaderFeatures.includeProblemError(filepath, filetext, PrintfModule.PrintFormatToStringThen(new PrintfFormat<FSharpFunc<string, string>, Unit, string, string, string>("Include file \"%s\" is not loaded")).Invoke(target), start, length));
                        }

                        break;
                    }
                case 1:
                    {
                        PdxShaderProject.IncludeProblem.AmbiguousInclude ambiguousInclude = (PdxShaderProject.IncludeProblem.AmbiguousInclude)problem;
                        string includingPath = ambiguousInclude._includingPath;
                        if (string.Equals(PdxShaderProject.canonicalizePath(includingPath), PdxShaderProject.canonicalizePath(filepath), StringComparison.Ordinal))
                        {
                            string target = ambiguousInclude._target;
                            int start = ambiguousInclude._start;
                            int length = ambiguousInclude._length;
                            FSharpList<string> candidates = ambiguousInclude._candidates;
                            FSharpFunc<string, FSharpFunc<int, FSharpFunc<string, string>>> format = PrintfModule.PrintFormatToStringThen(new PrintfFormat<FSharpFunc<string, FSharpFunc<int, FSharpFunc<string, string>>>, Unit, string, string, Tuple<string, int, string>>("Include file \"%s\" is ambiguous (%d candidates: %s)"));
                            // Example: candidates ["a/x.fxh", "b/x.fxh"] with target "x.fxh" give
                            // count 2 and produce "Include file \"x.fxh\" is ambiguous (2
                            // candidates: a/x.fxh, b/x.fxh)".
                            int count = candidates.Length;
                            string text = StringModule.Concat(", ", candidates);
                            // InvokeFast hands all three arguments to the wrapped chain at once.
                            // The chain then applies them one stage at a time in the order target,
                            // count, text.
                            return FSharpOption<CWError>.Some(PdxShaderFeatures.includeProblemError(filepath, filetext, FSharpFunc<string, int>.InvokeFast<string, string>(new AmbiguousFormatFirst(format), target, count, text), start, length));
                        }

                        break;
                    }
                case 2:
                    {
                        PdxShaderProject.IncludeProblem.CyclicInclude cyclicInclude = (PdxShaderProject.IncludeProblem.CyclicInclude)problem;
                        string includingPath = cyclicInclude._includingPath;
                        if (string.Equals(PdxShaderProject.canonicalizePath(includingPath), PdxShaderProject.canonicalizePath(filepath), StringComparison.Ordinal))
                        {
                            int start = cyclicInclude._start;
                            int length = cyclicInclude._length;
                            FSharpList<string> cyclePath = cyclicInclude._cyclePath;
                            // The cycle path is joined with " -> ". Example: ["a.fxh", "b.fxh",
                            // "a.fxh"] becomes "Include cycle detected: a.fxh -> b.fxh -> a.fxh".
                            return FSharpOption<CWError>.Some(PdxShaderFeatures.includeProblemError(filepath, filetext, PrintfModule.PrintFormatToStringThen(new PrintfFormat<FSharpFunc<string, string>, Unit, string, string, string>("Include cycle detected: %s")).Invoke(StringModule.Concat(" -> ", cyclePath)), start, length));
                        }

                        break;
                    }
                case 3:
                    {
                        PdxShaderProject.IncludeProblem.IncludeBudgetExceeded includeBudgetExceeded = (PdxShaderProject.IncludeProblem.IncludeBudgetExceeded)problem;
                        string includingPath = includeBudgetExceeded._includingPath;
                        if (string.Equals(PdxShaderProject.canonicalizePath(includingPath), PdxShaderProject.canonicalizePath(filepath), StringComparison.Ordinal))
                        {
                            string target = includeBudgetExceeded._target;
                            int start = includeBudgetExceeded._start;
                            int limit = includeBudgetExceeded._limit;
                            int length = includeBudgetExceeded._length;
                            // The fields are read in a different order from the one they are
                            // formatted in. The call below passes budget first, then target, then
                            // limit.
                            string budget = includeBudgetExceeded._budget;
                            FSharpFunc<string, FSharpFunc<string, FSharpFunc<int, string>>> format = PrintfModule.PrintFormatToStringThen(new PrintfFormat<FSharpFunc<string, FSharpFunc<string, FSharpFunc<int, string>>>, Unit, string, string, Tuple<string, string, int>>("Include %s budget exceeded while resolving \"%s\" (limit %d)"));
                            // Example: budget "B", target "x.fxh" and limit 32 produce "Include B
                            // budget exceeded while resolving \"x.fxh\" (limit 32)".
                            return FSharpOption<CWError>.Some(PdxShaderFeatures.includeProblemError(filepath, filetext, FSharpFunc<string, string>.InvokeFast<int, string>(new BudgetFormatFirst(format), budget, target, limit), start, length));
                        }
                        break;
                    }
            }
            // Reached when the including file is another file, or when the tag is none of the four
            // handled cases.
            return null;
        }
    }

    [Serializable]
    internal sealed class CycleThroughCurrentFile : FSharpFunc<PdxShaderProject.IncludeProblem, FSharpOption<FSharpList<string>>>
    {
        public string filepath;

        /// <summary>
        /// Predicate applied to each element of a cycle path to find the current file in it.
        /// </summary>
        public FSharpFunc<string, bool> isCurrentFile;

        [DebuggerNonUserCode]
        internal CycleThroughCurrentFile(string filepath, FSharpFunc<string, bool> isCurrentFile)
        {
            this.filepath = filepath;
            this.isCurrentFile = isCurrentFile;
        }

        /// <summary>
        /// Picks out cycles that were recorded against some other including file but whose path
        /// passes through the current file. It returns that path so the cycle can also be shown
        /// here.
        /// </summary>
        public override FSharpOption<FSharpList<string>> Invoke(PdxShaderProject.IncludeProblem problem)
        {
            if (problem.Tag == 2)
            {
                PdxShaderProject.IncludeProblem.CyclicInclude cyclicInclude = (PdxShaderProject.IncludeProblem.CyclicInclude)problem;
                string includingPath = cyclicInclude._includingPath;
                FSharpList<string> cyclePath = cyclicInclude._cyclePath;
                // Cycles whose includer is this file are skipped. Those are the cycles that
                // IncludeProblemToError's tag-2 case turns into errors. The path must also contain
                // the current file, as judged by the isCurrentFile predicate.
                if (!string.Equals(PdxShaderProject.canonicalizePath(includingPath), PdxShaderProject.canonicalizePath(filepath), StringComparison.Ordinal) && ListModule.Exists(isCurrentFile, cyclePath))
                {
                    return FSharpOption<FSharpList<string>>.Some(cyclePath);
                }
            }
            // Non-cycle problems, and cycles that don't touch this file, give None.
            return null;
        }
    }

    [Serializable]
    internal sealed partial class IncludeCycleError : FSharpFunc<FSharpList<string>, CWError>
    {
        /// <summary>
        /// The file path and text, together with the anchor include entry below, are captured for
        /// turning a cycle path list into a CWError in the current file.
        /// </summary>
        public string filepath;

        public string filetext;

        public PdxShaderProject.IncludeEntry anchor;
    }
}
