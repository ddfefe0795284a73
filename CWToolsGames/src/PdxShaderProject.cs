/*
 * Models a set of shader files as immutable snapshots and assembles the compile unit reached from
 * one of them through its includes. Each snapshot parses and analyzes its text lazily on first
 * use, and keeps canonical forms of its disk and logical paths. extractIncludes pulls include
 * targets from the syntax tree and tries them on disk, while resolveInclude matches targets
 * against the loaded snapshots. buildCompileUnit walks those matches depth-first, keeping a stack
 * to spot cycles and a seen set so that a file joins once. It reports missing, ambiguous, cyclic
 * and over-budget includes at the offsets of the include target.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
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
        /// <summary>
        /// originRank turns these into a sort key for definitions. buildModel gives every snapshot
        /// it creates RuntimeInclude.
        /// </summary>
        public enum ShaderOrigin
        {
            CurrentDocument,
            RuntimeInclude
        }

        /// <summary>The open document ranks before what the runtime includes.</summary>
        public static int originRank(ShaderOrigin origin) => origin == ShaderOrigin.CurrentDocument ? 0 : 1;

        /// <summary>
        /// Gathers what one parse of a file yields. The declarations and references depend on the
        /// syntax, the HLSL index and the preprocessor regions built first.
        /// </summary>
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
            /// <summary>
            /// Lazy in its default thread-safe mode, so the analysis runs once even when several
            /// threads ask for it, and later reads get the same object.
            /// </summary>
            private readonly Lazy<ShaderSemanticSnapshot> semantic;

            public ShaderSnapshot(ShaderOrigin origin, string filePath, string logicalPath, string text)
            {
                Origin = origin;
                FilePath = filePath;
                this.logicalPath = logicalPath;
                Text = text;
                // Both canonical forms are computed once, from the paths as given, and never
                // recomputed.
                canonicalPath = canonicalizePath(filePath);
                canonicalLogicalPath = canonicalizePath(logicalPath);
                semantic = new Lazy<ShaderSemanticSnapshot>(() =>
                {
                    var syntax = PdxShaderSyntax.parse(FilePath, Text);
                    // The preprocessor runs before references are read, because each reference's
                    // enabled flag comes from its regions. The HLSL analysis feeds the
                    // declarations.
                    var preprocessor = PdxShaderPreprocessor.analyze(syntax);
                    var hlsl = PdxShaderHlsl.analyze(FilePath, syntax);
                    return new ShaderSemanticSnapshot(
                        syntax,
                        preprocessor,
                        hlsl,
                        PdxShaderRuntime.declarationsIn(Origin, FilePath, Text, syntax, hlsl),
                        PdxShaderRuntime.semanticReferencesIn(FilePath, Text, syntax, preprocessor));
                });
            }

            public ShaderOrigin Origin { get; }
            public string FilePath { get; }
            public string logicalPath { get; }
            public string Text { get; }
            /// <summary>
            /// The first read runs the parse and analysis.
            /// </summary>
            public ShaderSemanticSnapshot runtime => semantic.Value;

            /// <summary>Include resolution compares these for every snapshot on every include.</summary>
            internal readonly string canonicalPath;
            internal readonly string canonicalLogicalPath;
        }

        public static ShaderSnapshot createSnapshot(ShaderOrigin origin, string filepath, string logicalPath, string text) =>
            new ShaderSnapshot(origin, filepath, logicalPath, text);

        public static ShaderSemanticSnapshot semanticSnapshot(ShaderSnapshot snapshot) => snapshot.runtime;

        /// <summary>
        /// One spelling per file, so paths from the editor, the resources and includes compare equal;
        /// case is kept because the file system may care.
        /// </summary>
        public static string canonicalizePath(string path)
        {
            // Backslashes become slashes first. Only a rooted path goes through GetFullPath, which
            // folds . and .. segments, so a relative gfx\FX\a.fxh just becomes gfx/FX/a.fxh.
            var p = path.Replace('\\', '/');
            if (Path.IsPathRooted(p)) p = Path.GetFullPath(p).Replace('\\', '/');
            // Trailing slashes are dropped unless the whole path is a single character, so / stays
            // /.
            return p.Length > 1 ? p.TrimEnd('/') : p;
        }

        /// <summary>The 1-based line and 0-based column of an offset.</summary>
        public static pos posFromOffset(string text, int offset)
        {
            // Offsets outside the text are clamped to it instead of failing.
            offset = Math.Clamp(offset, 0, text.Length);
            var line = 1;
            var lineStart = 0;
            for (var i = text.IndexOf('\n'); i >= 0 && i < offset; i = text.IndexOf('\n', i + 1))
            {
                line++;
                lineStart = i + 1;
            }
            return mkPos(line, offset - lineStart);
        }

        public sealed record IncludeEntry(
            string rawValue,
            int startOffset,
            int endOffset,
            FSharpOption<string> resolvedPath,
            FSharpOption<string> resolvedLogicalPath)
        {
            /// <summary>
            /// Counts the quotes or brackets too.
            /// </summary>
            public int Length => endOffset - startOffset;
        }

        /// <summary>
        /// Both include forms, in document order: the DSL's Includes entries and #include lines.
        /// Offsets cover the quoted target, quotes included.
        /// </summary>
        public static FSharpList<IncludeEntry> extractIncludes(ShaderSnapshot snapshot)
        {
            var found = new List<(string target, int start, int end)>();
            void visit(PdxShaderSyntax.ShaderSyntaxNode node)
            {
                // A DSL file directive brings its own value and offsets from the parser.
                if (node is PdxShaderSyntax.ShaderSyntaxNode.FileDirective file)
                {
                    found.Add((file.Item.value, file.Item.startOffset, file.Item.endOffset));
                }
                else if (node is PdxShaderSyntax.ShaderSyntaxNode.Preprocessor directive
                         && directive.Item.kind == PdxShaderSyntax.PreprocessorDirectiveKind.include)
                {
                    // A #include target is found in the raw text between the directive's offsets.
                    // A directive with no quoted or bracketed target adds nothing.
                    var quoted = includeTarget(snapshot.Text, directive.Item.startOffset, directive.Item.endOffset);
                    if (quoted.HasValue) found.Add(quoted.Value);
                }
                // Children are visited even below a match.
                foreach (var child in node.children) visit(child);
            }
            visit(snapshot.runtime.syntax.root);
            // Sorting by start offset makes the list follow the document. Each target is then
            // tried on disk, and when no file is found both resolved fields are None.
            return ListModule.OfSeq(found.OrderBy(f => f.start).Select(f =>
            {
                var resolved = resolveOnDisk(snapshot.FilePath, snapshot.logicalPath, f.target);
                return new IncludeEntry(f.target, f.start, f.end,
                    resolved.HasValue ? FSharpOption<string>.Some(resolved.Value.path) : null,
                    resolved.HasValue ? FSharpOption<string>.Some(resolved.Value.logical) : null);
            }));
        }

        /// <summary>The "x" or &lt;x&gt; after #include, with the offsets of its delimiters.</summary>
        private static (string target, int start, int end)? includeTarget(string text, int start, int end)
        {
            // For #include "a.fxh" at offset 0, include is found at 1, the opening quote at 9 and
            // the closing one at 15, giving a.fxh with offsets 9 and 16.
            end = Math.Min(end, text.Length);
            // end is capped at the text length first, so a directive span reaching past the text
            // does not make IndexOf throw.
            var keyword = text.IndexOf("include", start, end - start, StringComparison.Ordinal);
            if (keyword < 0) return null;
            for (var i = keyword + "include".Length; i < end; i++)
            {
                // The first quote or angle bracket after the keyword opens the target; any other
                // character, such as a space, is skipped.
                if (text[i] != '"' && text[i] != '<') continue;
                // A quote closes at the next quote and < at the next >, searched only up to the
                // directive's end.
                var close = text.IndexOf(text[i] == '"' ? '"' : '>', i + 1, end - i - 1);
                return close < 0 ? null : (text.Substring(i + 1, close - i - 1), i, close + 1);
            }
            return null;
        }

        private static string normalizeTarget(string target)
        {
            // Trims, turns backslashes into slashes and strips every leading ./, so .\./x.fxh
            // becomes ././x.fxh and then x.fxh.
            var t = target.Trim().Replace('\\', '/');
            while (t.StartsWith("./", StringComparison.Ordinal)) t = t.Substring(2);
            return t;
        }

        /// <summary>Joins a relative path onto a folder, folding "." and ".." segments.</summary>
        private static string joinPath(string folder, string relative)
        {
            // A leading slash of a rooted folder survives as an empty first part, and the empty
            // last part left by a trailing slash is dropped.
            var parts = new List<string>(folder.Split('/'));
            if (parts.Count > 0 && parts[parts.Count - 1] == "") parts.RemoveAt(parts.Count - 1);
            foreach (var part in relative.Split('/'))
            {
                if (part == "" || part == ".") continue;
                // .. removes the previous part unless there is none or that part is itself .., so
                // unmatched .. segments are kept. Joining /mod/gfx/FX and ../FX/common.fxh gives
                // /mod/gfx/FX/common.fxh.
                if (part == ".." && parts.Count > 0 && parts[parts.Count - 1] != "..") parts.RemoveAt(parts.Count - 1);
                else parts.Add(part);
            }
            return string.Join("/", parts);
        }

        private static string folderOf(string path)
        {
            var p = canonicalizePath(path);
            var slash = p.LastIndexOf('/');
            // /mod/gfx/FX/a.shader gives /mod/gfx/FX, a bare file name gives an empty folder, and
            // a file directly under the root gives /.
            return slash < 0 ? "" : slash == 0 ? "/" : p.Substring(0, slash);
        }

        /// <summary>
        /// The folders a target may be relative to: the including file's, then the parent of every
        /// ancestor named like the target's first segment (a "gfx/FX/x.fxh" from deep inside gfx).
        /// </summary>
        private static IEnumerable<string> includeBases(string path, string target)
        {
            var folder = folderOf(path);
            // The including file's own folder is always the first base, so every target is tried
            // there first.
            yield return folder;
            var first = target.Split('/')[0];
            // Walks from the including folder upward, stopping before the root or an empty path.
            // For a.shader in /mod/gfx/FX/sub and the target gfx/FX/x.fxh, the ancestor /mod/gfx
            // matches gfx and /mod is yielded, so the join gives /mod/gfx/FX/x.fxh.
            for (var dir = folder; dir.Length > 0 && dir != "/"; dir = folderOf(dir))
            {
                // Only a target with a folder part gets these extra bases; a bare file name gets
                // just the including folder.
                if (target.Contains('/') && dir.Substring(dir.LastIndexOf('/') + 1) == first) yield return folderOf(dir);
            }
        }

        private static (string path, string logical)? resolveOnDisk(string filePath, string logicalPath, string target)
        {
            var t = normalizeTarget(target);
            // A target that normalizes to nothing is not looked up.
            if (t.Length == 0) return null;
            // The logical bases are listed up front so the base that worked on disk can be matched
            // to one of them by position.
            var logicalBases = includeBases(logicalPath, t).ToList();
            var i = 0;
            foreach (var folder in includeBases(filePath, t))
            {
                var candidate = joinPath(folder, t);
                // A candidate counts only when it is rooted, so a snapshot with a relative
                // FilePath never resolves on disk. The first existing file wins.
                if (Path.IsPathRooted(candidate) && File.Exists(candidate))
                {
                    // The logical path follows the same rule, as far as the logical path has the folders.
                    var logicalBase = i < logicalBases.Count ? logicalBases[i] : logicalBases[logicalBases.Count - 1];
                    // logicalBases always holds at least the logical file's own folder, so falling
                    // back to its last entry never indexes an empty list.
                    return (canonicalizePath(candidate), joinPath(logicalBase, t));
                }
                i++;
            }
            return null;
        }

        /// <summary>Shaped like an F# union: Resolved with its candidates, or Unresolved.</summary>
        public abstract class IncludeResolution
        {
            public abstract int Tag { get; }

            public sealed class Resolved : IncludeResolution
            {
                /// <summary>
                /// Never empty: resolveInclude returns Unresolved instead of an empty Resolved.
                /// </summary>
                public readonly FSharpList<ShaderSnapshot> _candidates;

                public Resolved(FSharpList<ShaderSnapshot> candidates) => _candidates = candidates;

                public override int Tag => 0;
            }

            public sealed class Unresolved : IncludeResolution
            {
                public override int Tag => 1;
            }
        }

        /// <summary>
        /// The snapshots a target names: those at the path it gives relative to the including file,
        /// else those whose path ends with it. The same file listed twice counts once.
        /// </summary>
        public static IncludeResolution resolveInclude(FSharpList<ShaderSnapshot> snapshots, ShaderSnapshot from, string target)
        {
            var t = normalizeTarget(target);
            if (t.Length == 0) return new IncludeResolution.Unresolved();
            // Among snapshots with the same canonical path, the first in list order is kept. That
            // order also decides which candidate buildCompileUnit follows when several match.
            var unique = snapshots.GroupBy(s => s.canonicalPath, StringComparer.Ordinal).Select(g => g.First()).ToList();
            // The target is tried against both the including file's folder on disk and its logical
            // folder, and a match on either counts.
            var byPath = joinPath(folderOf(from.FilePath), t);
            var byLogical = joinPath(folderOf(from.logicalPath), t);
            var candidates = unique.Where(s => s.canonicalPath == byPath || s.canonicalLogicalPath == byLogical).ToList();
            if (candidates.Count == 0)
            {
                var suffix = "/" + t;
                // The leading slash makes the suffix match whole segments: FX/common.fxh matches
                // /mod/gfx/FX/common.fxh but not /mod/gfx/myFX/common.fxh.
                candidates = unique.Where(s => s.canonicalPath.EndsWith(suffix, StringComparison.Ordinal)).ToList();
                // A file only names itself when nothing else fits (then it is a cycle of one), so a
                // mod's copy of a file can include the copy it overrides.
                if (candidates.Any(s => s.canonicalPath != from.canonicalPath))
                    candidates = candidates.Where(s => s.canonicalPath != from.canonicalPath).ToList();
            }
            return candidates.Count == 0 ? new IncludeResolution.Unresolved() : new IncludeResolution.Resolved(ListModule.OfSeq(candidates));
        }

        /// <summary>
        /// Shaped like an F# union (tags 0-3); the base members give what every case shares.
        /// </summary>
        public abstract class IncludeProblem
        {
            public readonly string _includingPath;
            public readonly int _start;
            public readonly int _length;

            /// <summary>
            /// The constructor is private, so only the four nested cases can derive from
            /// IncludeProblem.
            /// </summary>
            private IncludeProblem(string includingPath, int start, int length)
            {
                _includingPath = includingPath;
                _start = start;
                _length = length;
            }

            public abstract int Tag { get; }
            public abstract string message { get; }
            /// <summary>
            /// The offset and length cover the include target with its delimiters, as taken from
            /// IncludeEntry.
            /// </summary>
            public int startOffset => _start;
            public int length => _length;
            /// <summary>
            /// None for every case except CyclicInclude.
            /// </summary>
            public virtual FSharpOption<FSharpList<string>> cycle => null;

            public sealed class MissingInclude : IncludeProblem
            {
                public readonly string _target;

                public MissingInclude(string includingPath, string target, int start, int length)
                    : base(includingPath, start, length)
                {
                    _target = target;
                }

                public override int Tag => 0;
                public override string message => $"Include file \"{_target}\" is not loaded";
            }

            public sealed class AmbiguousInclude : IncludeProblem
            {
                public readonly string _target;
                public readonly FSharpList<string> _candidates;

                public AmbiguousInclude(string includingPath, string target, int start, int length, FSharpList<string> candidates)
                    : base(includingPath, start, length)
                {
                    _target = target;
                    _candidates = candidates;
                }

                public override int Tag => 1;
                /// <summary>
                /// Two candidates a/x.fxh and b/x.fxh give a message ending in (2 candidates:
                /// a/x.fxh, b/x.fxh).
                /// </summary>
                public override string message => $"Include file \"{_target}\" is ambiguous ({_candidates.Length} candidates: {string.Join(", ", _candidates)})";
            }

            public sealed class CyclicInclude : IncludeProblem
            {
                /// <summary>
                /// File paths from the first file of the cycle, through the includer, and back to
                /// that first file, so the first and last entries name the same file.
                /// </summary>
                public readonly FSharpList<string> _cyclePath;

                public CyclicInclude(string includingPath, int start, int length, FSharpList<string> cyclePath)
                    : base(includingPath, start, length)
                {
                    _cyclePath = cyclePath;
                }

                public override int Tag => 2;
                public override string message => "Include cycle detected: " + string.Join(" -> ", _cyclePath);
                public override FSharpOption<FSharpList<string>> cycle => FSharpOption<FSharpList<string>>.Some(_cyclePath);
            }

            public sealed class IncludeBudgetExceeded : IncludeProblem
            {
                public readonly string _target;
                /// <summary>
                /// Either depth or file, as buildCompileUnit passes it.
                /// </summary>
                public readonly string _budget;
                public readonly int _limit;

                public IncludeBudgetExceeded(string includingPath, string target, int start, int length, string budget, int limit)
                    : base(includingPath, start, length)
                {
                    _target = target;
                    _budget = budget;
                    _limit = limit;
                }

                public override int Tag => 3;
                public override string message => $"Include {_budget} budget exceeded while resolving \"{_target}\" (limit {_limit})";
            }
        }

        /// <summary>
        /// units is in visiting order with the starting file first, and includeProblems is in the
        /// order the problems were found.
        /// </summary>
        public sealed record CompileUnit(FSharpList<ShaderSnapshot> units, FSharpList<IncludeProblem> includeProblems);

        /// <summary>
        /// Compared with the stack size before descending. A new include is followed only while at
        /// most 32 files are on the stack, so a chain holds at most 33 files.
        /// </summary>
        internal const int includeDepthLimit = 32;
        /// <summary>
        /// A new file joins only while fewer than 256 have joined, so a unit has at most 256 files.
        /// </summary>
        internal const int includeFileLimit = 256;

        /// <summary>
        /// Follows includes depth-first from current; every file joins once, in preorder. A cycle,
        /// or a step past the depth or file budget, is reported and not followed.
        /// </summary>
        public static CompileUnit buildCompileUnit(FSharpList<ShaderSnapshot> snapshots, ShaderSnapshot current)
        {
            // units grows in preorder and seen holds the canonical path of every file already
            // joined. stack is the current include chain, used to detect cycles.
            var units = new List<ShaderSnapshot>();
            var seen = new HashSet<string>(StringComparer.Ordinal);
            var stack = new List<ShaderSnapshot>();
            var problems = new List<IncludeProblem>();
            void visit(ShaderSnapshot unit)
            {
                // current joins without being looked up among the snapshots, so it need not be in
                // the list; it is marked seen and stacked like any other file.
                units.Add(unit);
                seen.Add(unit.canonicalPath);
                stack.Add(unit);
                // Forces the lazy parse of every file reached.
                foreach (var entry in extractIncludes(unit))
                {
                    // Each include is matched against the loaded snapshots by its raw text.
                    var resolution = resolveInclude(snapshots, unit, entry.rawValue);
                    if (resolution is not IncludeResolution.Resolved resolved)
                    {
                        problems.Add(new IncludeProblem.MissingInclude(unit.FilePath, entry.rawValue, entry.startOffset, entry.Length));
                        continue;
                    }
                    var candidates = resolved._candidates;
                    // An ambiguous include is reported but not dropped; its first candidate, in
                    // snapshot order, is still followed below.
                    if (candidates.Length > 1)
                    {
                        problems.Add(new IncludeProblem.AmbiguousInclude(unit.FilePath, entry.rawValue, entry.startOffset, entry.Length,
                            ListModule.OfSeq(candidates.Select(c => c.FilePath))));
                    }
                    var target = candidates.Head;
                    var targetPath = target.canonicalPath;
                    // A target already on the chain closes a cycle. If a includes b and b includes
                    // a, the stack is [a, b], a sits at index 0, and the cycle reads a, b, a.
                    var onStack = stack.FindIndex(s => s.canonicalPath == targetPath);
                    if (onStack >= 0)
                    {
                        var cycle = stack.Skip(onStack).Select(s => s.FilePath).Append(target.FilePath);
                        problems.Add(new IncludeProblem.CyclicInclude(unit.FilePath, entry.startOffset, entry.Length, ListModule.OfSeq(cycle)));
                    }
                    else if (!seen.Contains(targetPath))
                    {
                        // Reaching this point means the file has not joined yet; a file that
                        // already joined through another branch is skipped without any report.
                        if (stack.Count > includeDepthLimit)
                            problems.Add(new IncludeProblem.IncludeBudgetExceeded(unit.FilePath, entry.rawValue, entry.startOffset, entry.Length, "depth", includeDepthLimit));
                        else if (units.Count >= includeFileLimit)
                            problems.Add(new IncludeProblem.IncludeBudgetExceeded(unit.FilePath, entry.rawValue, entry.startOffset, entry.Length, "file", includeFileLimit));
                        else
                            visit(target);
                    }
                }
                // Popping after all includes keeps the stack equal to the chain from current to
                // the file being read.
                stack.RemoveAt(stack.Count - 1);
            }
            visit(current);
            return new CompileUnit(ListModule.OfSeq(units), ListModule.OfSeq(problems));
        }
    }
}
