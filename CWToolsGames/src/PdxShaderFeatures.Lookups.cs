/*
 * Defines small function objects that subclass FSharpFunc, so F# list, set and option functions
 * can call them like ordinary functions when looking things up in shader projects. They pull
 * declarations and semantic references out of project snapshots. They test whether a reference or
 * declaration lies at a cursor offset, position or range, build sort keys, and filter declarations
 * by id, name or kind. They also pick selectable syntax nodes, find significant tokens before an
 * offset and gather preprocessor condition symbols. Any value a function needs, such as an offset,
 * position, file path or id set, goes into a field set once by the constructor and is read on
 * every Invoke, while the types with no such value share one static Instance.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using CWTools.Common;
using static CWTools.Utilities.Position;
using Microsoft.FSharp.Core;
using Microsoft.FSharp.Collections;
namespace CWTools.Games
{
  public static partial class PdxShaderFeatures
  {
    internal sealed partial class IncludeCycleError : FSharpFunc<FSharpList<string>, CWError>
    {
      /// <summary>
      /// Holds the file path, file text and include entry for one file, so a later call with a
      /// cycle path can build an error placed at that include entry.
      /// </summary>
      [global::System.Diagnostics.DebuggerNonUserCode]
      internal IncludeCycleError(string filepath, string filetext, PdxShaderProject.IncludeEntry anchor)
      {
        this.filepath = filepath;
        this.filetext = filetext;
        this.anchor = anchor;
      }
      /// <summary>
      /// Joins the cycle path with " -&gt; ", so ["a.fxh"; "b.fxh"; "a.fxh"] becomes "a.fxh -&gt;
      /// b.fxh -&gt; a.fxh". It puts that into "Include cycle detected: %s" and passes the anchor's
      /// start offset and length to includeProblemError, so the error spans the include entry. An
      /// empty path still gives an error, with nothing after the colon.
      /// </summary>
      public override CWError Invoke(FSharpList<string> cyclePath)
      {
        return global::CWTools.Games.PdxShaderFeatures.includeProblemError(this.filepath, this.filetext, PrintfModule.PrintFormatToStringThen<FSharpFunc<string, string>>(new PrintfFormat<FSharpFunc<string, string>, Unit, string, string, string>("Include cycle detected: %s")).Invoke(StringModule.Concat(" -> ", cyclePath)), anchor.startOffset, anchor.Length);
      }
    }
    /// <summary>
    /// Wraps PdxShaderRuntime.declarationsFromSnapshot as a function value, so a list of snapshots
    /// can be mapped or collected into their declarations.
    /// </summary>
    [global::System.Serializable]
    internal sealed class DeclarationsFromSnapshot : FSharpFunc<PdxShaderProject.ShaderSnapshot, FSharpList<PdxShaderRuntime.ShaderDeclaration>>
    {
      [global::System.Diagnostics.DebuggerNonUserCode]
      internal DeclarationsFromSnapshot()
      {
      }
      public override FSharpList<PdxShaderRuntime.ShaderDeclaration> Invoke(PdxShaderProject.ShaderSnapshot snapshot)
      {
        return global::CWTools.Games.PdxShaderRuntime.declarationsFromSnapshot(snapshot);
      }

      /// <summary>
      /// There is no per-call value, so one shared Instance serves every caller.
      /// </summary>
      internal static readonly global::CWTools.Games.PdxShaderFeatures.DeclarationsFromSnapshot Instance = new global::CWTools.Games.PdxShaderFeatures.DeclarationsFromSnapshot();
    }
    /// <summary>
    /// Wraps PdxShaderRuntime.semanticReferencesFromSnapshot as a function value, so references
    /// from many snapshots can be gathered with one list call.
    /// </summary>
    [global::System.Serializable]
    internal sealed class SemanticReferencesFromSnapshot : FSharpFunc<PdxShaderProject.ShaderSnapshot, FSharpList<PdxShaderRuntime.ShaderSemanticReference>>
    {
      [global::System.Diagnostics.DebuggerNonUserCode]
      internal SemanticReferencesFromSnapshot()
      {
      }
      public override FSharpList<PdxShaderRuntime.ShaderSemanticReference> Invoke(PdxShaderProject.ShaderSnapshot snapshot)
      {
        return global::CWTools.Games.PdxShaderRuntime.semanticReferencesFromSnapshot(snapshot);
      }

      internal static readonly global::CWTools.Games.PdxShaderFeatures.SemanticReferencesFromSnapshot Instance = new global::CWTools.Games.PdxShaderFeatures.SemanticReferencesFromSnapshot();
    }
    /// <summary>
    /// A predicate over HLSL references that holds one document offset. A reference matches when
    /// containsOffset places the offset inside its call span, taken as start plus length.
    /// </summary>
    [global::System.Serializable]
    internal sealed class ReferenceContainsOffset : FSharpFunc<PdxShaderHlsl.HlslReference, bool>
    {
      /// <summary>
      /// The offset being tested, fixed when the predicate is built and read on every Invoke.
      /// </summary>
      public int offset;
      [global::System.Diagnostics.DebuggerNonUserCode]
      internal ReferenceContainsOffset(int offset)
      {
        this.offset = offset;
      }
      /// <summary>
      /// Only the call span is looked at; any other span the reference carries plays no part in the
      /// match.
      /// </summary>
      public override bool Invoke(PdxShaderHlsl.HlslReference reference)
      {
        return global::CWTools.Games.PdxShaderFeatures.containsOffset(reference.CallSpan.Start, reference.CallSpan.Length, this.offset);
      }
    }
    /// <summary>
    /// A predicate that finds the semantic reference under a cursor position in a given file.
    /// </summary>
    [global::System.Serializable]
    internal sealed class SemanticReferenceAtPosition : FSharpFunc<PdxShaderRuntime.ShaderSemanticReference, bool>
    {
      public pos pos;
      public string filepath;
      [global::System.Diagnostics.DebuggerNonUserCode]
      internal SemanticReferenceAtPosition(pos pos, string filepath)
      {
        this.pos = pos;
        this.filepath = filepath;
      }
      /// <summary>
      /// Both paths go through canonicalizePath and are then compared ordinally, so two spellings
      /// of the same file that canonicalize alike count as the same file. A reference in another
      /// file returns false without its range being looked at.
      /// </summary>
      public override bool Invoke(PdxShaderRuntime.ShaderSemanticReference reference)
      {
        string referenceFile = reference.FilePath;
        if (string.Equals(PdxShaderProject.canonicalizePath(referenceFile), PdxShaderProject.canonicalizePath(this.filepath), StringComparison.Ordinal))
        {
          return PdxShaderFeatures.posWithinRange(this.pos, reference.Range);
        }
        return false;
      }
    }
    /// <summary>
    /// Builds a sort key for declarations. Tuples compare item by item, so origin rank decides
    /// first, then file path, then start line, then start column.
    /// </summary>
    [global::System.Serializable]
    internal sealed class DeclarationSortKey : FSharpFunc<PdxShaderRuntime.ShaderDeclaration, global::System.Tuple<int, string, int, int>>
    {
      [global::System.Diagnostics.DebuggerNonUserCode]
      internal DeclarationSortKey()
      {
      }
      public override Tuple<int, string, int, int> Invoke(PdxShaderRuntime.ShaderDeclaration declaration)
      {
        int rank = PdxShaderProject.originRank(declaration.Origin);
        string file = declaration.FilePath;
        // Only the start of the range takes part in the key.
        return new Tuple<int, string, int, int>(rank, file, declaration.Range.StartLine, declaration.Range.StartColumn);
      }

      internal static readonly global::CWTools.Games.PdxShaderFeatures.DeclarationSortKey Instance = new global::CWTools.Games.PdxShaderFeatures.DeclarationSortKey();
    }
    /// <summary>
    /// A predicate that keeps declarations whose id is in a given set. The set holds F# Set values,
    /// and a name is used only when that set is empty.
    /// </summary>
    [global::System.Serializable]
    internal sealed class DeclarationMatchesIdsOrName : FSharpFunc<PdxShaderRuntime.ShaderDeclaration, bool>
    {
      public string name;
      public FSharpSet<string> ids;
      [global::System.Diagnostics.DebuggerNonUserCode]
      internal DeclarationMatchesIdsOrName(string name, FSharpSet<string> ids)
      {
        this.name = name;
        this.ids = ids;
      }
      /// <summary>
      /// The id check comes first, so a declaration whose id is in the set matches whatever its
      /// name. If ids holds {"x"}, a declaration with id "y" fails even when its name equals name
      /// exactly.
      /// </summary>
      public override bool Invoke(PdxShaderRuntime.ShaderDeclaration declaration)
      {
        if (ids.Contains(declaration.Id))
        {
          return true;
        }
        // With an empty id set, the name decides, ignoring case: name "Foo" matches a declaration
        // named "foo".
        if (ids.IsEmpty)
        {
          return declaration.Name.Equals(this.name, StringComparison.OrdinalIgnoreCase);
        }
        return false;
      }
    }
    /// <summary>
    /// A predicate that finds the declaration whose range holds a cursor position in a given file.
    /// </summary>
    [global::System.Serializable]
    internal sealed class DeclarationAtPosition : FSharpFunc<PdxShaderRuntime.ShaderDeclaration, bool>
    {
      public pos pos;
      public string filepath;
      [global::System.Diagnostics.DebuggerNonUserCode]
      internal DeclarationAtPosition(pos pos, string filepath)
      {
        this.pos = pos;
        this.filepath = filepath;
      }
      /// <summary>
      /// Works like SemanticReferenceAtPosition: paths are canonicalized and compared ordinally,
      /// and posWithinRange is checked only for the same file.
      /// </summary>
      public override bool Invoke(PdxShaderRuntime.ShaderDeclaration declaration)
      {
        string declarationFile = declaration.FilePath;
        if (string.Equals(PdxShaderProject.canonicalizePath(declarationFile), PdxShaderProject.canonicalizePath(this.filepath), StringComparison.Ordinal))
        {
          return PdxShaderFeatures.posWithinRange(this.pos, declaration.Range);
        }
        return false;
      }
    }
    /// <summary>
    /// Behaves the same as DeclarationsFromSnapshot, as its own function type, with its own shared
    /// Instance.
    /// </summary>
    [global::System.Serializable]
    internal sealed class DeclarationsFromSnapshotForRange : FSharpFunc<PdxShaderProject.ShaderSnapshot, FSharpList<PdxShaderRuntime.ShaderDeclaration>>
    {
      [global::System.Diagnostics.DebuggerNonUserCode]
      internal DeclarationsFromSnapshotForRange()
      {
      }
      public override FSharpList<PdxShaderRuntime.ShaderDeclaration> Invoke(PdxShaderProject.ShaderSnapshot snapshot)
      {
        return global::CWTools.Games.PdxShaderRuntime.declarationsFromSnapshot(snapshot);
      }

      internal static readonly global::CWTools.Games.PdxShaderFeatures.DeclarationsFromSnapshotForRange Instance = new global::CWTools.Games.PdxShaderFeatures.DeclarationsFromSnapshotForRange();
    }
    /// <summary>
    /// A predicate that finds the declaration starting where a target range starts.
    /// </summary>
    [global::System.Serializable]
    internal sealed class DeclarationAtRange : FSharpFunc<PdxShaderRuntime.ShaderDeclaration, bool>
    {
      public range target;
      [global::System.Diagnostics.DebuggerNonUserCode]
      internal DeclarationAtRange(range target)
      {
        this.target = target;
      }
      /// <summary>
      /// A match needs the same canonical file, the same start line and the same start column. The
      /// end of either range is never compared, so ranges of different length that start together
      /// still match.
      /// </summary>
      public override bool Invoke(PdxShaderRuntime.ShaderDeclaration declaration)
      {
        string declarationFile = declaration.FilePath;
        string targetFile = target.FileName;
        if (string.Equals(PdxShaderProject.canonicalizePath(declarationFile), PdxShaderProject.canonicalizePath(targetFile), StringComparison.Ordinal))
        {
          range declarationRange = declaration.Range;
          if (declarationRange.StartLine == this.target.StartLine)
          {
            return declarationRange.StartColumn == this.target.StartColumn;
          }
        }
        return false;
      }
    }
    /// <summary>
    /// The last link of a curried formatter chain: it forwards the final string to the function it
    /// wraps and returns the finished text.
    /// </summary>
    [global::System.Serializable]
    internal sealed class FormatStep6 : FSharpFunc<string, string>
    {
      [global::System.Diagnostics.DebuggerBrowsable(DebuggerBrowsableState.Never)]
      public FSharpFunc<string, string> next;
      [global::System.Diagnostics.DebuggerNonUserCode]
      internal FormatStep6(FSharpFunc<string, string> next)
      {
        this.next = next;
      }
      /// <summary>
      /// Each call applies the stored function to the string, so the same step can be called again
      /// with other values.
      /// </summary>
      public override string Invoke(string value)
      {
        return this.next.Invoke(value);
      }
    }
    /// <summary>
    /// Takes the fourth string, applies it to the wrapped function and wraps the partial result in
    /// FormatStep6, which waits for the last string.
    /// </summary>
    [global::System.Serializable]
    internal sealed class FormatStep5 : FSharpFunc<string, FSharpFunc<string, string>>
    {
      [global::System.Diagnostics.DebuggerBrowsable(DebuggerBrowsableState.Never)]
      public FSharpFunc<string, FSharpFunc<string, string>> next;
      [global::System.Diagnostics.DebuggerNonUserCode]
      internal FormatStep5(FSharpFunc<string, FSharpFunc<string, string>> next)
      {
        this.next = next;
      }
      /// <summary>
      /// Invoke runs at once; only the returned wrapper waits for more input.
      /// </summary>
      public override FSharpFunc<string, string> Invoke(string value)
      {
        FSharpFunc<string, string> rest = this.next.Invoke(value);
        return new PdxShaderFeatures.FormatStep6(rest);
      }
    }
    /// <summary>
    /// Takes the third string and passes the partial result on to FormatStep5.
    /// </summary>
    [global::System.Serializable]
    internal sealed class FormatStep4 : FSharpFunc<string, FSharpFunc<string, FSharpFunc<string, string>>>
    {
      [global::System.Diagnostics.DebuggerBrowsable(DebuggerBrowsableState.Never)]
      public FSharpFunc<string, FSharpFunc<string, FSharpFunc<string, string>>> next;
      [global::System.Diagnostics.DebuggerNonUserCode]
      internal FormatStep4(FSharpFunc<string, FSharpFunc<string, FSharpFunc<string, string>>> next)
      {
        this.next = next;
      }
      public override FSharpFunc<string, FSharpFunc<string, string>> Invoke(string value)
      {
        FSharpFunc<string, FSharpFunc<string, string>> rest = this.next.Invoke(value);
        return new PdxShaderFeatures.FormatStep5(rest);
      }
    }
    /// <summary>
    /// Takes the second string and passes the partial result on to FormatStep4.
    /// </summary>
    [global::System.Serializable]
    internal sealed class FormatStep3 : FSharpFunc<string, FSharpFunc<string, FSharpFunc<string, FSharpFunc<string, string>>>>
    {
      [global::System.Diagnostics.DebuggerBrowsable(DebuggerBrowsableState.Never)]
      public FSharpFunc<string, FSharpFunc<string, FSharpFunc<string, FSharpFunc<string, string>>>> next;
      [global::System.Diagnostics.DebuggerNonUserCode]
      internal FormatStep3(FSharpFunc<string, FSharpFunc<string, FSharpFunc<string, FSharpFunc<string, string>>>> next)
      {
        this.next = next;
      }
      public override FSharpFunc<string, FSharpFunc<string, FSharpFunc<string, string>>> Invoke(string value)
      {
        FSharpFunc<string, FSharpFunc<string, FSharpFunc<string, string>>> rest = this.next.Invoke(value);
        return new PdxShaderFeatures.FormatStep4(rest);
      }
    }
    /// <summary>
    /// Takes the first string after the kind and passes the partial result on to FormatStep3.
    /// </summary>
    [global::System.Serializable]
    internal sealed class FormatStep2 : FSharpFunc<string, FSharpFunc<string, FSharpFunc<string, FSharpFunc<string, FSharpFunc<string, string>>>>>
    {
      [global::System.Diagnostics.DebuggerBrowsable(DebuggerBrowsableState.Never)]
      public FSharpFunc<string, FSharpFunc<string, FSharpFunc<string, FSharpFunc<string, FSharpFunc<string, string>>>>> next;
      [global::System.Diagnostics.DebuggerNonUserCode]
      internal FormatStep2(FSharpFunc<string, FSharpFunc<string, FSharpFunc<string, FSharpFunc<string, FSharpFunc<string, string>>>>> next)
      {
        this.next = next;
      }
      public override FSharpFunc<string, FSharpFunc<string, FSharpFunc<string, FSharpFunc<string, string>>>> Invoke(string value)
      {
        FSharpFunc<string, FSharpFunc<string, FSharpFunc<string, FSharpFunc<string, string>>>> rest = this.next.Invoke(value);
        return new PdxShaderFeatures.FormatStep3(rest);
      }
    }
    /// <summary>
    /// Entry of the chain. It takes a ShaderDeclarationKind and then five strings in turn: Step1
    /// takes the kind, Steps 2 to 6 each take one string, and only the call on Step6 returns text.
    /// </summary>
    [global::System.Serializable]
    internal sealed class FormatStep1 : FSharpFunc<PdxShaderRuntime.ShaderDeclarationKind, FSharpFunc<string, FSharpFunc<string, FSharpFunc<string, FSharpFunc<string, FSharpFunc<string, string>>>>>>
    {
      [global::System.Diagnostics.DebuggerBrowsable(DebuggerBrowsableState.Never)]
      public FSharpFunc<PdxShaderRuntime.ShaderDeclarationKind, FSharpFunc<string, FSharpFunc<string, FSharpFunc<string, FSharpFunc<string, FSharpFunc<string, string>>>>>> next;
      [global::System.Diagnostics.DebuggerNonUserCode]
      internal FormatStep1(FSharpFunc<PdxShaderRuntime.ShaderDeclarationKind, FSharpFunc<string, FSharpFunc<string, FSharpFunc<string, FSharpFunc<string, FSharpFunc<string, string>>>>>> next)
      {
        this.next = next;
      }
      /// <summary>
      /// Arguments must be given in this order. Each step applies one argument and returns the next
      /// wrapper, so a chain left partly applied can be kept and finished later.
      /// </summary>
      public override FSharpFunc<string, FSharpFunc<string, FSharpFunc<string, FSharpFunc<string, FSharpFunc<string, string>>>>> Invoke(PdxShaderRuntime.ShaderDeclarationKind kind)
      {
        FSharpFunc<string, FSharpFunc<string, FSharpFunc<string, FSharpFunc<string, FSharpFunc<string, string>>>>> rest = this.next.Invoke(kind);
        return new PdxShaderFeatures.FormatStep2(rest);
      }
    }
    /// <summary>
    /// Pairs a snapshot with PdxShaderProject.semanticSnapshot of that same snapshot. The semantic
    /// data is worked out again on every call, not kept between calls.
    /// </summary>
    [global::System.Serializable]
    internal sealed class SnapshotWithSemantics : FSharpFunc<PdxShaderProject.ShaderSnapshot, global::System.Tuple<PdxShaderProject.ShaderSnapshot, PdxShaderProject.ShaderSemanticSnapshot>>
    {
      [global::System.Diagnostics.DebuggerNonUserCode]
      internal SnapshotWithSemantics()
      {
      }
      /// <summary>
      /// The pair has the same shape as the input to SnapshotRegionSymbols, so its output can be
      /// passed straight in.
      /// </summary>
      public override Tuple<PdxShaderProject.ShaderSnapshot, PdxShaderProject.ShaderSemanticSnapshot> Invoke(PdxShaderProject.ShaderSnapshot snapshot)
      {
        return new Tuple<PdxShaderProject.ShaderSnapshot, PdxShaderProject.ShaderSemanticSnapshot>(snapshot, PdxShaderProject.semanticSnapshot(snapshot));
      }

      internal static readonly global::CWTools.Games.PdxShaderFeatures.SnapshotWithSemantics Instance = new global::CWTools.Games.PdxShaderFeatures.SnapshotWithSemantics();
    }
    /// <summary>
    /// For a child syntax node, returns the path of nodes holding the stored offset, found by
    /// containingNodePath.
    /// </summary>
    [global::System.Serializable]
    internal sealed class ChildPathAtOffset : FSharpFunc<PdxShaderSyntax.ShaderSyntaxNode, FSharpOption<FSharpList<PdxShaderSyntax.ShaderSyntaxNode>>>
    {
      [global::System.Diagnostics.DebuggerBrowsable(DebuggerBrowsableState.Never)]
      public int offset;
      [global::System.Diagnostics.DebuggerNonUserCode]
      internal ChildPathAtOffset(int offset)
      {
        this.offset = offset;
      }
      /// <summary>
      /// Returning an option lets a caller try children one by one and keep the first that holds
      /// the offset.
      /// </summary>
      public override FSharpOption<FSharpList<PdxShaderSyntax.ShaderSyntaxNode>> Invoke(PdxShaderSyntax.ShaderSyntaxNode child)
      {
        FSharpList<PdxShaderSyntax.ShaderSyntaxNode> path = PdxShaderFeatures.containingNodePath(this.offset, child);
        // An empty path means the offset is not inside the child, so None is returned rather
        // than a bare path.
        if (path.IsEmpty)
        {
          // F# represents None as null for options, so this null is None, not a missing value.
          return null;
        }
        return FSharpOption<FSharpList<PdxShaderSyntax.ShaderSyntaxNode>>.Some(path);
      }
    }
    [global::System.Serializable]
    internal sealed class SelectedNodeKind : FSharpFunc<PdxShaderSyntax.ShaderSyntaxNode, FSharpOption<PdxShaderSyntax.ShaderNodeKind>>
    {
      [global::System.Diagnostics.DebuggerNonUserCode]
      internal SelectedNodeKind()
      {
      }
      /// <summary>
      /// A choose over this function keeps only nodes of the nine listed kinds and drops the rest
      /// in one pass.
      /// </summary>
      public override FSharpOption<PdxShaderSyntax.ShaderNodeKind> Invoke(PdxShaderSyntax.ShaderSyntaxNode node)
      {
        PdxShaderSyntax.ShaderNodeKind kind = node.Kind;
        // Only the named blocks count as selectable node kinds; every other kind gives None, so
        // the caller can skip it with a choose.
        switch (kind)
        {
          case PdxShaderSyntax.ShaderNodeKind.Effect:
          case PdxShaderSyntax.ShaderNodeKind.MainCode:
          case PdxShaderSyntax.ShaderNodeKind.ConstantBuffer:
          case PdxShaderSyntax.ShaderNodeKind.VertexStruct:
          case PdxShaderSyntax.ShaderNodeKind.BlendState:
          case PdxShaderSyntax.ShaderNodeKind.DepthStencilState:
          case PdxShaderSyntax.ShaderNodeKind.RasterizerState:
          case PdxShaderSyntax.ShaderNodeKind.Sampler:
          case PdxShaderSyntax.ShaderNodeKind.TextureSampler:
            return FSharpOption<PdxShaderSyntax.ShaderNodeKind>.Some(kind);
          default:
            return null;
        }
      }

      /// <summary>
      /// Stateless, so one shared Instance serves every call.
      /// </summary>
      internal static readonly PdxShaderFeatures.SelectedNodeKind Instance = new PdxShaderFeatures.SelectedNodeKind();
    }
    /// <summary>
    /// A predicate that lets list filters keep only the HLSL region nodes from a node list.
    /// </summary>
    [global::System.Serializable]
    internal sealed class IsHlslRegion : FSharpFunc<PdxShaderSyntax.ShaderSyntaxNode, bool>
    {
      [global::System.Diagnostics.DebuggerNonUserCode]
      internal IsHlslRegion()
      {
      }
      public override bool Invoke(PdxShaderSyntax.ShaderSyntaxNode node)
      {
        // Equality with the HlslRegion kind finds the nodes that hold raw HLSL text.
        return node.Kind == PdxShaderSyntax.ShaderNodeKind.HlslRegion;
      }

      internal static readonly PdxShaderFeatures.IsHlslRegion Instance = new PdxShaderFeatures.IsHlslRegion();
    }
    /// <summary>
    /// A predicate over tokens for finding the last significant token before a cursor offset.
    /// </summary>
    [global::System.Serializable]
    internal sealed class SignificantTokenBefore : FSharpFunc<PdxShaderSyntax.ShaderToken, bool>
    {
      public int offset;
      [global::System.Diagnostics.DebuggerNonUserCode]
      internal SignificantTokenBefore(int offset)
      {
        this.offset = offset;
      }
      /// <summary>
      /// The end comparison allows equality: with offset 10, a token spanning 5 to 10 is kept, but
      /// one spanning 5 to 11 is not.
      /// </summary>
      public override bool Invoke(PdxShaderSyntax.ShaderToken token)
      {
        // A token is kept only if it ends at or before the offset and is not whitespace, a
        // newline or a comment, which lets a search for the nearest earlier token pass over
        // trivia.
        return token.span.End <= this.offset
               && token.kind != PdxShaderSyntax.ShaderTokenKind.Whitespace
               && token.kind != PdxShaderSyntax.ShaderTokenKind.NewLine
               && token.kind != PdxShaderSyntax.ShaderTokenKind.LineComment
               && token.kind != PdxShaderSyntax.ShaderTokenKind.BlockComment;
      }
    }
    /// <summary>
    /// Another wrapper for declarationsFromSnapshot, used for the name lookups that follow in this
    /// file.
    /// </summary>
    [global::System.Serializable]
    internal sealed class DeclarationsFromSnapshotForNames : FSharpFunc<PdxShaderProject.ShaderSnapshot, FSharpList<PdxShaderRuntime.ShaderDeclaration>>
    {
      [global::System.Diagnostics.DebuggerNonUserCode]
      internal DeclarationsFromSnapshotForNames()
      {
      }
      public override FSharpList<PdxShaderRuntime.ShaderDeclaration> Invoke(PdxShaderProject.ShaderSnapshot snapshot)
      {
        return global::CWTools.Games.PdxShaderRuntime.declarationsFromSnapshot(snapshot);
      }

      internal static readonly global::CWTools.Games.PdxShaderFeatures.DeclarationsFromSnapshotForNames Instance = new global::CWTools.Games.PdxShaderFeatures.DeclarationsFromSnapshotForNames();
    }
    /// <summary>
    /// Lowercases with the invariant culture, so name keys come out the same whatever the current
    /// culture is.
    /// </summary>
    [global::System.Serializable]
    internal sealed class LowerDeclarationName : FSharpFunc<string, string>
    {
      [global::System.Diagnostics.DebuggerNonUserCode]
      internal LowerDeclarationName()
      {
      }
      public override string Invoke(string value)
      {
        return value.ToLowerInvariant();
      }

      internal static readonly global::CWTools.Games.PdxShaderFeatures.LowerDeclarationName Instance = new global::CWTools.Games.PdxShaderFeatures.LowerDeclarationName();
    }
    /// <summary>
    /// Picks out a declaration's name, for mapping declarations to names before they are lowercased
    /// or compared.
    /// </summary>
    [global::System.Serializable]
    internal sealed class DeclarationName : FSharpFunc<PdxShaderRuntime.ShaderDeclaration, string>
    {
      [global::System.Diagnostics.DebuggerNonUserCode]
      internal DeclarationName()
      {
      }
      public override string Invoke(PdxShaderRuntime.ShaderDeclaration declaration)
      {
        return declaration.Name;
      }

      internal static readonly PdxShaderFeatures.DeclarationName Instance = new PdxShaderFeatures.DeclarationName();
    }
    /// <summary>
    /// A predicate that keeps declarations of one given kind.
    /// </summary>
    [global::System.Serializable]
    internal sealed class DeclarationHasKind : FSharpFunc<PdxShaderRuntime.ShaderDeclaration, bool>
    {
      public PdxShaderRuntime.ShaderDeclarationKind kind;
      [global::System.Diagnostics.DebuggerNonUserCode]
      internal DeclarationHasKind(PdxShaderRuntime.ShaderDeclarationKind kind)
      {
        this.kind = kind;
      }
      public override bool Invoke(PdxShaderRuntime.ShaderDeclaration declaration)
      {
        // The kind is a plain enum, so equal kinds match and nothing else is compared.
        return declaration.Kind.Equals(this.kind);
      }
    }
    /// <summary>
    /// Lowercases symbol names with the invariant culture, so symbols that differ only in case
    /// collapse to one key.
    /// </summary>
    [global::System.Serializable]
    internal sealed class LowerSymbolName : FSharpFunc<string, string>
    {
      [global::System.Diagnostics.DebuggerNonUserCode]
      internal LowerSymbolName()
      {
      }
      public override string Invoke(string value)
      {
        return value.ToLowerInvariant();
      }

      internal static readonly global::CWTools.Games.PdxShaderFeatures.LowerSymbolName Instance = new global::CWTools.Games.PdxShaderFeatures.LowerSymbolName();
    }
    /// <summary>
    /// Turns the set of symbols in a presence region's condition into a list. Set.toList gives
    /// ascending order, and a symbol that appears twice in one condition is listed once.
    /// </summary>
    [global::System.Serializable]
    internal sealed class RegionSymbols : FSharpFunc<PdxShaderPreprocessor.PresenceRegion, FSharpList<string>>
    {
      [global::System.Diagnostics.DebuggerNonUserCode]
      internal RegionSymbols()
      {
      }
      public override FSharpList<string> Invoke(PdxShaderPreprocessor.PresenceRegion region)
      {
        return SetModule.ToList<string>(PdxShaderPreprocessor.symbols(region.Condition));
      }

      internal static readonly PdxShaderFeatures.RegionSymbols Instance = new PdxShaderFeatures.RegionSymbols();
    }
    /// <summary>
    /// Gathers condition symbols from every preprocessor region of a snapshot's semantic data. The
    /// raw snapshot in Item1 is not read.
    /// </summary>
    [global::System.Serializable]
    internal sealed class SnapshotRegionSymbols : FSharpFunc<global::System.Tuple<PdxShaderProject.ShaderSnapshot, PdxShaderProject.ShaderSemanticSnapshot>, FSharpList<string>>
    {
      [global::System.Diagnostics.DebuggerNonUserCode]
      internal SnapshotRegionSymbols()
      {
      }
      /// <summary>
      /// ListModule.Collect joins the lists from each region in order, so a symbol used in several
      /// regions appears once per region. Callers that want unique names must remove the repeats
      /// themselves.
      /// </summary>
      public override FSharpList<string> Invoke(Tuple<PdxShaderProject.ShaderSnapshot, PdxShaderProject.ShaderSemanticSnapshot> pair)
      {
        PdxShaderProject.ShaderSemanticSnapshot semantic = pair.Item2;
        return ListModule.Collect<PdxShaderPreprocessor.PresenceRegion, string>(PdxShaderFeatures.RegionSymbols.Instance, semantic.preprocessor.regions);
      }

      internal static readonly PdxShaderFeatures.SnapshotRegionSymbols Instance = new PdxShaderFeatures.SnapshotRegionSymbols();
    }
    /// <summary>
    /// A one-argument formatter step: it applies the stored function to the string it is given and
    /// returns the result.
    /// </summary>
    [global::System.Serializable]
    internal sealed class FormatApply : FSharpFunc<string, string>
    {
      [global::System.Diagnostics.DebuggerBrowsable(DebuggerBrowsableState.Never)]
      public FSharpFunc<string, string> next;
      [global::System.Diagnostics.DebuggerNonUserCode]
      internal FormatApply(FSharpFunc<string, string> next)
      {
        this.next = next;
      }
      public override string Invoke(string value)
      {
        return this.next.Invoke(value);
      }
    }
  }
}
