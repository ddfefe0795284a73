/*
 * Answers editor requests for Paradox shader files: references, signature help, semantic tokens,
 * inlay hints, folding and selection ranges, formatting and rename targets. The requests that need
 * other files (references, signature help, rename) go through snapshotView over the given
 * resources. The rest build a single snapshot of the current document with createSnapshot and then
 * its semantic snapshot. Answers come from that semantic snapshot's HLSL index of symbols and
 * references, or from its syntax tree and token list. Cursor positions are turned into character
 * offsets with offsetAt, and spanContainsOffset counts both ends of a span as inside.
 * renameTargetAt reuses referencesAt to collect the locations to edit.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using Microsoft.FSharp.Collections;
using Microsoft.FSharp.Core;
using static CWTools.Games.PdxShaderHlsl;
using static CWTools.Games.PdxShaderPreprocessor;
using static CWTools.Games.PdxShaderProject;
using static CWTools.Games.PdxShaderRuntime;
using static CWTools.Games.PdxShaderSyntax;

namespace CWTools.Games
{
  public static partial class PdxShaderFeatures
  {
    /// <summary>
    /// Picks one thing under the cursor and returns every declaration, semantic reference and
    /// caller range that shares its name and id, with duplicate ranges removed and the rest sorted
    /// by file and start position. The pick is tried in this order: an HLSL symbol, an HLSL
    /// reference, a declaration in this file, then a resolved semantic reference.
    /// </summary>
    [global::Microsoft.FSharp.Core.CompilationArgumentCounts(new int[] {
    1, 
    1, 
    1, 
    1})]
    public static FSharpList<global::CWTools.Utilities.Position.range> referencesAt(global::System.Collections.Generic.IEnumerable<Resource> resources, global::CWTools.Utilities.Position.pos pos, string filepath, string filetext)
    {
      // snapshotView yields a pair: Item1 is the current document's snapshot, and Item2 is a list
      // of snapshot and semantic-snapshot pairs used for lookups across the project.
      var snapshotData = snapshotView(resources, filepath, filetext);
      var snapshots = snapshotData.Item2;
      var current = snapshotData.Item1;
      // HLSL index spans are compared by character offset, while declarations and semantic
      // references are matched by pos and filepath through rangeContainsPos.
      var offset = offsetAt(filetext, pos);
      var semantic = PdxShaderProject.semanticSnapshot(current);
      var allDeclarations = ListModule.Collect(FuncConvert.FromFunc<Tuple<ShaderSnapshot, ShaderSemanticSnapshot>, FSharpList<ShaderDeclaration>>(snapshot => snapshot.Item2.declarations), snapshots);
      var allSnapshots = ListModule.Map(FuncConvert.FromFunc<Tuple<ShaderSnapshot, ShaderSemanticSnapshot>, ShaderSnapshot>(snapshot => snapshot.Item1), snapshots);
      // Semantic references from every snapshot are resolved against every declaration; each
      // result carries TargetIds, which are later matched against the selected id set.
      var traceReferences = PdxShaderRuntime.resolveSemanticReferences(allSnapshots, allDeclarations, ListModule.Collect(FuncConvert.FromFunc<Tuple<ShaderSnapshot, ShaderSemanticSnapshot>, FSharpList<ShaderSemanticReference>>(pair => pair.Item2.references), snapshots));
      // TryFind returns the first symbol whose span holds the offset, so when spans overlap the
      // index order decides.
      var selected = ListModule.TryFind(FuncConvert.FromFunc<HlslSymbol, bool>(symbol => symbolContainsOffset(symbol, offset)), semantic.HlslIndex.Symbols);
      // A symbol under the cursor narrows the search to that symbol's own Id.
      var symbolSelection = selected != null ? FSharpOption<Tuple<string, FSharpSet<string>>>.Some(Tuple.Create(selected.Value.Name, SetModule.Singleton(selected.Value.Id))) : null;
      var reference = ListModule.TryFind(FuncConvert.FromFunc<HlslReference, bool>(referenceObj => spanContainsOffset(offset, referenceObj.Span)), semantic.HlslIndex.References);
      // A symbol wins over a reference. A reference carries all of its CandidateIds, so every
      // declaration it might bind to is searched.
      var referenceSelection = symbolSelection != null
        ? symbolSelection
        : reference != null ? FSharpOption<Tuple<string, FSharpSet<string>>>.Some(Tuple.Create(reference.Value.Name, new FSharpSet<string>(reference.Value.CandidateIds))) : null;
      var declarationObj = ListModule.TryFind(FuncConvert.FromFunc<ShaderDeclaration, bool>(declaration => rangeContainsPos(declaration.Range, pos, filepath)), allDeclarations);
      var declarationSelection = declarationObj != null ? FSharpOption<Tuple<string, FSharpSet<string>>>.Some(Tuple.Create(declarationObj.Value.Name, SetModule.Singleton(declarationObj.Value.Id))) : null;
      var semanticReferenceObj = ListModule.TryFind(FuncConvert.FromFunc<ShaderSemanticReference, bool>(referenceObj => rangeContainsPos(referenceObj.Range, pos, filepath)), traceReferences);
      var semanticReferenceSelection = semanticReferenceObj != null ? FSharpOption<Tuple<string, FSharpSet<string>>>.Some(Tuple.Create(semanticReferenceObj.Value.Name, new FSharpSet<string>(semanticReferenceObj.Value.TargetIds))) : null;
      // Together with the next line this sets the priority: symbol or HLSL reference, then
      // declaration, then semantic reference.
      var seed = referenceSelection != null ? referenceSelection : declarationSelection;
      var selection = seed != null ? seed : semanticReferenceSelection;
      FSharpList<global::CWTools.Utilities.Position.range> result;
      // With nothing under the cursor the result is empty, and sorting an empty list leaves it
      // empty.
      if (selection == null)
      {
        result = ListModule.Empty<global::CWTools.Utilities.Position.range>();
      }
      else
      {
        var name = selection.Value.Item1;
        var names = selection.Value.Item2;
        // A declaration counts only when both its name and its Id match the selection.
        var declarationRanges = ListModule.Map(
          FuncConvert.FromFunc<ShaderDeclaration, global::CWTools.Utilities.Position.range>(declaration => declaration.Range),
          ListModule.Filter(FuncConvert.FromFunc<ShaderDeclaration, bool>(declaration => declaration.Name == name && names.Contains(declaration.Id)), allDeclarations));
        // A semantic reference counts when its name matches and any one of its TargetIds is in the
        // selected set.
        var referenceRanges = ListModule.Map(
          FuncConvert.FromFunc<ShaderSemanticReference, global::CWTools.Utilities.Position.range>(semanticReference => semanticReference.Range),
          ListModule.Filter(FuncConvert.FromFunc<ShaderSemanticReference, bool>(semanticReference => semanticReference.Name == name && semanticReference.TargetIds.Any(names.Contains)), traceReferences));
        // Callers are added only if some declaration has a selected Id. They come from a runtime
        // model built from the resources plus the current path and text, and callersOf is given
        // the name alone.
        var callerRanges = ListModule.Filter(FuncConvert.FromFunc<ShaderDeclaration, bool>(declaration => names.Contains(declaration.Id)), allDeclarations).IsEmpty
          ? ListModule.Empty<global::CWTools.Utilities.Position.range>()
          : ListModule.Map(
              FuncConvert.FromFunc<ShaderCallEvidence, global::CWTools.Utilities.Position.range>(evidence => evidence.range),
              PdxShaderRuntime.callersOf(
                PdxShaderRuntime.buildModel(null, resources, FSharpList<Tuple<string, string>>.Cons(Tuple.Create(filepath, filetext), FSharpList<Tuple<string, string>>.Empty)),
                name));
        result = ListModule.Append(declarationRanges, ListModule.Append(referenceRanges, callerRanges));
      }

      // DistinctBy keys on all five range parts, so two ranges that start at the same place but
      // end differently are both kept. Ordering then uses file name, start line and start column
      // only.
      return ListModule.SortBy(
        FuncConvert.FromFunc<global::CWTools.Utilities.Position.range, Tuple<string, int, int>>(range => Tuple.Create(range.FileName, range.StartLine, range.StartColumn)),
        ListModule.DistinctBy(
          FuncConvert.FromFunc<global::CWTools.Utilities.Position.range, Tuple<string, int, int, int, int>>(range => Tuple.Create(range.FileName, range.StartLine, range.StartColumn, range.EndLine, range.EndColumn)),
          result));
    }

    /// <summary>
    /// A name listed in hlslTypes gets type signatures from stdTypeSignatures with the name passed
    /// twice; any other name is looked up as a standard function with a null second argument.
    /// </summary>
    internal static FSharpList<ShaderSignature> builtInSignatures(string name)
    {
      return ListModule.Exists(FuncConvert.FromFunc<string, bool>(candidate => candidate == name), PdxShaderFeatures.hlslTypes) ? stdTypeSignatures(name, name) : stdFunctionSignatures(name, null);
    }

    /// <summary>
    /// Returns signature help only when the requested file is among the snapshots, and returns null
    /// otherwise. It handles calls whose CallSpan holds the cursor, sorted by call start from last
    /// to first, so in nested calls such as max(a, min(b, c)) with the cursor inside min, min is
    /// tried first. For each call it uses the first built-in signature with the same name and at
    /// least as many parameters as written arguments.
    /// </summary>
    [global::Microsoft.FSharp.Core.CompilationArgumentCounts(new int[] {
    1, 
    1, 
    1, 
    1})]
    public static FSharpOption<ShaderSignatureHelp> signatureHelpAt(global::System.Collections.Generic.IEnumerable<Resource> resources, global::CWTools.Utilities.Position.pos pos, string filepath, string filetext)
    {
      var snapshotData = snapshotView(resources, filepath, filetext);
      var snapshots = snapshotData.Item2;
      var offset = offsetAt(filetext, pos);
      var maybeSnapshot = ListModule.TryFind(FuncConvert.FromFunc<Tuple<ShaderSnapshot, ShaderSemanticSnapshot>, bool>(candidate => candidate.Item1.FilePath == filepath), snapshots);
      if (maybeSnapshot == null)
      {
        return null;
      }

      var snapshot = maybeSnapshot.Value;
      var semantic = snapshot.Item2;
      // The label is name(params) : result. The active parameter counts the arguments that end
      // before the cursor and have a comma between their end and the cursor, clamped to
      // 0..parameters-1. For lerp(a, b, | both a and b count, which gives index 2.
      return ListModule.TryPick(
        FuncConvert.FromFunc<HlslReference, FSharpOption<ShaderSignatureHelp>>(reference => ListModule.TryPick(
          FuncConvert.FromFunc<ShaderSignature, FSharpOption<ShaderSignatureHelp>>(signature =>
            signature.Definition.name == reference.Name && signature.Definition.parameters.Length >= reference.Arguments.Length
              ? FSharpOption<ShaderSignatureHelp>.Some(new ShaderSignatureHelp(
                  signature.Definition.name + "(" + string.Join(", ", signature.Definition.parameters) + ") : " + signature.Definition.result,
                  FSharpOption<string>.Some(reference.Name),
                  FSharpOption<int>.Some(Math.Max(0, Math.Min(ListModule.Filter(FuncConvert.FromFunc<TextSpan, bool>(argument => argument.End < offset && filetext.IndexOf(',', argument.End, offset - argument.End) >= 0), reference.Arguments).Length, signature.Definition.parameters.Length - 1))),
                  ListModule.OfArray(signature.Definition.parameters),
                  FSharpOption<ShaderSignatureDoc>.Some(new ShaderSignatureDoc(signature.Definition.documentation.text, signature.Definition.documentation.url))))
              : null),
          builtInSignatures(reference.Name))),
        ListModule.SortWith(
          FuncConvert.FromFunc<HlslReference, HlslReference, int>((left, right) => right.CallSpan.Start.CompareTo(left.CallSpan.Start)),
          ListModule.Filter(FuncConvert.FromFunc<HlslReference, bool>(reference => spanContainsOffset(offset, reference.CallSpan)), semantic.HlslIndex.References)));
    }

    /// <summary>
    /// Classifies each token of the current document alone and emits its start offset, length,
    /// token type index and modifier bit mask. Tokens that get no classification are dropped.
    /// </summary>
    [global::Microsoft.FSharp.Core.CompilationArgumentCounts(new int[] {
    1, 
    1})]
    public static FSharpList<ShaderSemanticToken> semanticTokens(string filepath, string filetext)
    {
      var snapshot = PdxShaderProject.createSnapshot(ShaderOrigin.CurrentDocument, filepath, filepath, filetext);
      var semantic = PdxShaderProject.semanticSnapshot(snapshot);
      // Symbols are keyed by span start and length, and the first symbol seen for a span is kept,
      // so later duplicates never replace it.
      var symbolMap = new Dictionary<(int, int), HlslSymbol>();
      foreach (var symbol in semantic.HlslIndex.Symbols)
      {
        var key = (symbol.Span.Start, symbol.Span.Length);
        if (!symbolMap.ContainsKey(key))
        {
          symbolMap[key] = symbol;
        }
      }

      // ListModule.Find throws when no variant is named PDX_OPENGL. This variant's Defines mark
      // identifiers that are platform macros.
      var platformVariant = ListModule.Find(FuncConvert.FromFunc<PlatformVariant, bool>(variant => variant.Name == "PDX_OPENGL"), PdxShaderPreprocessor.defaultPlatformVariants);

      (int, int)? classify(ShaderToken token)
      {
        // The type values are fixed indices, and 8 is never produced here. Modifiers are bit flags
        // combined with |, so builtin | readonly gives 10.
        const int tokenTypeVariable = 0;
        const int tokenTypeFunction = 1;
        const int tokenTypeParameter = 2;
        const int tokenTypeMethod = 3;
        const int tokenTypeType = 4;
        const int tokenTypeProperty = 5;
        const int tokenTypeNamespace = 6;
        const int tokenTypeKeyword = 7;
        const int tokenTypeEnum = 9;
        const int tokenTypeEnumMember = 10;
        const int tokenTypeDecorator = 11;
        const int tokenTypeString = 12;
        const int tokenTypeNumber = 13;
        const int tokenTypeComment = 14;
        const int tokenTypeOperator = 15;
        const int modifierDeclaration = 1;
        const int modifierReadonly = 2;
        const int modifierStatic = 4;
        const int modifierBuiltin = 8;
        const int modifierPreprocessor = 16;
        switch (token.kind)
        {
          // Identifiers are checked first against the index symbols and then against the name sets
          // in a fixed order. A name found in several sets takes the first match.
          case ShaderTokenKind.Identifier:
            if (symbolMap.TryGetValue((token.span.Start, token.span.Length), out var symbol))
            {
              switch (symbol.Kind)
              {
                case HlslSymbolKind.FunctionSymbol:
                  return (tokenTypeFunction, 0);
                case HlslSymbolKind.Parameter:
                  return (tokenTypeParameter, modifierDeclaration);
                case HlslSymbolKind.Variable:
                  return (tokenTypeVariable, 0);
                case HlslSymbolKind.StructSymbol:
                  return (tokenTypeType, 0);
                case HlslSymbolKind.Field:
                  return (tokenTypeProperty, 0);
                case HlslSymbolKind.Texture:
                  return (tokenTypeVariable, modifierStatic);
                case HlslSymbolKind.VertexShader:
                  return (tokenTypeType, modifierStatic);
                case HlslSymbolKind.Shader:
                  return (tokenTypeType, modifierStatic);
                case HlslSymbolKind.Namespace:
                  return (tokenTypeNamespace, 0);
              }
            }

            // Identifiers beginning with semantic., in any letter case, get no token at all, even
            // if a later set would match them.
            if (token.text.StartsWith("semantic.", StringComparison.OrdinalIgnoreCase))
            {
              return null;
            }

            if (PdxShaderFeatures.hlslTypes.Any(hlslType => hlslType == token.text))
            {
              return (tokenTypeType, 0);
            }

            // Macros defined in this document are shown as readonly parameters.
            if (semantic.syntax.macros.Any(macro => macro.Name == token.text))
            {
              return (tokenTypeParameter, modifierReadonly);
            }

            if (PdxShaderConstants.StdPropertyNames.Contains(token.text))
            {
              return (tokenTypeProperty, 0);
            }

            if (platformVariant.Defines.ContainsKey(token.text))
            {
              return (tokenTypeMethod, 0);
            }

            if (PdxShaderConstants.StdOptionValuePreprocs.Contains(token.text))
            {
              return (tokenTypeMethod, modifierBuiltin | modifierReadonly);
            }

            if (PdxShaderConstants.StdNonParameterPreprocs.Contains(token.text))
            {
              return (tokenTypeMethod, modifierReadonly);
            }

            if (PdxShaderConstants.GigTypes.Contains(token.text))
            {
              return (tokenTypeType, modifierStatic);
            }

            if (PdxShaderConstants.BlockNames.Contains(token.text))
            {
              return (tokenTypeEnum, modifierStatic);
            }

            if (PdxShaderConstants.EnumValues.Contains(token.text))
            {
              return (tokenTypeEnumMember, modifierStatic);
            }

            return null;
          // Keywords found in GigTypes are shown as static types, and all other keywords as
          // keywords.
          case ShaderTokenKind.Keyword:
            return PdxShaderConstants.GigTypes.Contains(token.text)
              ? (tokenTypeType, modifierStatic)
              : (tokenTypeKeyword, 0);
          case ShaderTokenKind.Number:
            return (tokenTypeNumber, 0);
          case ShaderTokenKind.String:
            return (tokenTypeString, 0);
          case ShaderTokenKind.LineComment:
          case ShaderTokenKind.BlockComment:
            return (tokenTypeComment, 0);
          // Symbol tokens whose text is an HLSL type name are shown as static types, and all other
          // symbol tokens as operators.
          case ShaderTokenKind.Symbol:
            return PdxShaderFeatures.hlslTypes.Contains(token.text)
              ? (tokenTypeType, modifierStatic)
              : (tokenTypeOperator, 0);
          // Every preprocessor token gets the decorator type with the preprocessor modifier (16).
          case ShaderTokenKind.Preprocessor:
            return (tokenTypeDecorator, modifierPreprocessor);
          default:
            return null;
        }
      }

      // Choose keeps token order, so the output follows the order of the token array.
      return ArrayModule.ToList(
        ArrayModule.Choose(
          FuncConvert.FromFunc<ShaderToken, FSharpOption<ShaderSemanticToken>>(token =>
          {
            var classification = classify(token);
            return classification.HasValue
              ? FSharpOption<ShaderSemanticToken>.Some(new ShaderSemanticToken(token.span.Start, token.span.Length, classification.Value.Item1, classification.Value.Item2))
              : null;
          }),
          semantic.syntax.tokens));
    }

    /// <summary>
    /// Emits one hint for each function, struct, variable or parameter symbol, holding the kind
    /// name, span and id. Symbols of any other kind give no hint.
    /// </summary>
    [global::Microsoft.FSharp.Core.CompilationArgumentCounts(new int[] {
    1, 
    1})]
    public static FSharpList<ShaderInlayHint> inlayHints(string filepath, string filetext)
    {
      var snapshot = PdxShaderProject.createSnapshot(ShaderOrigin.CurrentDocument, filepath, filepath, filetext);
      var semantic = PdxShaderProject.semanticSnapshot(snapshot);
      return ListModule.Choose(FuncConvert.FromFunc<HlslSymbol, FSharpOption<ShaderInlayHint>>(symbol =>
      {
        switch (symbol.Kind)
        {
          case HlslSymbolKind.FunctionSymbol:
          case HlslSymbolKind.StructSymbol:
          case HlslSymbolKind.Variable:
          case HlslSymbolKind.Parameter:
            return FSharpOption<ShaderInlayHint>.Some(new ShaderInlayHint(
              hlslSymbolKindName(symbol.Kind),
              symbol.Span,
              symbol.Id));
          default:
            return null;
        }
      }),
      semantic.HlslIndex.Symbols);
    }

    /// <summary>
    /// Folding ranges come only from the current document's syntax tree.
    /// </summary>
    [global::Microsoft.FSharp.Core.CompilationArgumentCounts(new int[] {
    1, 
    1})]
    public static FSharpList<global::CWTools.Utilities.Position.range> foldingRanges(string filepath, string filetext)
    {
      var snapshot = PdxShaderProject.createSnapshot(ShaderOrigin.CurrentDocument, filepath, filepath, filetext);
      var semantic = PdxShaderProject.semanticSnapshot(snapshot);
      return foldingRangesFromSyntax(filepath, filetext, semantic.syntax.root);
    }

    /// <summary>
    /// Converts the cursor position to an offset and passes it, with the syntax root, to the
    /// overload that takes an offset.
    /// </summary>
    [global::Microsoft.FSharp.Core.CompilationArgumentCounts(new int[] {
    1, 
    1, 
    1})]
    public static FSharpList<global::CWTools.Utilities.Position.range> selectionRangesAt(global::CWTools.Utilities.Position.pos pos, string filepath, string filetext)
    {
      var snapshot = PdxShaderProject.createSnapshot(ShaderOrigin.CurrentDocument, filepath, filepath, filetext);
      var semantic = PdxShaderProject.semanticSnapshot(snapshot);
      var offset = offsetAt(filetext, pos);
      return selectionRangesAt(filepath, filetext, offset, semantic.syntax.root);
    }

    /// <summary>
    /// Re-indents the document line by line, using a running depth and the helper predicates. Each
    /// line is trimmed into its normalized form by NormalizeFormattedLine.
    /// </summary>
    [global::Microsoft.FSharp.Core.CompilationArgumentCounts(new int[] {
    1, 
    1, 
    1, 
    1})]
    public static string formatDocument(bool insertSpaces, int tabSize, string filepath, string filetext)
    {
      var snapshot = PdxShaderProject.createSnapshot(ShaderOrigin.CurrentDocument, filepath, filepath, filetext);
      var semantic = PdxShaderProject.semanticSnapshot(snapshot);
      var tokenSpans = tokenSpansOf(semantic.syntax.root);
      // CRLF is folded to LF before splitting, so each line start offset below is a sum of line
      // lengths plus one for each newline.
      var lines = filetext.Replace("\r\n", "\n").Split('\n');
      var lineOffsets = new List<int>();
      var lineOffset = 0;
      for (var lineIndex = 0; lineIndex < lines.Length; lineIndex++)
      {
        var lineText = lines[lineIndex];
        lineOffsets.Add(lineOffset);
        lineOffset += lineText.Length + 1;
      }

      // The depth is shared by the lambda across lines. MapIndexed visits lines in order, so the
      // depth carries from one line to the next.
      var state = new FSharpRef<int>(0);
      var formatted = ArrayModule.MapIndexed(
        FuncConvert.FromFunc<int, string, string>((index, line) =>
        {
          var lineStart = lineOffsets[index];
          var lineEnd = lineStart + line.Length;
          // Finds the first token span that overlaps the line; the trimmed part of the line it
          // covers is passed to the indent and normalize helpers.
          var firstTokenSpan = ListModule.TryFind(FuncConvert.FromFunc<TextSpan, bool>(span => span.Start < lineEnd && span.End > lineStart), tokenSpans);
          var leadingComment = firstTokenSpan != null
            ? line.Substring(
                Math.Max(firstTokenSpan.Value.Start - lineStart, 0),
                Math.Min(firstTokenSpan.Value.End, lineEnd) - Math.Max(firstTokenSpan.Value.Start, lineStart)).Trim()
            : string.Empty;
          state.Value = ShouldDecreaseIndent(line, leadingComment) ? Math.Max(state.Value - 1, 0) : state.Value;
          var normalized = NormalizeFormattedLine(line, leadingComment, insertSpaces, tabSize);
          // With spaces, tabSize 4 at depth 2 gives 8 spaces; with tabs, depth 2 gives two tabs.
          var indent = insertSpaces ? new string(' ', tabSize * state.Value) : new string('\t', state.Value);
          state.Value = ShouldIncreaseIndent(line, leadingComment) ? state.Value + 1 : state.Value;
          // Lines that normalize to empty get no indentation, so no trailing whitespace is left on
          // them.
          return normalized.Length == 0 ? string.Empty : indent + normalized;
        }),
        lines);
      // The output uses CRLF if the input held any CRLF, and LF otherwise.
      return string.Join(filetext.Contains("\r\n") ? "\r\n" : "\n", formatted);
    }

    /// <summary>
    /// Finds what to rename: an HLSL symbol under the cursor, then an HLSL reference with kind
    /// hlsl_reference, then an outer definition whose span holds the offset. It returns that item's
    /// range together with referencesAt results as the locations to edit.
    /// </summary>
    [global::Microsoft.FSharp.Core.CompilationArgumentCounts(new int[] {
    1, 
    1, 
    1, 
    1})]
    public static FSharpOption<ShaderRenameTarget> renameTargetAt(global::System.Collections.Generic.IEnumerable<Resource> resources, global::CWTools.Utilities.Position.pos pos, string filepath, string filetext)
    {
      var snapshotData = snapshotView(resources, filepath, filetext);
      var current = snapshotData.Item1;
      var semantic = PdxShaderProject.semanticSnapshot(current);
      var offset = offsetAt(filetext, pos);
      var selectedSymbol = ListModule.TryFind(FuncConvert.FromFunc<HlslSymbol, bool>(symbol => symbolContainsOffset(symbol, offset)), semantic.HlslIndex.Symbols);
      var selectedReference = ListModule.TryFind(FuncConvert.FromFunc<HlslReference, bool>(reference => spanContainsOffset(offset, reference.Span)), semantic.HlslIndex.References);
      var maybeDefinition = selectedSymbol != null
        ? FSharpOption<Tuple<string, string, TextSpan>>.Some(Tuple.Create(selectedSymbol.Value.Name, hlslSymbolKindName(selectedSymbol.Value.Kind), selectedSymbol.Value.Span))
        : (selectedReference != null
            ? FSharpOption<Tuple<string, string, TextSpan>>.Some(Tuple.Create(selectedReference.Value.Name, "hlsl_reference", selectedReference.Value.Span))
            : null);
      // outerDefinitions tuples hold the kind first and the name second, so they are swapped below
      // into the name, kind, span order.
      var outerDefinition = ListModule.TryFind(FuncConvert.FromFunc<Tuple<string, string, TextSpan>, bool>(item => spanContainsOffset(offset, item.Item3)), outerDefinitions(current));
      var maybeRename = maybeDefinition != null
        ? maybeDefinition
        : outerDefinition != null
          ? FSharpOption<Tuple<string, string, TextSpan>>.Some(Tuple.Create(outerDefinition.Value.Item2, outerDefinition.Value.Item1, outerDefinition.Value.Item3))
          : null;
      if (maybeRename == null)
      {
        return null;
      }

      var rename = maybeRename.Value;
      var name = rename.Item1;
      var kind = rename.Item2;
      var targetSpan = rename.Item3;
      // The target span's start and end offsets are converted back to positions to build the range
      // in this file.
      return FSharpOption<ShaderRenameTarget>.Some(new ShaderRenameTarget(name, kind, global::CWTools.Utilities.Position.mkRange(filepath, PdxShaderProject.posFromOffset(filetext, targetSpan.Start), PdxShaderProject.posFromOffset(filetext, targetSpan.End)), referencesAt(resources, pos, filepath, filetext)));

    }

    /// <summary>
    /// Compares line first and then column, with both ends inclusive. The file name of the range is
    /// not checked.
    /// </summary>
    internal static bool posWithinRange(global::CWTools.Utilities.Position.pos pos, global::CWTools.Utilities.Position.range target)
    {
      return ((pos.Line > target.StartLine) || ((pos.Line == target.StartLine) && (pos.Column >= target.StartColumn))) && ((pos.Line < target.EndLine) || ((pos.Line == target.EndLine) && (pos.Column <= target.EndColumn)));
    }

    internal static bool spanContainsOffset(int offset, TextSpan span)
    {
      // Both ends are inclusive, so a cursor just after the last character still counts: a span
      // from 10 to 14 contains 14.
      return (offset >= span.Start && offset <= span.End);
    }

    /// <summary>
    /// Returns the nodes from this node down to the deepest descendant holding the offset, or an
    /// empty list if this node does not hold it. TryPick follows the first matching child. Because
    /// ends are inclusive, with children at 0..5 and 5..9 and offset 5, the path goes through the
    /// first child.
    /// </summary>
    internal static FSharpList<ShaderSyntaxNode> containingNodePath(int offset, ShaderSyntaxNode node)
    {
      if (!(spanContainsOffset(offset, node.Span)))
      {
        return ListModule.Empty<ShaderSyntaxNode>();
      }

      FSharpOption<FSharpList<ShaderSyntaxNode>> childPath = ListModule.TryPick(
        FuncConvert.FromFunc<ShaderSyntaxNode, FSharpOption<FSharpList<ShaderSyntaxNode>>>(child =>
        {
          var path = containingNodePath(offset, child);
          return path.IsEmpty ? null : FSharpOption<FSharpList<ShaderSyntaxNode>>.Some(path);
        }),
        node.children);
      FSharpList<ShaderSyntaxNode> suffix = childPath != null ? childPath.Value : ListModule.Empty<ShaderSyntaxNode>();
      return FSharpList<ShaderSyntaxNode>.Cons(node, suffix);

    }
  }
}
