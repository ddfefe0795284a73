/*
 * Turns HLSL symbols, keywords and shader property names into completion responses, as small
 * function objects handed to F# list functions. Symbol completion runs in two steps.
 * WithSemanticSnapshot pairs each project snapshot with its semantic snapshot.
 * SnapshotSymbolCompletions then filters that snapshot's indexed symbols through IsVisibleSymbol
 * and maps the rest through a symbol-to-response function with the shape of SymbolCompletion.
 * Scope helpers test a scope's span, size or id, or fold scope ids into a set through
 * addScopeWithParents. CompletionSortKey gives a lower-cased label as a sort key.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using CWTools.Process;
using Microsoft.FSharp.Collections;
using Microsoft.FSharp.Core;

namespace CWTools.Games
{
  public static partial class PdxShaderFeatures
  {
    /// <summary>
    /// Lets a two-argument curried format function (an int, then a string) be applied one argument
    /// at a time, so InvokeFast can feed it the placeholder index and name.
    /// </summary>
    [Serializable]
    internal sealed class ParameterPlaceholderFormat : FSharpFunc<int, FSharpFunc<string, string>>
    {
      /// <summary>
      /// Format function still waiting for both its int and its string argument.
      /// </summary>
      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      public FSharpFunc<int, FSharpFunc<string, string>> inner;

      [DebuggerNonUserCode]
      internal ParameterPlaceholderFormat(FSharpFunc<int, FSharpFunc<string, string>> inner)
      {
        this.inner = inner;
      }

      /// <summary>
      /// Applies the int first and wraps the string-taking function that remains in
      /// ParameterPlaceholderFormatTail, which receives the second argument.
      /// </summary>
      public override FSharpFunc<string, string> Invoke(int value)
      {
        FSharpFunc<string, string> next = inner.Invoke(value);
        return new PdxShaderFeatures.ParameterPlaceholderFormatTail(next);
      }
    }

    /// <summary>
    /// Builds one numbered snippet placeholder per function parameter, taking the parameter's
    /// zero-based position and the parameter itself, as MapIndexed supplies them.
    /// </summary>
    [Serializable]
    internal sealed class FormatParameterPlaceholder : OptimizedClosures.FSharpFunc<int, PdxShaderHlsl.HlslParameter, string>
    {
      [DebuggerNonUserCode]
      internal FormatParameterPlaceholder()
      {
      }

      /// <summary>
      /// Numbers are shifted to start at one, so parameter 0 named tex becomes "${1:tex}" and
      /// parameter 1 named uv becomes "${2:uv}". The format is rebuilt on each call.
      /// </summary>
      public override string Invoke(int index, PdxShaderHlsl.HlslParameter parameter)
      {
        FSharpFunc<int, FSharpFunc<string, string>> format = PrintfModule.PrintFormatToStringThen<FSharpFunc<int, FSharpFunc<string, string>>>(new PrintfFormat<FSharpFunc<int, FSharpFunc<string, string>>, Unit, string, string, Tuple<int, string>>("${%d:%s}"));
        return FSharpFunc<int, string>.InvokeFast<string>(new PdxShaderFeatures.ParameterPlaceholderFormat(format), index + 1, parameter.Name);
      }

      /// <summary>
      /// Shared instance; the closure holds no state, so one object serves every call.
      /// </summary>
      internal static readonly PdxShaderFeatures.FormatParameterPlaceholder Instance = new PdxShaderFeatures.FormatParameterPlaceholder();
    }

    /// <summary>
    /// Second stage of SignatureFormat. It only forwards the last string argument to the function
    /// it wraps.
    /// </summary>
    [Serializable]
    internal sealed class SignatureFormatTail : FSharpFunc<string, string>
    {
      /// <summary>
      /// Function that still needs the parameter list and returns the finished snippet text.
      /// </summary>
      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      public FSharpFunc<string, string> inner;

      [DebuggerNonUserCode]
      internal SignatureFormatTail(FSharpFunc<string, string> inner)
      {
        this.inner = inner;
      }

      public override string Invoke(string value)
      {
        return inner.Invoke(value);
      }
    }

    /// <summary>
    /// Splits the two-string "%s(%s)" format into two single-argument steps: the function name
    /// first, then the joined parameter text.
    /// </summary>
    [Serializable]
    internal sealed class SignatureFormat : FSharpFunc<string, FSharpFunc<string, string>>
    {
      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      public FSharpFunc<string, FSharpFunc<string, string>> inner;

      [DebuggerNonUserCode]
      internal SignatureFormat(FSharpFunc<string, FSharpFunc<string, string>> inner)
      {
        this.inner = inner;
      }

      /// <summary>
      /// Applies the name and wraps the function that remains, so the parameter list can be applied
      /// next.
      /// </summary>
      public override FSharpFunc<string, string> Invoke(string value)
      {
        FSharpFunc<string, string> next = inner.Invoke(value);
        return new PdxShaderFeatures.SignatureFormatTail(next);
      }
    }

    /// <summary>
    /// Converts one indexed HLSL symbol into the completion response shown in the editor, picking
    /// the response shape and category by symbol kind.
    /// </summary>
    [Serializable]
    internal sealed class SymbolCompletion : FSharpFunc<PdxShaderHlsl.HlslSymbol, CompletionResponse>
    {
      [DebuggerNonUserCode]
      internal SymbolCompletion()
      {
      }

      public override CompletionResponse Invoke(PdxShaderHlsl.HlslSymbol symbol)
      {
        // The type kinds share the "HLSL type" detail, a function becomes a call snippet, and a
        // macro is shown as one. Every other kind falls to the default case with an "HLSL <type>"
        // detail.
        switch (symbol.Kind)
        {
          case PdxShaderHlsl.HlslSymbolKind.TypeSymbol:
          case PdxShaderHlsl.HlslSymbolKind.StructSymbol:
            return CompletionResponse.NewDetailed(symbol.Name, FSharpOption<string>.Some("HLSL type"), null, CompletionCategory.Value);

          case PdxShaderHlsl.HlslSymbolKind.FunctionSymbol:
          {
            // Each parameter becomes a placeholder in declaration order; a function with no
            // parameters gives an empty list, and the snippet then reads "Name()".
            FSharpList<string> placeholders = ListModule.MapIndexed<PdxShaderHlsl.HlslParameter, string>(FormatParameterPlaceholder.Instance, symbol.Parameters);
            // Joins the placeholders with a comma and space, e.g. "${1:tex}, ${2:uv}".
            string parameters = StringModule.Concat(", ", placeholders);
            string label = symbol.Name;
            FSharpFunc<string, FSharpFunc<string, string>> format = PrintfModule.PrintFormatToStringThen<FSharpFunc<string, FSharpFunc<string, string>>>(new PrintfFormat<FSharpFunc<string, FSharpFunc<string, string>>, Unit, string, string, Tuple<string, string>>("%s(%s)"));
            // For a function named Sample with parameters tex and uv, this yields
            // "Sample(${1:tex}, ${2:uv})", while the label stays just "Sample".
            string snippet = FSharpFunc<string, string>.InvokeFast<string>(new PdxShaderFeatures.SignatureFormat(format), symbol.Name, parameters);
            // The detail is the symbol's HlslType in F# structured "%A" form, with no "HLSL"
            // prefix, unlike the default case.
            string detail = PrintfModule.PrintFormatToStringThen<FSharpFunc<PdxShaderHlsl.HlslType, string>>(new PrintfFormat<FSharpFunc<PdxShaderHlsl.HlslType, string>, Unit, string, string, PdxShaderHlsl.HlslType>("%A")).Invoke(symbol.Type);
            return CompletionResponse.NewSnippet(label, snippet, FSharpOption<string>.Some(detail), null, CompletionCategory.Other);
          }

          case PdxShaderHlsl.HlslSymbolKind.MacroSymbol:
            return CompletionResponse.NewDetailed(symbol.Name, FSharpOption<string>.Some("HLSL macro"), null, CompletionCategory.Global);

          default:
          {
            string label = symbol.Name;
            // Same "%A" rendering of the type as for functions, with "HLSL " put in front.
            string detail = PrintfModule.PrintFormatToStringThen<FSharpFunc<PdxShaderHlsl.HlslType, string>>(new PrintfFormat<FSharpFunc<PdxShaderHlsl.HlslType, string>, Unit, string, string, PdxShaderHlsl.HlslType>("HLSL %A")).Invoke(symbol.Type);
            return CompletionResponse.NewDetailed(label, FSharpOption<string>.Some(detail), null, CompletionCategory.Value);
          }
        }
      }

      /// <summary>
      /// Stateless singleton reused wherever a symbol-to-response function is needed.
      /// </summary>
      internal static readonly PdxShaderFeatures.SymbolCompletion Instance = new PdxShaderFeatures.SymbolCompletion();
    }

    /// <summary>
    /// Gives the key completion responses are sorted by: the label, lower-cased with invariant
    /// culture, so "Float" and "float" sort together whatever the machine's culture.
    /// </summary>
    [Serializable]
    internal sealed class CompletionSortKey : FSharpFunc<CompletionResponse, string>
    {
      [DebuggerNonUserCode]
      internal CompletionSortKey()
      {
      }

      /// <summary>
      /// Any response that is neither Simple nor Detailed is cast to Snippet. A new response case
      /// would throw an InvalidCastException here until it gets its own branch.
      /// </summary>
      public override string Invoke(CompletionResponse response)
      {
        string label;
        if (response is CompletionResponse.Simple)
        {
          label = ((CompletionResponse.Simple)response)._label;
        }
        else if (response is CompletionResponse.Detailed)
        {
          label = ((CompletionResponse.Detailed)response)._label;
        }
        else
        {
          label = ((CompletionResponse.Snippet)response)._label;
        }
        return label.ToLowerInvariant();
      }

      internal static readonly PdxShaderFeatures.CompletionSortKey Instance = new PdxShaderFeatures.CompletionSortKey();
    }

    [Serializable]
    internal sealed class ScopeLength : FSharpFunc<PdxShaderHlsl.HlslScope, int>
    {
      [DebuggerNonUserCode]
      internal ScopeLength()
      {
      }

      /// <summary>
      /// Gives a scope's size as the length of its span, so scopes can be compared by how much text
      /// they cover.
      /// </summary>
      public override int Invoke(PdxShaderHlsl.HlslScope scope)
      {
        return scope.Span.Length;
      }

      internal static readonly PdxShaderFeatures.ScopeLength Instance = new PdxShaderFeatures.ScopeLength();
    }

    /// <summary>
    /// Predicate over scopes, bound to one text offset; the containment test itself is
    /// spanContainsOffset.
    /// </summary>
    [Serializable]
    internal sealed class ScopeContainsOffset : FSharpFunc<PdxShaderHlsl.HlslScope, bool>
    {
      /// <summary>
      /// Offset in the file being completed, fixed when the predicate is built.
      /// </summary>
      public int offset;

      [DebuggerNonUserCode]
      internal ScopeContainsOffset(int offset)
      {
        this.offset = offset;
      }

      public override bool Invoke(PdxShaderHlsl.HlslScope scope)
      {
        return PdxShaderFeatures.spanContainsOffset(offset, scope.Span);
      }
    }

    /// <summary>
    /// Folder step: takes the set built so far and one scope id, and hands both, together with the
    /// semantic snapshot held here, to addScopeWithParents.
    /// </summary>
    [Serializable]
    internal sealed class AddScopeChain : OptimizedClosures.FSharpFunc<FSharpSet<int>, int, FSharpSet<int>>
    {
      /// <summary>
      /// Semantic snapshot whose scopes the fold resolves ids against.
      /// </summary>
      public PdxShaderProject.ShaderSemanticSnapshot currentSemantic;

      [DebuggerNonUserCode]
      internal AddScopeChain(PdxShaderProject.ShaderSemanticSnapshot currentSemantic)
      {
        this.currentSemantic = currentSemantic;
      }

      public override FSharpSet<int> Invoke(FSharpSet<int> acc, int scopeId)
      {
        return PdxShaderFeatures.addScopeWithParents(currentSemantic, acc, scopeId);
      }
    }

    /// <summary>
    /// Predicate that matches a scope by its numeric Id, for looking one scope up by id.
    /// </summary>
    [Serializable]
    internal sealed class ScopeHasId : FSharpFunc<PdxShaderHlsl.HlslScope, bool>
    {
      public int scopeId;

      [DebuggerNonUserCode]
      internal ScopeHasId(int scopeId)
      {
        this.scopeId = scopeId;
      }

      public override bool Invoke(PdxShaderHlsl.HlslScope scope)
      {
        return scope.Id == scopeId;
      }
    }

    /// <summary>
    /// Decides whether one symbol from a snapshot may be offered at the cursor.
    /// </summary>
    [Serializable]
    internal sealed class IsVisibleSymbol : FSharpFunc<PdxShaderHlsl.HlslSymbol, bool>
    {
      /// <summary>
      /// Path of the file being edited; compared to the snapshot's path only after both are
      /// canonicalized.
      /// </summary>
      public string filepath;

      /// <summary>
      /// Scope ids counted as enclosing the cursor. A symbol whose ScopeId is in this set is always
      /// visible.
      /// </summary>
      public FSharpSet<int> currentScopeIds;

      /// <summary>
      /// Snapshot the symbol came from; only its FilePath is read.
      /// </summary>
      public PdxShaderProject.ShaderSnapshot snapshot;

      [DebuggerNonUserCode]
      internal IsVisibleSymbol(string filepath, FSharpSet<int> currentScopeIds, PdxShaderProject.ShaderSnapshot snapshot)
      {
        this.filepath = filepath;
        this.currentScopeIds = currentScopeIds;
        this.snapshot = snapshot;
      }

      public override bool Invoke(PdxShaderHlsl.HlslSymbol symbol)
      {
        string path = snapshot.FilePath;
        // Symbols from any other file pass unfiltered. The comparison is ordinal, so
        // canonicalizePath alone decides whether two spellings of a path count as one file.
        if (!string.Equals(PdxShaderProject.canonicalizePath(path), PdxShaderProject.canonicalizePath(filepath), StringComparison.Ordinal) || SetModule.Contains<int>(symbol.ScopeId, currentScopeIds))
        {
          return true;
        }

        // In the edited file, a symbol outside the current scopes still shows if its kind is one
        // of the seven listed here. Any other kind is hidden, so a symbol of an unlisted kind
        // declared in a scope that does not enclose the cursor is dropped.
        PdxShaderHlsl.HlslSymbolKind hlslSymbolKind = symbol.Kind;
        return hlslSymbolKind.Equals(PdxShaderHlsl.HlslSymbolKind.FunctionSymbol)
          || hlslSymbolKind.Equals(PdxShaderHlsl.HlslSymbolKind.TypeSymbol)
          || hlslSymbolKind.Equals(PdxShaderHlsl.HlslSymbolKind.StructSymbol)
          || hlslSymbolKind.Equals(PdxShaderHlsl.HlslSymbolKind.GlobalVariableSymbol)
          || hlslSymbolKind.Equals(PdxShaderHlsl.HlslSymbolKind.ResourceSymbol)
          || hlslSymbolKind.Equals(PdxShaderHlsl.HlslSymbolKind.SamplerSymbol)
          || hlslSymbolKind.Equals(PdxShaderHlsl.HlslSymbolKind.MacroSymbol);
      }
    }

    /// <summary>
    /// Makes the completion list for one (snapshot, semantic snapshot) pair, the pair that
    /// WithSemanticSnapshot produces.
    /// </summary>
    [Serializable]
    internal sealed class SnapshotSymbolCompletions : FSharpFunc<Tuple<PdxShaderProject.ShaderSnapshot, PdxShaderProject.ShaderSemanticSnapshot>, FSharpList<CompletionResponse>>
    {
      public string filepath;

      /// <summary>
      /// Converts each visible symbol to a response; it is applied only after filtering, so hidden
      /// symbols never reach it.
      /// </summary>
      public FSharpFunc<PdxShaderHlsl.HlslSymbol, CompletionResponse> responseForSymbol;

      public FSharpSet<int> currentScopeIds;

      [DebuggerNonUserCode]
      internal SnapshotSymbolCompletions(string filepath, FSharpFunc<PdxShaderHlsl.HlslSymbol, CompletionResponse> responseForSymbol, FSharpSet<int> currentScopeIds)
      {
        this.filepath = filepath;
        this.responseForSymbol = responseForSymbol;
        this.currentScopeIds = currentScopeIds;
      }

      public override FSharpList<CompletionResponse> Invoke(Tuple<PdxShaderProject.ShaderSnapshot, PdxShaderProject.ShaderSemanticSnapshot> tupledArg)
      {
        PdxShaderProject.ShaderSnapshot item = tupledArg.Item1;
        PdxShaderProject.ShaderSemanticSnapshot item2 = tupledArg.Item2;
        // Filters the semantic snapshot's HlslIndex.Symbols by visibility for this snapshot, then
        // maps them, keeping index order.
        return ListModule.Map<PdxShaderHlsl.HlslSymbol, CompletionResponse>(responseForSymbol, ListModule.Filter<PdxShaderHlsl.HlslSymbol>(new IsVisibleSymbol(filepath, currentScopeIds, item), item2.HlslIndex.Symbols));
      }
    }

    /// <summary>
    /// Wraps a bare type name as a Detailed response with the fixed detail "HLSL type", the same
    /// text SymbolCompletion uses for type and struct symbols.
    /// </summary>
    [Serializable]
    internal sealed class TypeCompletion : FSharpFunc<string, CompletionResponse>
    {
      [DebuggerNonUserCode]
      internal TypeCompletion()
      {
      }

      public override CompletionResponse Invoke(string name)
      {
        FSharpOption<string> some = FSharpOption<string>.Some("HLSL type");
        return CompletionResponse.NewDetailed(name, some, null, CompletionCategory.Value);
      }

      internal static readonly PdxShaderFeatures.TypeCompletion Instance = new PdxShaderFeatures.TypeCompletion();
    }

    /// <summary>
    /// Same shape as TypeCompletion but labelled "HLSL keyword"; keywords also use the Value
    /// category.
    /// </summary>
    [Serializable]
    internal sealed class KeywordCompletion : FSharpFunc<string, CompletionResponse>
    {
      [DebuggerNonUserCode]
      internal KeywordCompletion()
      {
      }

      public override CompletionResponse Invoke(string name)
      {
        FSharpOption<string> some = FSharpOption<string>.Some("HLSL keyword");
        return CompletionResponse.NewDetailed(name, some, null, CompletionCategory.Value);
      }

      internal static readonly PdxShaderFeatures.KeywordCompletion Instance = new PdxShaderFeatures.KeywordCompletion();
    }

    /// <summary>
    /// Converts one reference value to a response through referenceCompletion, carrying a shared
    /// detail text.
    /// </summary>
    [Serializable]
    internal sealed class ReferenceValueCompletion : FSharpFunc<string, CompletionResponse>
    {
      /// <summary>
      /// Whether the cursor is already inside a string. It is negated before being passed on, so
      /// referenceCompletion receives true when the cursor is outside a string.
      /// </summary>
      public bool insideString;

      /// <summary>
      /// Detail text put on every response this closure builds.
      /// </summary>
      public string detail;

      [DebuggerNonUserCode]
      internal ReferenceValueCompletion(bool insideString, string detail)
      {
        this.insideString = insideString;
        this.detail = detail;
      }

      public override CompletionResponse Invoke(string value)
      {
        return PdxShaderFeatures.referenceCompletion(!insideString, value, detail);
      }
    }

    /// <summary>
    /// Maps a whole list of reference values, building one ReferenceValueCompletion per call with
    /// the same insideString flag and detail for every item.
    /// </summary>
    [Serializable]
    internal sealed class ReferenceValueCompletions : FSharpFunc<FSharpList<string>, FSharpList<CompletionResponse>>
    {
      public bool insideString;

      public string detail;

      [DebuggerNonUserCode]
      internal ReferenceValueCompletions(bool insideString, string detail)
      {
        this.insideString = insideString;
        this.detail = detail;
      }

      public override FSharpList<CompletionResponse> Invoke(FSharpList<string> values)
      {
        return ListModule.Map<string, CompletionResponse>(new ReferenceValueCompletion(insideString, detail), values);
      }
    }

    /// <summary>
    /// Fixed-detail response for vertex semantic names.
    /// </summary>
    [Serializable]
    internal sealed class SemanticCompletion : FSharpFunc<string, CompletionResponse>
    {
      [DebuggerNonUserCode]
      internal SemanticCompletion()
      {
      }

      public override CompletionResponse Invoke(string value)
      {
        FSharpOption<string> some = FSharpOption<string>.Some("Vertex semantic");
        return CompletionResponse.NewDetailed(value, some, null, CompletionCategory.Value);
      }

      internal static readonly PdxShaderFeatures.SemanticCompletion Instance = new PdxShaderFeatures.SemanticCompletion();
    }

    /// <summary>
    /// Fixed-detail response for field type names.
    /// </summary>
    [Serializable]
    internal sealed class FieldTypeCompletion : FSharpFunc<string, CompletionResponse>
    {
      [DebuggerNonUserCode]
      internal FieldTypeCompletion()
      {
      }

      public override CompletionResponse Invoke(string value)
      {
        FSharpOption<string> some = FSharpOption<string>.Some("FX field type");
        return CompletionResponse.NewDetailed(value, some, null, CompletionCategory.Value);
      }

      internal static readonly PdxShaderFeatures.FieldTypeCompletion Instance = new PdxShaderFeatures.FieldTypeCompletion();
    }

    /// <summary>
    /// Fixed-detail response for effect property names. This and the three state property closures
    /// below differ only in their detail text.
    /// </summary>
    [Serializable]
    internal sealed class EffectPropertyCompletion : FSharpFunc<string, CompletionResponse>
    {
      [DebuggerNonUserCode]
      internal EffectPropertyCompletion()
      {
      }

      public override CompletionResponse Invoke(string value)
      {
        FSharpOption<string> some = FSharpOption<string>.Some("Effect property");
        return CompletionResponse.NewDetailed(value, some, null, CompletionCategory.Value);
      }

      internal static readonly PdxShaderFeatures.EffectPropertyCompletion Instance = new PdxShaderFeatures.EffectPropertyCompletion();
    }

    /// <summary>
    /// Detail text "Sampler property".
    /// </summary>
    [Serializable]
    internal sealed class SamplerPropertyCompletion : FSharpFunc<string, CompletionResponse>
    {
      [DebuggerNonUserCode]
      internal SamplerPropertyCompletion()
      {
      }

      public override CompletionResponse Invoke(string value)
      {
        FSharpOption<string> some = FSharpOption<string>.Some("Sampler property");
        return CompletionResponse.NewDetailed(value, some, null, CompletionCategory.Value);
      }

      internal static readonly PdxShaderFeatures.SamplerPropertyCompletion Instance = new PdxShaderFeatures.SamplerPropertyCompletion();
    }

    /// <summary>
    /// Detail text "BlendState property".
    /// </summary>
    [Serializable]
    internal sealed class BlendStatePropertyCompletion : FSharpFunc<string, CompletionResponse>
    {
      [DebuggerNonUserCode]
      internal BlendStatePropertyCompletion()
      {
      }

      public override CompletionResponse Invoke(string value)
      {
        FSharpOption<string> some = FSharpOption<string>.Some("BlendState property");
        return CompletionResponse.NewDetailed(value, some, null, CompletionCategory.Value);
      }

      internal static readonly PdxShaderFeatures.BlendStatePropertyCompletion Instance = new PdxShaderFeatures.BlendStatePropertyCompletion();
    }

    /// <summary>
    /// Detail text "DepthStencilState property".
    /// </summary>
    [Serializable]
    internal sealed class DepthStencilStatePropertyCompletion : FSharpFunc<string, CompletionResponse>
    {
      [DebuggerNonUserCode]
      internal DepthStencilStatePropertyCompletion()
      {
      }

      public override CompletionResponse Invoke(string value)
      {
        FSharpOption<string> some = FSharpOption<string>.Some("DepthStencilState property");
        return CompletionResponse.NewDetailed(value, some, null, CompletionCategory.Value);
      }

      internal static readonly PdxShaderFeatures.DepthStencilStatePropertyCompletion Instance = new PdxShaderFeatures.DepthStencilStatePropertyCompletion();
    }

    /// <summary>
    /// Detail text "RasterizerState property".
    /// </summary>
    [Serializable]
    internal sealed class RasterizerStatePropertyCompletion : FSharpFunc<string, CompletionResponse>
    {
      [DebuggerNonUserCode]
      internal RasterizerStatePropertyCompletion()
      {
      }

      public override CompletionResponse Invoke(string value)
      {
        FSharpOption<string> some = FSharpOption<string>.Some("RasterizerState property");
        return CompletionResponse.NewDetailed(value, some, null, CompletionCategory.Value);
      }

      internal static readonly PdxShaderFeatures.RasterizerStatePropertyCompletion Instance = new PdxShaderFeatures.RasterizerStatePropertyCompletion();
    }

    /// <summary>
    /// Picks out a syntax node's key for use with a choose-style list function: Property nodes give
    /// their Key, and every other node kind gives None.
    /// </summary>
    [Serializable]
    internal sealed class PropertyNodeKey : FSharpFunc<PdxShaderSyntax.ShaderSyntaxNode, FSharpOption<string>>
    {
      [DebuggerNonUserCode]
      internal PropertyNodeKey()
      {
      }

      public override FSharpOption<string> Invoke(PdxShaderSyntax.ShaderSyntaxNode node)
      {
        if (node.Kind == PdxShaderSyntax.ShaderNodeKind.Property)
        {
          return node.Key;
        }
        // In F#, null is the None value of an option, so non-property nodes are skipped rather
        // than failing.
        return null;
      }

      internal static readonly PdxShaderFeatures.PropertyNodeKey Instance = new PdxShaderFeatures.PropertyNodeKey();
    }

    /// <summary>
    /// Chooser over (property name, allowed values) entries, bound to the property name to look up.
    /// </summary>
    [Serializable]
    internal sealed class MatchPropertyValues : OptimizedClosures.FSharpFunc<string, FSharpList<string>, FSharpOption<FSharpList<string>>>
    {
      /// <summary>
      /// Property name to match against each entry.
      /// </summary>
      public string name;

      [DebuggerNonUserCode]
      internal MatchPropertyValues(string name)
      {
        this.name = name;
      }

      public override FSharpOption<FSharpList<string>> Invoke(string property, FSharpList<string> values)
      {
        // Matching ignores case, so a lookup for "filter" finds an entry stored as "Filter". If
        // several entries differ only by case, each one matches.
        if (property.Equals(name, StringComparison.OrdinalIgnoreCase))
        {
          return FSharpOption<FSharpList<string>>.Some(values);
        }

        return null;
      }
    }

    /// <summary>
    /// Builds a response for one allowed value of a named property.
    /// </summary>
    [Serializable]
    internal sealed class PropertyValueCompletion : FSharpFunc<string, CompletionResponse>
    {
      /// <summary>
      /// Property name the value belongs to; shown in the detail.
      /// </summary>
      public string name;

      [DebuggerNonUserCode]
      internal PropertyValueCompletion(string name)
      {
        this.name = name;
      }

      public override CompletionResponse Invoke(string value)
      {
        // For a property named Foo, the detail reads "Foo value". The format is rebuilt on each
        // call.
        string text = PrintfModule.PrintFormatToStringThen<FSharpFunc<string, string>>(new PrintfFormat<FSharpFunc<string, string>, Unit, string, string, string>("%s value")).Invoke(name);
        return CompletionResponse.NewDetailed(value, FSharpOption<string>.Some(text), null, CompletionCategory.Value);
      }
    }

    /// <summary>
    /// Lifts a single-item mapping to a whole list, keeping order. An empty list gives an empty
    /// list.
    /// </summary>
    [Serializable]
    internal sealed class MapCompletions : FSharpFunc<FSharpList<string>, FSharpList<CompletionResponse>>
    {
      /// <summary>
      /// Function applied to each string in the list.
      /// </summary>
      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      public FSharpFunc<string, CompletionResponse> mapping;

      [DebuggerNonUserCode]
      internal MapCompletions(FSharpFunc<string, CompletionResponse> mapping)
      {
        this.mapping = mapping;
      }

      public override FSharpList<CompletionResponse> Invoke(FSharpList<string> list)
      {
        return ListModule.Map<string, CompletionResponse>(mapping, list);
      }
    }

    /// <summary>
    /// Pairs a snapshot with the result of semanticSnapshot for it, giving the tuple input that
    /// SnapshotSymbolCompletions takes.
    /// </summary>
    [Serializable]
    internal sealed class WithSemanticSnapshot : FSharpFunc<PdxShaderProject.ShaderSnapshot, Tuple<PdxShaderProject.ShaderSnapshot, PdxShaderProject.ShaderSemanticSnapshot>>
    {
      [DebuggerNonUserCode]
      internal WithSemanticSnapshot()
      {
      }

      public override Tuple<PdxShaderProject.ShaderSnapshot, PdxShaderProject.ShaderSemanticSnapshot> Invoke(PdxShaderProject.ShaderSnapshot snapshot)
      {
        // semanticSnapshot is called once per snapshot each time this runs; nothing is cached
        // here.
        return new Tuple<PdxShaderProject.ShaderSnapshot, PdxShaderProject.ShaderSemanticSnapshot>(snapshot, PdxShaderProject.semanticSnapshot(snapshot));
      }

      internal static readonly PdxShaderFeatures.WithSemanticSnapshot Instance = new PdxShaderFeatures.WithSemanticSnapshot();
    }

    /// <summary>
    /// Final stage of a scalar-type format: forwards the remaining int argument to the wrapped
    /// function.
    /// </summary>
    [Serializable]
    internal sealed class ScalarTypeFormatTail : FSharpFunc<int, string>
    {
      /// <summary>
      /// Function that takes the last int argument and returns the formatted string.
      /// </summary>
      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      public FSharpFunc<int, string> inner;

      [DebuggerNonUserCode]
      internal ScalarTypeFormatTail(FSharpFunc<int, string> inner)
      {
        this.inner = inner;
      }

      public override string Invoke(int value)
      {
        return inner.Invoke(value);
      }
    }

    [Serializable]
    internal sealed partial class ScalarTypeFormat : FSharpFunc<PdxShaderHlsl.ScalarKind, FSharpFunc<int, string>>
    {
      /// <summary>
      /// Curried format function that takes a ScalarKind first and then an int.
      /// </summary>
      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      public FSharpFunc<PdxShaderHlsl.ScalarKind, FSharpFunc<int, string>> inner;

      [DebuggerNonUserCode]
      internal ScalarTypeFormat(FSharpFunc<PdxShaderHlsl.ScalarKind, FSharpFunc<int, string>> inner)
      {
        this.inner = inner;
      }
    }
  }
}
