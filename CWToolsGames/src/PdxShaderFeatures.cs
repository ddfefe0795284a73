/*
 * Provides editor features for game shader files: document symbols, include links, diagnostics,
 * folding and selection ranges, indentation rules, and HLSL type and intrinsic signatures.
 * loadVanillaFxSources reads the game's FX files once into shared static state. collectSnapshots
 * then merges those vanilla sources with the workspace resources and the open document's editor
 * text into one ordered snapshot list. Validation and snapshotView build a compile unit from that
 * list. Until a load has run, the vanilla list is empty and no vanilla snapshots take part. Disk
 * reads of workspace files go through one process-wide text cache, keyed by path and checked
 * against write time and length.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using CWTools.Common;
using CWTools.Utilities;
using Microsoft.FSharp.Collections;
using Microsoft.FSharp.Core;
using Position = CWTools.Utilities.Position;

namespace CWTools.Games;

public static partial class PdxShaderFeatures
{
    /// <summary>
    /// Exposes the path predicate from PdxShaderPaths as an F# function, for callers that test
    /// whether a path is a shader file.
    /// </summary>
    public static FSharpFunc<string, bool> isShaderFile
    {
        get { return PdxShaderPaths.isShaderFile; }
    }

    /// <summary>
    /// Shared by every call in the process. It starts empty, is replaced whole by
    /// loadVanillaFxSources, and is read by collectSnapshots on each request.
    /// </summary>
    internal static FSharpList<ShaderSource> vanillaFxSources { get; set; } = FSharpList<ShaderSource>.Empty;

    /// <summary>
    /// Scans gfx/FX and gfx under the game path, reads each file found, and publishes the result
    /// both here and to PdxShaderRuntime. No exception escapes. An unreadable file is counted and
    /// skipped; a failure during the scan is logged and leaves the previous sources in place.
    /// </summary>
    public static void loadVanillaFxSources(string vanillaPath)
    {
        try
        {
            // If scanning gfx also reaches gfx/FX, the same path can come from both roots.
            // Distinct on the next line keeps one copy of each identical path string.
            var roots = new[] { Path.Combine(vanillaPath, "gfx", "FX"), Path.Combine(vanillaPath, "gfx") };
            var files = roots.SelectMany(root => PdxShaderFiles.scanShaderRoot(root)).Distinct().ToArray();
            int failed = 0;
            var sources = new List<ShaderSource>();
            foreach (var filePath in files)
            {
                try
                {
                    sources.Add(new ShaderSource(filePath, File.ReadAllText(filePath)));
                }
                catch (Exception)
                {
                    // A per-file failure only counts toward the warning below, so one locked file
                    // doesn't lose all the others.
                    failed++;
                }
            }
            vanillaFxSources = ListModule.OfSeq(sources);
            // The runtime receives the same paths and contents, copied into its own ScriptSource
            // type.
            PdxShaderRuntime.setVanillaShaderSources(
                ListModule.OfSeq(vanillaFxSources.Select(s => new PdxShaderRuntime.ScriptSource(s.path, s.content))));
            if (failed > 0)
            {
                Utils.logWarning.Invoke($"PdxShaderFeatures: failed to read {failed} of {files.Length} vanilla FX files under {vanillaPath}");
            }
        }
        catch (Exception ex)
        {
            Utils.logWarning.Invoke($"PdxShaderFeatures: failed to scan vanilla FX files under {vanillaPath}: {ex.Message}");
        }
    }

    /// <summary>
    /// Returns what the last load that finished its scan stored, or the empty list before any load.
    /// </summary>
    public static FSharpList<ShaderSource> vanillaShaderSources()
    {
        return vanillaFxSources;
    }

    /// <summary>
    /// Takes the segment after the last slash of either kind, so "gfx\FX\a.fxh" and "gfx/FX/a.fxh"
    /// both give "a.fxh". A path with no separator comes back whole.
    /// </summary>
    internal static string fileName(string path)
    {
        var normalized = path.Replace('\\', '/');
        var idx = normalized.LastIndexOf('/');
        if (idx >= 0)
        {
            return normalized.Substring(idx + 1);
        }
        return normalized;
    }

    /// <summary>
    /// Maps a file path to (last write time UTC, length, text). An entry is reused only while both
    /// the time and the length still match the file on disk.
    /// </summary>
    internal static ConcurrentDictionary<string, (DateTime, long, string)> fileTextCache { get; } = new();

    /// <summary>
    /// Once the cache grows past this count, it is dropped whole rather than trimmed.
    /// </summary>
    internal static int fileTextCacheLimit => 2048;

    /// <summary>
    /// Returns None (null, in F# option interop) for a missing or unreadable file. Otherwise it
    /// returns the file's text, served from the cache while the file is unchanged.
    /// </summary>
    internal static FSharpOption<string> readShaderFileText(string filepath)
    {
        var info = new FileInfo(filepath);
        if (!info.Exists)
        {
            // Removes the entry, so a deleted file doesn't keep its text in the cache.
            fileTextCache.TryRemove(filepath, out _);
            return null;
        }
        if (fileTextCache.TryGetValue(filepath, out var cached))
        {
            var (writeTime, len, cachedText) = cached;
            // An edit that keeps the same write time is still caught if it changes the length.
            if (writeTime == info.LastWriteTimeUtc && len == info.Length)
            {
                return FSharpOption<string>.Some(cachedText);
            }
        }
        // Clears only when the count exceeds 2048, so with one caller the cache peaks at 2049
        // entries; the next miss then starts again from empty.
        if (fileTextCache.Count > fileTextCacheLimit)
        {
            fileTextCache.Clear();
        }
        string text;
        try
        {
            text = File.ReadAllText(filepath);
        }
        catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
        {
            // A locked or just deleted file is skipped like a missing one, so it fails no request.
            return null;
        }
        // Stores the FileInfo values taken before the read. If the file changed in between, the
        // next call sees a mismatch and reads it again.
        fileTextCache[filepath] = (info.LastWriteTimeUtc, info.Length, text);
        return FSharpOption<string>.Some(text);
    }

    /// <summary>
    /// Builds the ordered snapshot list for the open document and returns it together with the
    /// document's own snapshot. The order is: every other readable workspace resource in resource
    /// order, then resources whose file names those include, then the current document, then
    /// vanilla FX files. The open document is never read from disk; its editor text stands in.
    /// </summary>
    internal static Tuple<FSharpList<PdxShaderProject.ShaderSnapshot>, PdxShaderProject.ShaderSnapshot> collectSnapshots(IEnumerable<Resource> resources, string filepath, string filetext)
    {
        var resourceList = ListModule.OfSeq(resources);
        var normalizedPath = PdxShaderProject.canonicalizePath(filepath);

        // The list is built with Cons, so it ends up reversed; the Reverse in the final Append
        // restores resource order.
        var linked = FSharpList<PdxShaderProject.ShaderSnapshot>.Empty;
        FSharpOption<string> origin = null;
        // Every workspace resource other than the open document becomes a RuntimeInclude snapshot,
        // with its canonical path as both file path and logical path.
        foreach (var resource in resourceList)
        {
            var path = PdxShaderProject.canonicalizePath(resource.filepath);
            if (string.Equals(path, normalizedPath, StringComparison.OrdinalIgnoreCase))
            {
                // Only the first resource matching the open document supplies its logical path;
                // later matches are skipped as well.
                if (origin == null)
                {
                    origin = FSharpOption<string>.Some(resource.logicalpath);
                }
                continue;
            }
            // Resources that vanished or can't be read are left out without any error.
            var content = readShaderFileText(resource.filepath);
            if (content == null)
            {
                continue;
            }
            var snapshot = PdxShaderProject.createSnapshot(PdxShaderProject.ShaderOrigin.RuntimeInclude, path, path, content.Value);
            linked = FSharpList<PdxShaderProject.ShaderSnapshot>.Cons(snapshot, linked);
        }

        // Builds the file names included by any linked snapshot, compared case-sensitively. Each
        // name comes from the resolved logical path, else the resolved path, else the raw include
        // text. For example, an include resolved to "gfx/FX/common.fxh" contributes "common.fxh".
        var includeNames = new HashSet<string>(
            linked
                .SelectMany(snapshot => PdxShaderProject.extractIncludes(snapshot))
                .Select(entry => fileName(entry.resolvedLogicalPath?.Value ?? entry.resolvedPath?.Value ?? entry.rawValue)),
            StringComparer.Ordinal);

        var fromWorkspace = new List<PdxShaderProject.ShaderSnapshot>();
        // A second pass over the same resources keeps those whose file name some linked snapshot
        // includes. It places them just before the current document in the result.
        foreach (var r in resourceList)
        {
            var path = PdxShaderProject.canonicalizePath(r.filepath);
            var name = fileName(path);
            // The open document is skipped here too, since its editor text stands in for the saved file.
            if (includeNames.Contains(name) && !string.Equals(path, normalizedPath, StringComparison.OrdinalIgnoreCase))
            {
                // Read through the text cache like the loop above, so a missing or locked file is skipped.
                var content = readShaderFileText(r.filepath);
                if (content != null)
                {
                    fromWorkspace.Add(PdxShaderProject.createSnapshot(PdxShaderProject.ShaderOrigin.RuntimeInclude, path, path, content.Value));
                }
            }
        }

        var fromVanilla = new List<PdxShaderProject.ShaderSnapshot>();
        // Adds every vanilla source except one at the open document's path. These come from the
        // list loaded earlier, not from disk, so they hold the files' text as it was at load time.
        foreach (var source in vanillaFxSources)
        {
            var path = PdxShaderProject.canonicalizePath(source.path);
            if (!string.Equals(path, normalizedPath, StringComparison.OrdinalIgnoreCase))
            {
                fromVanilla.Add(PdxShaderProject.createSnapshot(PdxShaderProject.ShaderOrigin.RuntimeInclude, path, path, source.content));
            }
        }

        // DefaultArg takes the logical path found above, or the raw file path if no resource
        // matched. Unlike the other snapshots, this one keeps the file path as passed, without
        // canonicalizing it.
        var current = PdxShaderProject.createSnapshot(PdxShaderProject.ShaderOrigin.CurrentDocument, filepath, Operators.DefaultArg(origin, filepath), filetext);
        // Concatenates the linked snapshots (back in resource order), fromWorkspace, the current
        // snapshot, and then the vanilla snapshots.
        var all = ListModule.Append(
            ListModule.Reverse(linked),
            ListModule.Append(
                ListModule.OfSeq(fromWorkspace),
                FSharpList<PdxShaderProject.ShaderSnapshot>.Cons(current, ListModule.OfSeq(fromVanilla))));
        return Tuple.Create(all, current);
    }

    /// <summary>
    /// Builds the set of file names of the snapshots' logical paths, so duplicate names collapse.
    /// Unlike fileName, Path.GetFileName follows the platform's separator rules.
    /// </summary>
    internal static FSharpSet<string> snapshotIncludeNames(FSharpList<PdxShaderProject.ShaderSnapshot> snapshots)
    {
        var names = ListModule.OfSeq(snapshots.Select(s => Path.GetFileName(s.logicalPath)));
        return new FSharpSet<string>(names);
    }

    /// <summary>
    /// Converts two character offsets in text into a range through posFromOffset.
    /// </summary>
    internal static Position.range rangeBetweenOffsets(string filepath, string text, int startOffset, int endOffset)
    {
        return Position.mkRange(filepath, PdxShaderProject.posFromOffset(text, startOffset), PdxShaderProject.posFromOffset(text, endOffset));
    }

    /// <summary>
    /// A zero or negative length still gives a one-character range: offset 10 with length 0 spans
    /// offsets 10 to 11.
    /// </summary>
    internal static Position.range rangeFromOffset(string filepath, string text, int offset, int length)
    {
        var endOffset = offset + Math.Max(1, length);
        return Position.mkRange(filepath, PdxShaderProject.posFromOffset(text, offset), PdxShaderProject.posFromOffset(text, endOffset));
    }

    /// <summary>
    /// Lists only the direct children of the parsed root: file directives, preprocessor lines and
    /// block headers, tagged "file", "preprocessor" and "block". Nested nodes are not visited. The
    /// result is sorted by start line, then by start column.
    /// </summary>
    public static FSharpList<ShaderDocumentSymbol> documentSymbols(string filepath, string filetext)
    {
        var tree = PdxShaderSyntax.parse(filepath, filetext);
        var symbols = new List<ShaderDocumentSymbol>();
        foreach (var node in tree.root.children)
        {
            if (node is PdxShaderSyntax.ShaderSyntaxNode.FileDirective fileDirective)
            {
                var d = fileDirective.Item;
                symbols.Add(new ShaderDocumentSymbol(
                    d.kind.ToString(),
                    FSharpOption<string>.Some(d.value),
                    "file",
                    rangeBetweenOffsets(filepath, filetext, d.startOffset, d.endOffset)));
            }
            else if (node is PdxShaderSyntax.ShaderSyntaxNode.Preprocessor preprocessor)
            {
                var p = preprocessor.Item;
                // The preprocessor kind's name gets a leading '#', and its value, which may be
                // None, becomes the detail.
                symbols.Add(new ShaderDocumentSymbol(
                    "#" + p.kind.ToString(),
                    p.value,
                    "preprocessor",
                    rangeBetweenOffsets(filepath, filetext, p.startOffset, p.endOffset)));
            }
            else if (node is PdxShaderSyntax.ShaderSyntaxNode.BlockHeader blockHeader)
            {
                var h = blockHeader.Item;
                // A block header's name, when present, follows its keyword after one space;
                // otherwise the keyword stands alone.
                symbols.Add(new ShaderDocumentSymbol(
                    h.keyword + (h.name != null ? " " + h.name.Value : ""),
                    null,
                    "block",
                    rangeBetweenOffsets(filepath, filetext, h.startOffset, h.endOffset)));
            }
        }
        return ListModule.OfSeq(symbols.OrderBy(s => (s.range.Start.Line, s.range.Start.Column)));
    }

    /// <summary>
    /// Uses collectSnapshots only for the current snapshot, whose include entries become links. An
    /// include with neither a resolved path nor a resolved logical path yields no link.
    /// </summary>
    public static FSharpList<ShaderDocumentLink> documentLinks(IEnumerable<Resource> resources, string filepath, string filetext)
    {
        var collected = collectSnapshots(resources, filepath, filetext);
        var current = collected.Item2;
        var links = new List<ShaderDocumentLink>();
        foreach (var entry in PdxShaderProject.extractIncludes(current))
        {
            // The resolved file path takes priority over the resolved logical path.
            var target = entry.resolvedPath ?? entry.resolvedLogicalPath;
            if (target == null)
            {
                continue;
            }
            // A string that parses as an absolute URI, such as a rooted file path, is replaced by
            // its URI form. Anything else is passed on unchanged.
            var targetUri = Uri.TryCreate(target.Value, UriKind.Absolute, out var uri) ? uri.AbsoluteUri : target.Value;
            // Apostrophes in the target are percent-encoded as %27, and the raw include text
            // becomes the tooltip.
            links.Add(new ShaderDocumentLink(
                rangeBetweenOffsets(filepath, filetext, entry.startOffset, entry.endOffset),
                targetUri.Replace("'", "%27", StringComparison.Ordinal),
                entry.rawValue));
        }
        return ListModule.OfSeq(links);
    }

    /// <summary>
    /// Wraps a message and a character span into a CWFX004 warning. Both the range and the reported
    /// length are at least one character.
    /// </summary>
    internal static CWError includeProblemError(string filepath, string filetext, string message, int start, int length)
    {
        return new CWError("CWFX004", Severity.Warning, rangeFromOffset(filepath, filetext, start, length), Math.Max(1, length), message, null, null);
    }

    /// <summary>
    /// Gathers one snapshot's syntax, preprocessor and HLSL index diagnostics, in that order. All
    /// become CWFX004 warnings against the snapshot's own path and text.
    /// </summary>
    internal static FSharpList<CWError> frontendErrors(PdxShaderProject.ShaderSnapshot snapshot)
    {
        var semantic = PdxShaderProject.semanticSnapshot(snapshot);
        var syntaxErrors = ListModule.OfSeq(
            semantic.syntax.diagnostics.Select(d => includeProblemError(snapshot.FilePath, snapshot.Text, d.Message, d.Span.Start, d.Span.Length)));
        var preprocessorErrors = ListModule.OfSeq(
            semantic.preprocessor.diagnostics.Select(d => includeProblemError(snapshot.FilePath, snapshot.Text, d.Message, d.Span.Start, d.Span.Length)));
        var hlslErrors = ListModule.OfSeq(
            semantic.HlslIndex.diagnostics.Select(d => includeProblemError(snapshot.FilePath, snapshot.Text, d.Message, d.Span.Start, d.Span.Length)));
        return ListModule.Append(syntaxErrors, ListModule.Append(preprocessorErrors, hlslErrors));
    }

    /// <summary>
    /// Validates the open document. It builds the compile unit from collectSnapshots and resolves
    /// every reference against the unit's declarations. It then reports, in order, the document's
    /// frontend diagnostics, unresolved references in this file, include problems without a cycle,
    /// and include cycles that pass through this file.
    /// </summary>
    internal static FSharpList<CWError> validateFromResourcesV2(IEnumerable<Resource> resources, string filepath, string filetext)
    {
        var collected = collectSnapshots(resources, filepath, filetext);
        var snapshots = collected.Item1;
        var current = collected.Item2;
        var workspace = PdxShaderProject.buildCompileUnit(snapshots, current);
        // Declarations and references are pooled across all units, so a reference can resolve to a
        // declaration in any included or vanilla file.
        var declarations = ListModule.OfSeq(workspace.units.SelectMany(snapshot => snapshot.runtime.declarations));
        var references = ListModule.OfSeq(workspace.units.SelectMany(snapshot => snapshot.runtime.references));
        var resolved = PdxShaderRuntime.resolveSemanticReferences(workspace.units, declarations, references);
        var normalizedPath = PdxShaderProject.canonicalizePath(filepath);

        var referenceErrors = new List<CWError>();
        // Keeps references that are enabled, lie in the open file by canonical path, and resolved
        // to no symbol.
        foreach (var reference in resolved
                     .Where(reference => reference.enabled && string.Equals(PdxShaderProject.canonicalizePath(reference.packedNode.filepath), normalizedPath, StringComparison.OrdinalIgnoreCase))
                     .Where(reference => reference.symbol == null))
        {
            // Only identifier tokens that carry text are reported, as CWFX002; any other
            // unresolved node produces no warning.
            if (reference.packedNode.node is PdxShaderSyntax.ShaderSyntaxNode.Token token
                && token.Item2 != null
                && token.Item2.Value.Equals(PdxShaderSyntax.ShaderTokenKind.Identifier))
            {
                FSharpOption<string> tokenText = reference.packedNode.text;
                if (tokenText != null)
                {
                    referenceErrors.Add(new CWError(
                        "CWFX002"
                        , Severity.Warning
                        , PdxShaderTokenRules.rangeForToken(filepath, filetext, reference.packedNode)
                        , Math.Max(1, tokenText.Value.Length)
                        , "Unknown shader reference: " + tokenText.Value
                        , null
                        , null));
                }
            }
        }

        // Compares canonical paths case-insensitively, like the other path checks in this method.
        Func<string, bool> isCurrentFile = path =>
            string.Equals(PdxShaderProject.canonicalizePath(path), normalizedPath, StringComparison.OrdinalIgnoreCase);

        // Every include problem without a cycle is placed in the open document's path and text, at
        // the problem's own offsets.
        var includeProblemErrors = ListModule.OfSeq(
            workspace.includeProblems
                .Where(problem => problem.cycle == null)
                .Select(problem => includeProblemError(filepath, filetext, problem.message, problem.startOffset, problem.length)));

        // A cycle is kept only if some file on it is the open document; identical cycles are
        // reported once.
        var cycles = ListModule.Distinct(ListModule.OfSeq(
            workspace.includeProblems
                .Where(problem => problem.cycle != null && problem.cycle.Value.Any(isCurrentFile))
                .Select(problem => problem.cycle.Value)));
        // A cycle has no location of its own, so every cycle warning goes on the document's first
        // include. If the document has no include, no cycle is reported.
        var cycleStart = ListModule.TryHead(PdxShaderProject.extractIncludes(current));

        FSharpList<CWError> includeCycleErrors;
        if (!cycles.IsEmpty && cycleStart != null)
        {
            var start = cycleStart.Value;
            // Emits one warning per distinct cycle, joining its files with arrows, as in a.fxh ->
            // b.fxh -> a.fxh.
            includeCycleErrors = ListModule.OfSeq(cycles.Select(cycle => new CWError(
                "CWFX003"
                , Severity.Warning
                , rangeFromOffset(filepath, filetext, start.startOffset, start.endOffset - start.startOffset)
                , Math.Max(1, start.endOffset - start.startOffset)
                , "Circular shader include: " + string.Join(" -> ", cycle)
                , null
                , null)));
        }
        else
        {
            includeCycleErrors = FSharpList<CWError>.Empty;
        }

        return ListModule.Append(
            frontendErrors(current),
            ListModule.Append(ListModule.OfSeq(referenceErrors), ListModule.Append(includeProblemErrors, includeCycleErrors)));
    }

    /// <summary>
    /// Public entry point that simply forwards to validateFromResourcesV2.
    /// </summary>
    public static FSharpList<CWError> validateFromResources(IEnumerable<Resource> resources, string filepath, string filetext)
    {
        return validateFromResourcesV2(resources, filepath, filetext);
    }

    public static FSharpList<CWError> validate<T>(IResourceAPI<T> resources, string filepath, string filetext) where T : ComputedData
    {
        // The null passed to GetResources is F#'s unit value, and the call returns the resource
        // list.
        return validateFromResourcesV2(resources.GetResources.Invoke(null), filepath, filetext);
    }

    internal static int offsetAt(string text, Position.pos pos)
    {
        int line = 1;
        int index = 0;
        while (index < text.Length && line < Position.posLine(pos))
        {
            if (text[index] == '\n')
            {
                line = line + 1;
            }
            index = index + 1;
        }
        return Math.Min(text.Length, index + Math.Max(0, Position.posColumn(pos)));
    }

    /// <summary>
    /// Inclusive at both ends and at least one character wide: start 5 with length 0 contains
    /// offsets 5 and 6.
    /// </summary>
    internal static bool containsOffset(int startOffset, int length, int offset)
    {
        return offset >= startOffset && offset <= startOffset + Math.Max(1, length);
    }

    /// <summary>
    /// Holds a vanilla FX file's path and full text, as loadVanillaFxSources reads them.
    /// </summary>
    public sealed record ShaderSource(string path, string content);

    public sealed record ShaderDocumentSymbol(string name, FSharpOption<string> detail, string kind, Position.range range);

    /// <summary>
    /// The tooltip defaults to null; documentLinks passes the raw include text.
    /// </summary>
    public sealed record ShaderDocumentLink(Position.range range, string target, string tooltip = null);

    public sealed record ShaderSignatureDoc(string text, string url);

    public sealed record ShaderSignatureDefinition(string name, string[] parameters, string result, ShaderSignatureDoc documentation);

    public sealed record ShaderSignature(ShaderSignatureDefinition Definition);

    /// <summary>
    /// name, activeParameter and documentation are F# options, null when absent.
    /// </summary>
    public sealed record ShaderSignatureHelp(
        string label,
        FSharpOption<string> name,
        FSharpOption<int> activeParameter,
        FSharpList<string> parameters,
        FSharpOption<ShaderSignatureDoc> documentation);

    public sealed record ShaderSemanticToken(int start, int length, int tokenType, int tokenModifiers);

    public sealed record ShaderInlayHint(string label, PdxShaderSyntax.TextSpan span, string symbolId);

    public sealed record ShaderRenameTarget(string name, string kind, Position.range range, FSharpList<Position.range> edits);

    internal sealed partial class IncludeDocumentLink
    {
        public string filepath;

        public string filetext;

        /// <summary>
        /// Holds a full snapshot list and the current document's snapshot, the same pair that
        /// collectSnapshots returns.
        /// </summary>
        public FSharpList<PdxShaderProject.ShaderSnapshot> snapshots;

        public PdxShaderProject.ShaderSnapshot current;
    }

    internal sealed partial class ScalarTypeFormat
    {
        /// <summary>
        /// Curried formatting: applies inner to the scalar kind, then wraps the resulting
        /// int-to-string function in ScalarTypeFormatTail, so the text is produced once the int
        /// argument arrives.
        /// </summary>
        public override FSharpFunc<int, string> Invoke(PdxShaderHlsl.ScalarKind value)
        {
            FSharpFunc<int, string> next = inner.Invoke(value);
            return new ScalarTypeFormatTail(next);
        }
    }

    /// <summary>
    /// An F# function object that passes its string argument to inner and returns inner's result
    /// unchanged.
    /// </summary>
    [Serializable]
    internal sealed class ParameterPlaceholderFormatTail : FSharpFunc<string, string>
    {
        public FSharpFunc<string, string> inner;

        internal ParameterPlaceholderFormatTail(FSharpFunc<string, string> inner)
        {
            this.inner = inner;
        }

        public override string Invoke(string value)
        {
            return inner.Invoke(value);
        }
    }

    /// <summary>
    /// The current document's snapshot, and every snapshot of its compile unit paired with its
    /// analysis: what the cross-file lookups search.
    /// </summary>
    internal static Tuple<PdxShaderProject.ShaderSnapshot, FSharpList<Tuple<PdxShaderProject.ShaderSnapshot, PdxShaderProject.ShaderSemanticSnapshot>>> snapshotView(IEnumerable<Resource> resources, string filepath, string filetext)
    {
        // Each unit of the compile unit is paired with its semantic analysis through
        // SnapshotWithSemantics.
        var collected = collectSnapshots(resources, filepath, filetext);
        var unit = PdxShaderProject.buildCompileUnit(collected.Item1, collected.Item2);
        return Tuple.Create(collected.Item2, ListModule.Map(SnapshotWithSemantics.Instance, unit.units));
    }

    internal static bool symbolContainsOffset(PdxShaderHlsl.HlslSymbol symbol, int offset)
    {
        // Delegates to spanContainsOffset with the symbol's own span.
        return spanContainsOffset(offset, symbol.Span);
    }

    internal static bool rangeContainsPos(Position.range range, Position.pos pos, string filepath)
    {
        // True only when the range lies in the same file, by canonical, case-insensitive path, and
        // pos falls inside it.
        return string.Equals(PdxShaderProject.canonicalizePath(range.FileName), PdxShaderProject.canonicalizePath(filepath), StringComparison.OrdinalIgnoreCase)
               && posWithinRange(pos, range);
    }

    internal static string hlslSymbolKindName(PdxShaderHlsl.HlslSymbolKind kind)
    {
        switch (kind)
        {
            case PdxShaderHlsl.HlslSymbolKind.TypeSymbol: return "type";
            case PdxShaderHlsl.HlslSymbolKind.StructSymbol: return "struct";
            case PdxShaderHlsl.HlslSymbolKind.GlobalVariableSymbol: return "global";
            case PdxShaderHlsl.HlslSymbolKind.ResourceSymbol: return "resource";
            case PdxShaderHlsl.HlslSymbolKind.SamplerSymbol: return "sampler";
            case PdxShaderHlsl.HlslSymbolKind.Parameter: return "parameter";
            case PdxShaderHlsl.HlslSymbolKind.FunctionSymbol: return "function";
            case PdxShaderHlsl.HlslSymbolKind.Variable: return "variable";
            case PdxShaderHlsl.HlslSymbolKind.Field: return "field";
            case PdxShaderHlsl.HlslSymbolKind.Texture: return "texture";
            case PdxShaderHlsl.HlslSymbolKind.MacroSymbol: return "macro";
            case PdxShaderHlsl.HlslSymbolKind.VertexShader: return "vertex shader";
            case PdxShaderHlsl.HlslSymbolKind.Shader: return "shader";
            // Any kind not listed above reads as "namespace".
            default: return "namespace";
        }
    }

    /// <summary>
    /// Adds scopeId and every scope that encloses it, so a symbol declared in an outer scope stays
    /// visible from an inner one.
    /// </summary>
    internal static FSharpSet<int> addScopeWithParents(PdxShaderProject.ShaderSemanticSnapshot semantic, FSharpSet<int> acc, int scopeId)
    {
        var result = acc;
        FSharpOption<int> next = FSharpOption<int>.Some(scopeId);
        // Walks parent links from scopeId. It stops at a scope already in the set, which also ends
        // a loop of parents, or at a scope without a parent. An id absent from Scopes is still
        // added, and then the walk stops.
        while (next != null && !result.Contains(next.Value))
        {
            var id = next.Value;
            result = result.Add(id);
            // Each step searches the scope list linearly, so a chain d scopes deep costs d scans.
            var scope = semantic.HlslIndex.Scopes.FirstOrDefault(s => s.Id == id);
            next = scope?.Parent;
        }
        return result;
    }

    /// <summary>
    /// Outside a string the value is inserted with its quotes; inside one, as it is.
    /// </summary>
    internal static CompletionResponse referenceCompletion(bool needsQuotes, string value, string detail)
    {
        // For example, the value foo becomes a snippet labelled foo that inserts "foo" with its
        // quotes, or a plain entry foo inside a string.
        return needsQuotes
            ? CompletionResponse.NewSnippet(value, "\"" + value + "\"", FSharpOption<string>.Some(detail), null, CompletionCategory.Value)
            : CompletionResponse.NewDetailed(value, FSharpOption<string>.Some(detail), null, CompletionCategory.Value);
    }

    /// <summary>
    /// Scalars, their vectors and matrices, and the object types HLSL code declares: what is
    /// coloured and completed as a type, and what gets constructor-style signatures.
    /// </summary>
    internal static FSharpList<string> hlslTypes { get; } = ListModule.OfSeq(
        new[] { "bool", "int", "uint", "half", "float", "double" }
            .SelectMany(s => new[] { s }
                .Concat(Enumerable.Range(2, 3).Select(n => s + n))
                .Concat(Enumerable.Range(1, 4).SelectMany(r => Enumerable.Range(1, 4).Select(c => s + r + "x" + c))))
            .Concat(new[]
            {
                "matrix", "vector", "void", "Texture1D", "Texture2D", "Texture3D", "TextureCube", "Texture2DArray",
                "Texture2DMS", "TextureCubeArray", "RWTexture2D", "Buffer", "StructuredBuffer", "sampler", "sampler2D",
                "sampler3D", "samplerCUBE", "sampler2DShadow", "SamplerState", "SamplerComparisonState"
            }));

    /// <summary>
    /// One constructor per scalar, vector or matrix type: float4 takes x, y, z, w; float3x3 its
    /// three rows. Other types construct nothing.
    /// </summary>
    internal static FSharpList<ShaderSignature> stdTypeSignatures(string type, string label)
    {
        // Finds the scalar name that is either the whole type or followed by a digit, so "float3"
        // matches float and "floatx" matches nothing. Order doesn't matter, since none of the six
        // names is a prefix of another.
        var scalar = new[] { "bool", "int", "uint", "half", "float", "double" }
            .FirstOrDefault(s => type.StartsWith(s, StringComparison.Ordinal) && (type.Length == s.Length || char.IsDigit(type[s.Length])));
        if (scalar == null) return FSharpList<ShaderSignature>.Empty;
        // The shape is "" for a scalar, one digit from 1 to 4 for a vector, or "RxC" for a matrix.
        // For example, "float3" gives x, y, z, and "float3x4" gives row0, row1, row2. "float5"
        // matches no shape and yields nothing.
        var shape = type.Substring(scalar.Length);
        string[] parameters;
        string page;
        if (shape.Length == 0) { parameters = new[] { "x" }; page = "scalar"; }
        else if (shape.Length == 1 && shape[0] >= '1' && shape[0] <= '4') { parameters = new[] { "x", "y", "z", "w" }.Take(shape[0] - '0').ToArray(); page = "vector"; }
        else if (shape.Length == 3 && shape[1] == 'x' && shape[0] >= '1' && shape[0] <= '4') { parameters = Enumerable.Range(0, shape[0] - '0').Select(r => "row" + r).ToArray(); page = "matrix"; }
        else return FSharpList<ShaderSignature>.Empty;
        // The documentation points to the HLSL scalar, vector or matrix page chosen above.
        var doc = new ShaderSignatureDoc("Constructs a " + type + " from " + string.Join(", ", parameters) + ".",
            "https://learn.microsoft.com/windows/win32/direct3dhlsl/dx-graphics-hlsl-" + page);
        // The signature takes the caller's label as its name and the type as its result.
        return ListModule.OfSeq(new[] { new ShaderSignature(new ShaderSignatureDefinition(label, parameters, type, doc)) });
    }

    /// <summary>name, parameters, result, documentation: the intrinsics signature help knows.</summary>
    private static readonly string[][] stdFunctionTable =
    {
        new[] { "mul", "x, y", "matrix", "Multiplies x and y using matrix math." },
        new[] { "dot", "x, y", "float", "Returns the dot product of two vectors." },
        new[] { "cross", "x, y", "float3", "Returns the cross product of two 3D vectors." },
        new[] { "normalize", "x", "T", "Returns x scaled to unit length." },
        new[] { "lerp", "x, y, s", "T", "Linear interpolation: x + s * (y - x)." },
        new[] { "saturate", "x", "T", "Clamps x to the range [0, 1]." },
        new[] { "clamp", "x, min, max", "T", "Clamps x to the range [min, max]." },
        new[] { "pow", "x, y", "T", "Returns x raised to the power y." },
        new[] { "abs", "x", "T", "Returns the absolute value of x." },
        new[] { "min", "x, y", "T", "Returns the smaller of x and y." },
        new[] { "max", "x, y", "T", "Returns the larger of x and y." },
        new[] { "length", "x", "float", "Returns the length of the vector x." },
        new[] { "distance", "x, y", "float", "Returns the distance between two points." },
        new[] { "sqrt", "x", "T", "Returns the square root of x." },
        new[] { "rsqrt", "x", "T", "Returns 1 / sqrt(x)." },
        new[] { "exp", "x", "T", "Returns e raised to the power x." },
        new[] { "exp2", "x", "T", "Returns 2 raised to the power x." },
        new[] { "log", "x", "T", "Returns the natural logarithm of x." },
        new[] { "log2", "x", "T", "Returns the base-2 logarithm of x." },
        new[] { "frac", "x", "T", "Returns the fractional part of x." },
        new[] { "floor", "x", "T", "Returns the largest integer not greater than x." },
        new[] { "ceil", "x", "T", "Returns the smallest integer not less than x." },
        new[] { "round", "x", "T", "Rounds x to the nearest integer." },
        new[] { "step", "y, x", "T", "Returns 1 where x >= y, else 0." },
        new[] { "smoothstep", "min, max, x", "T", "Returns a smooth Hermite interpolation between 0 and 1 for x in [min, max]." },
        new[] { "sin", "x", "T", "Returns the sine of x." },
        new[] { "cos", "x", "T", "Returns the cosine of x." },
        new[] { "tan", "x", "T", "Returns the tangent of x." },
        new[] { "atan2", "y, x", "T", "Returns the arctangent of y / x." },
        new[] { "fmod", "x, y", "T", "Returns the floating-point remainder of x / y." },
        new[] { "sign", "x", "T", "Returns -1, 0 or 1 by the sign of x." },
        new[] { "reflect", "i, n", "T", "Reflects the incident vector i about the normal n." },
        new[] { "refract", "i, n, eta", "T", "Refracts the incident vector i through the normal n with ratio eta." },
        new[] { "ddx", "x", "T", "Returns the partial derivative of x along the screen x axis." },
        new[] { "ddy", "x", "T", "Returns the partial derivative of x along the screen y axis." },
        new[] { "tex2D", "s, t", "float4", "Samples a 2D texture." },
        new[] { "tex2Dlod", "s, t", "float4", "Samples a 2D texture at the mip level in t.w." },
        new[] { "texCUBE", "s, t", "float4", "Samples a cube texture." },
        new[] { "transpose", "x", "matrix", "Returns the transpose of the matrix x." },
        new[] { "any", "x", "bool", "True if any component of x is non-zero." },
        new[] { "all", "x", "bool", "True if every component of x is non-zero." }
    };

    /// <summary>The intrinsics called name, with arity parameters when it is given.</summary>
    internal static FSharpList<ShaderSignature> stdFunctionSignatures(string name, FSharpOption<int> arity)
    {
        // Filters the table by exact, case-sensitive name and splits the parameter column on ", ".
        // When an arity is given, rows with a different parameter count are dropped. Each name has
        // one row, so the list holds at most one entry: lerp with arity 3 gives one signature,
        // with arity 2 none.
        return ListModule.OfSeq(stdFunctionTable
            .Where(row => row[0] == name)
            .Select(row => new ShaderSignatureDefinition(row[0], row[1].Split(", "), row[2],
                new ShaderSignatureDoc(row[3], "https://learn.microsoft.com/windows/win32/direct3dhlsl/dx-graphics-hlsl-" + row[0].ToLowerInvariant())))
            .Where(definition => arity == null || definition.parameters.Length == arity.Value)
            .Select(definition => new ShaderSignature(definition)));
    }

    /// <summary>
    /// Blocks and [[ ]] regions fold; one that fits on a single line has nothing to fold.
    /// </summary>
    internal static FSharpList<Position.range> foldingRangesFromSyntax(string filepath, string filetext, PdxShaderSyntax.ShaderSyntaxNode root)
    {
        // Takes block headers and HLSL regions at any depth, and drops ranges that end on the line
        // where they start.
        return ListModule.OfSeq(
            syntaxNodes(root)
                .Where(node => node is PdxShaderSyntax.ShaderSyntaxNode.BlockHeader || node.Kind == PdxShaderSyntax.ShaderNodeKind.HlslRegion)
                .Select(node => rangeBetweenOffsets(filepath, filetext, node.Span.Start, node.Span.End))
                .Where(range => range.EndLine > range.StartLine));
    }

    /// <summary>The node and everything below it, in document order.</summary>
    internal static IEnumerable<PdxShaderSyntax.ShaderSyntaxNode> syntaxNodes(PdxShaderSyntax.ShaderSyntaxNode node)
    {
        // A recursive pre-order walk that recurses once per level of nesting.
        return new[] { node }.Concat(node.children.SelectMany(syntaxNodes));
    }

    /// <summary>
    /// Innermost first, as an editor widens a selection step by step; a child with its parent's
    /// exact extent adds no step.
    /// </summary>
    internal static FSharpList<Position.range> selectionRangesAt(string filepath, string filetext, int offset, PdxShaderSyntax.ShaderSyntaxNode root)
    {
        // Distinct keeps the first of any repeated spans, and Reverse puts the innermost span
        // first before the spans become ranges.
        return ListModule.OfSeq(
            containingNodePath(offset, root)
                .Select(node => node.Span)
                .Distinct()
                .Reverse()
                .Select(span => rangeBetweenOffsets(filepath, filetext, span.Start, span.End)));
    }

    /// <summary>
    /// The comments' spans: the formatter takes their text as it is and never reads braces in them.
    /// </summary>
    internal static FSharpList<PdxShaderSyntax.TextSpan> tokenSpansOf(PdxShaderSyntax.ShaderSyntaxNode root)
    {
        // Selects line-comment and block-comment tokens at any depth, in document order.
        return ListModule.OfSeq(
            syntaxNodes(root)
                .OfType<PdxShaderSyntax.ShaderSyntaxNode.Token>()
                .Where(token => token.Item2 != null
                                && (token.Item2.Value == PdxShaderSyntax.ShaderTokenKind.LineComment || token.Item2.Value == PdxShaderSyntax.ShaderTokenKind.BlockComment))
                .Select(token => token.Span));
    }

    /// <summary>The line without its comment and without the insides of its strings.</summary>
    internal static string codeOfLine(string line, string leadingComment)
    {
        // An empty marker skips the search, so the line is kept whole.
        var commentAt = leadingComment.Length == 0 ? -1 : line.IndexOf(leadingComment, StringComparison.Ordinal);
        var code = commentAt < 0 ? line : line.Remove(commentAt, leadingComment.Length);
        // Empties each quoted string to "" so braces inside it aren't counted; an unclosed quote
        // empties the rest of the line. For example, x = "{" { becomes x = "" {.
        return System.Text.RegularExpressions.Regex.Replace(code, "\"[^\"]*\"?", "\"\"");
    }

    /// <summary>
    /// A line lowers the level when it starts with a closer or closes more than it opens, so
    /// "B = no }" ends its block as a "}" line would.
    /// </summary>
    internal static bool ShouldDecreaseIndent(string line, string leadingComment)
    {
        // TrimStart lets a closer after indentation still count as leading the line.
        var code = codeOfLine(line, leadingComment).TrimStart();
        return code.StartsWith("}", StringComparison.Ordinal) || code.StartsWith("]]", StringComparison.Ordinal)
               || openersLessClosers(code) < 0;
    }

    /// <summary>
    /// A line opens a level when it opens more than it closes, counting the level already taken
    /// off before the line as one closer undone, so "} else {" opens again.
    /// </summary>
    internal static bool ShouldIncreaseIndent(string line, string leadingComment)
    {
        var code = codeOfLine(line, leadingComment);
        // "} else {" has a balance of 0 but also decreases, so 0 + 1 > 0 opens a level. "B = no }"
        // gives -1 + 1 = 0, so it opens nothing.
        return openersLessClosers(code) + (ShouldDecreaseIndent(line, leadingComment) ? 1 : 0) > 0;
    }

    private static int openersLessClosers(string code)
    {
        // Counts [[ and ]] by how much shorter the text gets with them removed, halved. For
        // example, "[[a]] [[" loses 4 characters for [[, which makes two openers.
        var opens = code.Count(c => c == '{') + (code.Length - code.Replace("[[", "").Length) / 2;
        var closes = code.Count(c => c == '}') + (code.Length - code.Replace("]]", "").Length) / 2;
        return opens - closes;
    }

    /// <summary>
    /// The indentation is the caller's to give, so the line loses its own at both ends; the rest,
    /// comments included, stays as written.
    /// </summary>
    internal static string NormalizeFormattedLine(string line, string leadingComment, bool insertSpaces, int tabSize)
    {
        return line.Trim();
    }

    /// <summary>
    /// The named blocks as (keyword, name, span of the name): a rename edits the name only.
    /// </summary>
    internal static FSharpList<Tuple<string, string, PdxShaderSyntax.TextSpan>> outerDefinitions(PdxShaderProject.ShaderSnapshot snapshot)
    {
        // Keeps block headers that have a name and whose first child is a token, and returns that
        // first child's span with the keyword and the name.
        return ListModule.OfSeq(
            syntaxNodes(PdxShaderProject.semanticSnapshot(snapshot).syntax.root)
                .OfType<PdxShaderSyntax.ShaderSyntaxNode.BlockHeader>()
                .Where(block => block.Item.name != null && block.children.Head is PdxShaderSyntax.ShaderSyntaxNode.Token)
                .Select(block => Tuple.Create(block.Item.keyword, block.Item.name.Value, block.children.Head.Span)));
    }
}
