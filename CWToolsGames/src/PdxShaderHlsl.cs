/*
 * Walks the HLSL regions of a shader syntax tree in text order and records declared symbols, each
 * name use with the id it most likely stands for, nested brace scopes and bracket-balance
 * diagnostics. For each region the analyzer keeps only that region's code tokens, pairs its
 * brackets into an index map, then makes one left-to-right pass that keeps a stack of open braces
 * and a little statement state to tell declarations from uses. Results, locals and the scope
 * counter carry over between regions; the token list, bracket map and brace stack are rebuilt for
 * each one.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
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
        /// Values are given explicitly, so adding a member cannot renumber the existing ones.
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
            /// <summary>
            /// Prints the bare type text, such as float4, instead of the record's generated member
            /// listing.
            /// </summary>
            public override string ToString() => Name;
        }

        public sealed record HlslParameter(string Name, HlslType Type);

        /// <summary>
        /// Id is "hlsl:" plus the name for macros and top-level kinds, so same-named globals share
        /// one id; fields, parameters and locals get path, start offset and name instead.
        /// Parameters is filled only for functions.
        /// </summary>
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

        /// <summary>
        /// Parent is None only for scope 0, the whole text; brace scopes from every region draw
        /// their ids from one counter that starts at 1.
        /// </summary>
        public sealed record HlslScope(int Id, TextSpan Span, FSharpOption<int> Parent);

        /// <summary>
        /// Every diagnostic raised here uses code CWFX301, for bracket mismatches.
        /// </summary>
        public sealed record HlslDiagnostic(string Code, string Message, TextSpan Span);

        public sealed record HlslAnalysis(
            FSharpList<HlslSymbol> Symbols,
            FSharpList<HlslReference> References,
            FSharpList<HlslScope> Scopes,
            FSharpList<HlslDiagnostic> diagnostics);

        /// <summary>
        /// Never throws: a region that trips the analysis keeps what was found before the fault.
        /// </summary>
        public static HlslAnalysis analyze(string filepath, ShaderSyntaxTree tree)
        {
            var a = new Analyzer(filepath);
            // A null tree gives no tokens and no regions, and only scope 0 spanning [0, 0).
            var tokens = tree?.tokens ?? Array.Empty<ShaderToken>();
            // The global scope reaches whichever ends later, the root node or the last token: a
            // root ending at 500 and a last token ending at 480 give [0, 500).
            var textEnd = Math.Max(tree?.root?.Span.End ?? 0, tokens.Length > 0 ? tokens[tokens.Length - 1].span.End : 0);
            a.scopes.Add(new HlslScope(0, new TextSpan(0, textEnd), null));
            var regions = new List<ShaderSyntaxNode>();
            collectRegions(tree?.root, regions);
            // Sorting by start makes scope ids, symbols and references come out in text order
            // across regions.
            foreach (var region in regions.OrderBy(r => r.Span.Start))
            {
                // A region that throws keeps whatever it had already added to the shared lists;
                // the next region rebuilds its own token state, so its scan is unaffected.
                try { a.region(region, tokens); }
                catch (Exception) { }
            }
            return new HlslAnalysis(
                ListModule.OfSeq(a.symbols),
                ListModule.OfSeq(a.references),
                ListModule.OfSeq(a.scopes),
                ListModule.OfSeq(a.diagnostics.OrderBy(d => d.Span.Start)));
        }

        private static void collectRegions(ShaderSyntaxNode node, List<ShaderSyntaxNode> acc)
        {
            if (node == null) return;
            // A region's children are not searched, so no region is collected a second time
            // through an enclosing one.
            if (node.Kind == ShaderNodeKind.HlslRegion) { acc.Add(node); return; }
            if (node.children == null) return;
            foreach (var child in node.children) collectRegions(child, acc);
        }

        /// <summary>
        /// Qualifiers skipped before a declaration's or parameter's type; matched ordinally and
        /// only on non-symbol tokens.
        /// </summary>
        private static readonly HashSet<string> modifiers = new(StringComparer.Ordinal)
        {
            "in", "out", "inout", "uniform", "const", "static", "extern", "shared", "volatile", "groupshared",
            "nointerpolation", "linear", "centroid", "noperspective", "sample", "row_major", "column_major",
            "inline", "precise", "snorm", "unorm", "export"
        };

        /// <summary>
        /// Matches only a #define and captures its name; for a function-like macro such as #define
        /// F(x) the name stops before the parenthesis, and other directives never match.
        /// </summary>
        private static readonly Regex defineName = new(@"^#\s*define\s+([A-Za-z_]\w*)", RegexOptions.CultureInvariant);

        /// <summary>What a brace body declares: top-level things, locals, struct fields or cbuffer members.</summary>
        private enum Context { Top, Block, Struct, Cbuffer }

        /// <summary>An open brace: either a scope, or an initializer list (Scope = -1) that only nests.</summary>
        private readonly record struct Brace(int Open, int Scope, Context Context, int SavedDepth);

        private sealed class Analyzer
        {
            private readonly string path;
            internal readonly List<HlslSymbol> symbols = new();
            internal readonly List<HlslReference> references = new();
            internal readonly List<HlslScope> scopes = new();
            internal readonly List<HlslDiagnostic> diagnostics = new();
            // Fields, parameters and locals: what a reference resolves to before falling back to a global id.
            private readonly List<HlslSymbol> locals = new();
            /// <summary>
            /// Starts at 1 because scope 0 is the global scope added by analyze, and is never
            /// reset, so scope ids stay unique across regions.
            /// </summary>
            private int nextScope = 1;

            /// <summary>
            /// Code tokens of the current region only, with trivia and preprocessor lines removed
            /// and double brackets split; every token index in this class points into it.
            /// </summary>
            private List<ShaderToken> ts;
            /// <summary>
            /// For each token index, the index of its paired bracket, or -1 when the token is no
            /// bracket or has no partner.
            /// </summary>
            private int[] match;
            /// <summary>
            /// End offset of the current region, used as the end of any scope or call whose closer
            /// is missing.
            /// </summary>
            private int regionEnd;
            private List<Brace> braces;

            internal Analyzer(string path) { this.path = path; }

            /// <summary>
            /// Out-of-range indexes read as empty text or false, so callers probe i - 1 and i + 1
            /// at the edges without their own bounds checks.
            /// </summary>
            private string text(int i) => i >= 0 && i < ts.Count ? ts[i].text : "";
            private bool isSymbol(int i, string s) => i >= 0 && i < ts.Count && ts[i].kind == ShaderTokenKind.Symbol && ts[i].text == s;
            private bool isIdentifier(int i) => i >= 0 && i < ts.Count && ts[i].kind == ShaderTokenKind.Identifier;
            /// <summary>
            /// Initializer-list braces are passed over; the base brace pushed by scan is never
            /// popped, so these always find a scope, 0 at a region's top level.
            /// </summary>
            private int currentScope => braces.LastOrDefault(b => b.Scope >= 0).Scope;
            private Context context => braces.LastOrDefault(b => b.Scope >= 0).Context;

            internal void region(ShaderSyntaxNode region, ShaderToken[] all)
            {
                var span = region.Span;
                regionEnd = span.End;
                ts = new List<ShaderToken>();
                foreach (var tok in all)
                {
                    // Only tokens lying wholly inside the region are kept; one straddling either
                    // edge is dropped.
                    if (tok.span.Start < span.Start || tok.span.End > span.End) continue;
                    switch (tok.kind)
                    {
                        case ShaderTokenKind.Preprocessor:
                            // A #define inside the region becomes a macro symbol; preprocessor
                            // lines never reach ts, so their text yields no references.
                            macro(tok);
                            continue;
                        case ShaderTokenKind.Whitespace:
                        case ShaderTokenKind.NewLine:
                        case ShaderTokenKind.LineComment:
                        case ShaderTokenKind.BlockComment:
                            continue;
                    }
                    if (tok.kind == ShaderTokenKind.Symbol && (tok.text == "[[" || tok.text == "]]"))
                    {
                        // The region's own opening and closing delimiters are dropped.
                        if ((tok.text == "[[" && tok.span.Start == span.Start) || (tok.text == "]]" && tok.span.End == span.End)) continue;
                        // Inside HLSL, a[b[0]] lexes a "]]": it is two brackets.
                        var one = tok.text.Substring(0, 1);
                        // Example: a "]]" spanning [20, 22) becomes "]" at [20, 21) and "]" at
                        // [21, 22), so each can pair with its own "[".
                        ts.Add(new ShaderToken(ShaderTokenKind.Symbol, one, new TextSpan(tok.span.Start, tok.span.Start + 1)));
                        ts.Add(new ShaderToken(ShaderTokenKind.Symbol, one, new TextSpan(tok.span.Start + 1, tok.span.End)));
                        continue;
                    }
                    ts.Add(tok);
                }
                // Brackets must be paired before scan, which reads match for scope ends,
                // attributes, semantics and call spans.
                matchBrackets();
                scan();
            }

            private void macro(ShaderToken tok)
            {
                var m = defineName.Match(tok.text);
                if (!m.Success) return;
                var g = m.Groups[1];
                // The group index is relative to the token text, so it is shifted by the token
                // start: "#define FOO 1" at offset 100 names FOO at [108, 111).
                var nameSpan = new TextSpan(tok.span.Start + g.Index, tok.span.Start + g.Index + g.Length);
                // Macros always land in scope 0 and share the "hlsl:" id with any top-level
                // declaration of the same name.
                symbols.Add(new HlslSymbol("hlsl:" + g.Value, g.Value, HlslSymbolKind.MacroSymbol, new HlslType("macro"), nameSpan, 0, FSharpList<HlslParameter>.Empty));
            }

            /// <summary>
            /// A closer pairs with the nearest opener of its kind, and openers it passes over are
            /// unclosed; a closer with no such opener is unexpected.
            /// </summary>
            private void matchBrackets()
            {
                match = Enumerable.Repeat(-1, ts.Count).ToArray();
                var stack = new List<int>();
                for (var i = 0; i < ts.Count; i++)
                {
                    if (ts[i].kind != ShaderTokenKind.Symbol) continue;
                    var x = ts[i].text;
                    if (x == "(" || x == "[" || x == "{") { stack.Add(i); continue; }
                    var open = x == ")" ? "(" : x == "]" ? "[" : x == "}" ? "{" : null;
                    if (open == null) continue;
                    // Example: in "{ ( }" the "}" passes over the "(" on the stack, pairs with
                    // "{", and the "(" is reported unclosed.
                    var at = stack.FindLastIndex(j => ts[j].text == open);
                    if (at < 0)
                    {
                        diagnostics.Add(new HlslDiagnostic("CWFX301", $"Unexpected '{x}'", ts[i].span));
                        continue;
                    }
                    for (var k = stack.Count - 1; k > at; k--) unclosed(stack[k]);
                    match[stack[at]] = i;
                    match[i] = stack[at];
                    // Drops the paired opener and everything above it, which was just reported, so
                    // no opener is reported twice.
                    stack.RemoveRange(at, stack.Count - at);
                }
                foreach (var j in stack) unclosed(j);
            }

            private void unclosed(int i) => diagnostics.Add(new HlslDiagnostic("CWFX301", $"Unclosed '{ts[i].text}'", ts[i].span));

            /// <summary>
            /// The start offset keeps same-named locals apart: in file P, a uv declared at offset
            /// 120 gets "P:120:uv".
            /// </summary>
            private string localId(ShaderToken name) => path + ":" + name.span.Start + ":" + name.text;

            private HlslSymbol declare(ShaderToken name, HlslSymbolKind kind, string type, int scope, FSharpList<HlslParameter> parameters = null)
            {
                // Only these three kinds are kept in locals for resolve; structs, functions,
                // typedefs, globals, resources and samplers take the shared top-level id.
                var local = kind == HlslSymbolKind.Variable || kind == HlslSymbolKind.Parameter || kind == HlslSymbolKind.Field;
                var symbol = new HlslSymbol(local ? localId(name) : "hlsl:" + name.text, name.text, kind, new HlslType(type), name.span, scope,
                    parameters ?? FSharpList<HlslParameter>.Empty);
                symbols.Add(symbol);
                if (local) locals.Add(symbol);
                return symbol;
            }

            /// <summary>The index after a template argument list such as &lt;float4&gt;, or i when there is none.</summary>
            private int skipTemplate(int i)
            {
                if (!isSymbol(i, "<")) return i;
                var depth = 0;
                for (var j = i; j < ts.Count; j++)
                {
                    var x = ts[j].text;
                    if (x == "<") depth++;
                    else if (x == ">") depth--;
                    else if (x == ">>") depth -= 2;
                    else if (x != "," && ts[j].kind != ShaderTokenKind.Identifier && ts[j].kind != ShaderTokenKind.Number) return i;
                    // Returns once the first "<" balances: "<", "float4", ">" ends at depth 0 and
                    // gives i + 3; in Buffer<vector<float, 4>> the ">>" closes two levels at once;
                    // dropping below 0 means no template.
                    if (depth <= 0) return depth == 0 ? j + 1 : i;
                }
                return i;
            }

            /// <summary>
            /// Joins token texts with nothing between them, so Texture2D, &lt;, float4, &gt; gives
            /// "Texture2D&lt;float4&gt;"; to is exclusive.
            /// </summary>
            private string typeText(int from, int to) => string.Concat(Enumerable.Range(from, to - from).Select(text));

            private void scan()
            {
                braces = new List<Brace> { new Brace(-1, 0, Context.Top, 0) };
                // Indexes of the ")" closing an if, for, while or switch condition; reaching one
                // starts a new statement, the possibly unbraced body.
                var controlParens = new HashSet<int>();
                var statementStart = true;
                // Non-null while a declaration's type still applies, so names after commas share
                // it; declDepth is the bracket depth where it began and declInit marks that an "="
                // has been seen.
                string declType = null;
                var declKind = HlslSymbolKind.Variable;
                int declDepth = 0, depth = 0;
                var declInit = false;
                // Set by a struct, cbuffer or function header and taken by the next scope brace,
                // or dropped at ";".
                Context? pendingContext = null;
                List<(HlslParameter parameter, ShaderToken name)> pendingParameters = null;
                var n = ts.Count;
                var i = 0;
                while (i < n)
                {
                    var t = ts[i];
                    var x = t.text;
                    var symbol = t.kind == ShaderTokenKind.Symbol;
                    if (symbol && x == "{")
                    {
                        var inInit = braces[braces.Count - 1].Scope < 0;
                        // Example: in "float a[2] = { 1, 2 };" the brace follows "=", so it opens
                        // an initializer list, not a scope; the inner braces of "{ {1, 2}, {3, 4}
                        // }" follow "{" or ",".
                        if (isSymbol(i - 1, "=") || (inInit && (isSymbol(i - 1, "{") || isSymbol(i - 1, ","))))
                        {
                            braces.Add(new Brace(i, -1, context, depth));
                            depth++;
                            i++;
                            continue;
                        }
                        var id = nextScope++;
                        // An unmatched "{" makes a scope running to the region end.
                        var end = match[i] >= 0 ? ts[match[i]].span.End : regionEnd;
                        scopes.Add(new HlslScope(id, new TextSpan(t.span.Start, end), FSharpOption<int>.Some(currentScope)));
                        braces.Add(new Brace(i, id, pendingContext ?? Context.Block, depth));
                        if (pendingParameters != null)
                        {
                            // Function parameters are declared in the body's scope, so uses inside
                            // the body resolve to them.
                            foreach (var p in pendingParameters) declare(p.name, HlslSymbolKind.Parameter, p.parameter.Type.Name, id);
                        }
                        pendingContext = null;
                        pendingParameters = null;
                        // Depth counts open parens and brackets within the current scope only; the
                        // outer value waits in SavedDepth and comes back at "}".
                        depth = 0;
                        statementStart = true;
                        declType = null;
                        i++;
                        continue;
                    }
                    if (symbol && x == "}")
                    {
                        var at = match[i] >= 0 ? braces.FindLastIndex(b => b.Open == match[i]) : -1;
                        // Only a "}" whose opener is still on the stack is acted on, and at > 0
                        // keeps the base brace; anything left open above it is dropped with it.
                        if (at > 0)
                        {
                            var brace = braces[at];
                            braces.RemoveRange(at, braces.Count - at);
                            depth = brace.SavedDepth;
                            // Closing an initializer list keeps the declaration going, so "float
                            // a[2] = {1, 2}, b;" still declares b.
                            if (brace.Scope >= 0)
                            {
                                statementStart = true;
                                declType = null;
                            }
                        }
                        i++;
                        continue;
                    }
                    if (symbol && x == ";")
                    {
                        // A ";" ends any declaration and cancels a pending header, such as the
                        // struct context from a forward "struct S;".
                        statementStart = true;
                        declType = null;
                        pendingContext = null;
                        pendingParameters = null;
                        i++;
                        continue;
                    }
                    if (symbol && x == "(")
                    {
                        var keyword = i > 0 && ts[i - 1].kind == ShaderTokenKind.Keyword ? ts[i - 1].text : "";
                        if ((keyword == "for" || keyword == "if" || keyword == "while" || keyword == "switch") && match[i] >= 0) controlParens.Add(match[i]);
                        // A for's initializer may declare the loop variable.
                        statementStart = keyword == "for";
                        depth++;
                        i++;
                        continue;
                    }
                    if (symbol && (x == ")" || x == "]"))
                    {
                        // Depth never goes below 0, even on a stray closer; after any ")" or "]"
                        // that does not close a control condition, the next token continues the
                        // current statement.
                        depth = Math.Max(0, depth - 1);
                        statementStart = controlParens.Contains(i);
                        i++;
                        continue;
                    }
                    if (symbol && x == "[")
                    {
                        // An attribute such as [unroll] or [numthreads(8, 8, 1)].
                        if (statementStart && match[i] >= 0)
                        {
                            i = match[i] + 1;
                            continue;
                        }
                        // An index bracket, or one not at a statement start, only raises depth.
                        depth++;
                        i++;
                        continue;
                    }
                    // Continuations count only at the depth where the declaration began: in "float
                    // a = f(b, c);" the comma sits one paren deeper, so c is not declared.
                    if (declType != null && depth == declDepth && symbol)
                    {
                        // Example: "float a, b;" declares b with the same kind and type "float".
                        if (x == "," && isIdentifier(i + 1))
                        {
                            declare(ts[i + 1], declKind, declType, currentScope);
                            declInit = false;
                            i += 2;
                            continue;
                        }
                        if (x == "=") declInit = true;
                        // declInit keeps a ternary's colon, as in "float a = c ? b : d;", from
                        // being read as a semantic.
                        if (x == ":" && !declInit)
                        {
                            // A semantic, register(t0) or packoffset(c0): no references in it.
                            i++;
                            while (i < n && !(ts[i].kind == ShaderTokenKind.Symbol && (ts[i].text is "=" or "," or ";" or "{" or "}")))
                                i = ts[i].text == "(" && match[i] > i ? match[i] + 1 : i + 1;
                            continue;
                        }
                    }
                    if (t.kind == ShaderTokenKind.Keyword && (x == "else" || x == "do"))
                    {
                        // Both are followed by a statement that may have no braces, so the next
                        // token is treated as its start.
                        statementStart = true;
                        i++;
                        continue;
                    }
                    if (statementStart)
                    {
                        // Cleared first: if no declaration shape is found, control falls through
                        // with i unchanged and the same token is checked as a reference below, as
                        // in "x = 1;".
                        statementStart = false;
                        var j = i;
                        while (j < n && modifiers.Contains(ts[j].text) && ts[j].kind != ShaderTokenKind.Symbol) j++;
                        if (j < n && ts[j].kind == ShaderTokenKind.Keyword && ts[j].text == "struct")
                        {
                            // The struct is declared with its own name as its type, and i moves
                            // past the name so it is not taken as a reference; the next "{" then
                            // opens a field scope.
                            if (isIdentifier(j + 1)) declare(ts[j + 1], HlslSymbolKind.StructSymbol, ts[j + 1].text, currentScope);
                            pendingContext = Context.Struct;
                            i = isIdentifier(j + 1) ? j + 2 : j + 1;
                            continue;
                        }
                        if (j < n && ts[j].kind == ShaderTokenKind.Keyword && (ts[j].text == "cbuffer" || ts[j].text == "tbuffer"))
                        {
                            pendingContext = Context.Cbuffer;
                            i = j + 1;
                            while (i < n && !isSymbol(i, "{") && !isSymbol(i, ";")) i++;
                            continue;
                        }
                        var typedef = j < n && ts[j].kind == ShaderTokenKind.Keyword && ts[j].text == "typedef";
                        if (typedef) j++;
                        if (isIdentifier(j) || (j < n && ts[j].kind == ShaderTokenKind.Keyword && ts[j].text == "void"))
                        {
                            var k = skipTemplate(j + 1);
                            while (typedef && isIdentifier(k + 1)) k++;
                            if (isIdentifier(k))
                            {
                                var type = typeText(j, k);
                                if (typedef)
                                {
                                    declare(ts[k], HlslSymbolKind.TypeSymbol, type, currentScope);
                                    i = k + 1;
                                    continue;
                                }
                                // A name followed by "(" is a function only at top level; inside a
                                // block the same shape is read as a variable declaration.
                                if (context == Context.Top && isSymbol(k + 1, "("))
                                {
                                    // An unmatched "(" takes parameters up to the region's last
                                    // token.
                                    var close = match[k + 1] >= 0 ? match[k + 1] : n;
                                    var parameters = parseParameters(k + 2, close);
                                    declare(ts[k], HlslSymbolKind.FunctionSymbol, type, currentScope, ListModule.OfSeq(parameters.Select(p => p.parameter)));
                                    i = close + 1;
                                    // The return semantic, up to the body or the prototype's ';'.
                                    while (i < n && !isSymbol(i, "{") && !isSymbol(i, ";") && !isSymbol(i, "}")) i++;
                                    // Only a body keeps the parameters pending; a prototype ending
                                    // in ";" declares the function alone.
                                    if (isSymbol(i, "{"))
                                    {
                                        pendingParameters = parameters;
                                        pendingContext = Context.Block;
                                    }
                                    continue;
                                }
                                // Top-level declarations are sorted by their first type token, so
                                // "Texture2D<float4> t;" gives a resource and "float4 c;" a global
                                // variable.
                                declKind = context switch
                                {
                                    Context.Struct => HlslSymbolKind.Field,
                                    Context.Block => HlslSymbolKind.Variable,
                                    Context.Cbuffer => HlslSymbolKind.GlobalVariableSymbol,
                                    _ => globalKind(ts[j].text)
                                };
                                declType = type;
                                declDepth = depth;
                                declInit = false;
                                // Only the first name is declared here; later ones come from the
                                // comma branch above while declType holds.
                                declare(ts[k], declKind, type, currentScope);
                                i = k + 1;
                                continue;
                            }
                        }
                    }
                    // A name right after "." is a member access and gets no reference.
                    if (t.kind == ShaderTokenKind.Identifier && !isSymbol(i - 1, "."))
                    {
                        var call = isSymbol(i + 1, "(");
                        // Names in PdxShaderFeatures.hlslTypes are skipped unless directly
                        // followed by "(", in which case they are recorded as calls.
                        if (call || !PdxShaderFeatures.hlslTypes.Contains(x)) reference(i, call);
                    }
                    i++;
                }
            }

            private static HlslSymbolKind globalKind(string type)
            {
                // Checks are ordinal: "SamplerState" is caught here since it does not start with
                // lowercase "sampler"; "StructuredBuffer" ends in Buffer and "Texture2D" starts
                // with Texture, both resources; "float4" falls to global variable.
                if (type == "SamplerState" || type == "SamplerComparisonState") return HlslSymbolKind.SamplerSymbol;
                return type.StartsWith("Texture", StringComparison.Ordinal) || type.StartsWith("RWTexture", StringComparison.Ordinal)
                       || type.StartsWith("sampler", StringComparison.Ordinal) || type.EndsWith("Buffer", StringComparison.Ordinal)
                    ? HlslSymbolKind.ResourceSymbol
                    : HlslSymbolKind.GlobalVariableSymbol;
            }

            /// <summary>The comma-separated, non-empty runs of tokens in [from, to), skipping nested brackets.</summary>
            private List<(int first, int last)> segments(int from, int to, bool stopAtStatement)
            {
                var result = new List<(int, int)>();
                int first = -1, last = -1;
                for (var j = from; j < to && j < ts.Count; j++)
                {
                    // stopAtStatement cuts an unclosed call's arguments at the end of its
                    // statement instead of running on to the region end.
                    if (stopAtStatement && (isSymbol(j, ";") || isSymbol(j, "{") || isSymbol(j, "}"))) break;
                    if (isSymbol(j, ","))
                    {
                        if (first >= 0) result.Add((first, last));
                        first = -1;
                        continue;
                    }
                    if (first < 0) first = j;
                    // A nested group is jumped only when its closer is inside the bound, so its
                    // commas don't split: "a, g(b, c), " gives two runs, a and g(b, c), and the
                    // trailing empty one is dropped.
                    if ((isSymbol(j, "(") || isSymbol(j, "[")) && match[j] > j && match[j] < to) j = match[j];
                    // last lands on a group's closer, so a run's span covers the whole group.
                    last = j;
                }
                if (first >= 0) result.Add((first, last));
                return result;
            }

            private List<(HlslParameter parameter, ShaderToken name)> parseParameters(int from, int to)
            {
                var result = new List<(HlslParameter, ShaderToken)>();
                foreach (var (first, last) in segments(from, to, false))
                {
                    var j = first;
                    while (j <= last && modifiers.Contains(ts[j].text) && ts[j].kind != ShaderTokenKind.Symbol) j++;
                    if (j > last || !(isIdentifier(j) || ts[j].kind == ShaderTokenKind.Keyword)) continue;
                    var k = skipTemplate(j + 1);
                    if (k > last || !isIdentifier(k)) continue;
                    // Example: "in float2 uv : TEXCOORD0" skips in, takes type float2 and name uv,
                    // and ignores the semantic; a segment with a type but no name, as in a
                    // prototype's "(float)", is dropped.
                    result.Add((new HlslParameter(ts[k].text, new HlslType(typeText(j, k))), ts[k]));
                }
                return result;
            }

            private void reference(int i, bool call)
            {
                var name = ts[i];
                var callSpan = name.span;
                var arguments = FSharpList<TextSpan>.Empty;
                if (call)
                {
                    var close = match[i + 1];
                    // With no closing ")" the call span ends at the region end, and the arguments
                    // stop at the statement's end.
                    callSpan = new TextSpan(name.span.Start, close >= 0 ? ts[close].span.End : regionEnd);
                    arguments = ListModule.OfSeq(segments(i + 2, close >= 0 ? close : ts.Count, close < 0)
                        .Select(s => new TextSpan(ts[s.first].span.Start, ts[s.last].span.End)));
                }
                // CandidateIds always holds exactly one id, from resolve at the point of use.
                references.Add(new HlslReference(name.text, name.span, callSpan, arguments, FSharpList<string>.Cons(resolve(name.text), FSharpList<string>.Empty)));
            }

            /// <summary>The innermost local of that name visible here, else the top-level id.</summary>
            private string resolve(string name)
            {
                for (var b = braces.Count - 1; b >= 0; b--)
                {
                    var scope = braces[b].Scope;
                    if (scope < 0) continue;
                    // Only locals declared earlier in the scan are found, and FindLast picks the
                    // latest, so a use before its local's declaration in the same block falls back
                    // to the top-level id.
                    var local = locals.FindLast(s => s.ScopeId == scope && s.Name == name);
                    if (local != null) return local.Id;
                }
                // The fallback is returned even when no top-level symbol of that name exists.
                return "hlsl:" + name;
            }
        }
    }
}
