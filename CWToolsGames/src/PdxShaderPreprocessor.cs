/*
 * Reads the conditional directives of a parsed shader and turns them into regions of text, each
 * tagged with the condition under which it is present, plus diagnostics for unbalanced chains.
 * analyze walks the token list once with a stack of open chains. It parses each #if, #ifdef or
 * #ifndef condition into a PresenceCondition tree and derives the conditions of #elif and #else
 * branches from the ones before them. Nested chains fold the enclosing branch's full condition
 * into their own, so each region carries everything it depends on. isEnabled evaluates such a tree
 * against a platform variant's defines, and symbols lists the names a tree tests.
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
            /// <summary>
            /// Built for a bare name, for defined(X) and defined X, and by #ifdef and #ifndef from
            /// the directive's leading identifier.
            /// </summary>
            public sealed record Defined(string name) : PresenceCondition;
            public sealed record Not(PresenceCondition inner) : PresenceCondition;
            public sealed record And(PresenceCondition left, PresenceCondition right) : PresenceCondition;
            public sealed record Or(PresenceCondition left, PresenceCondition right) : PresenceCondition;
            /// <summary>
            /// Keeps the whole raw condition text, from which symbols still pulls identifiers.
            /// </summary>
            public sealed record Opaque(string text) : PresenceCondition;
        }

        /// <summary>A stretch of text that is present only when Condition holds.</summary>
        public sealed record PresenceRegion(PresenceCondition Condition, TextSpan Span);

        /// <summary>
        /// Code is one of three values. CWFX201 is a closing or continuing directive with no open
        /// chain, CWFX202 is #elif or #else after #else, and CWFX203 is a chain left open at the
        /// end.
        /// </summary>
        public sealed record PreprocessorDiagnostic(string Code, string Message, TextSpan Span);

        /// <summary>
        /// analyze returns both lists sorted by span start.
        /// </summary>
        public sealed record PreprocessorResult(FSharpList<PreprocessorDiagnostic> diagnostics, FSharpList<PresenceRegion> regions);

        public sealed record MacroDefinition(string Name, FSharpOption<string> Value);

        /// <summary>
        /// isEnabled looks only at the keys of Defines; the values play no part.
        /// </summary>
        public sealed record PlatformVariant(string Name, FSharpMap<string, string> Defines);

        /// <summary>
        /// Two variants, each defining two names, so a condition on either name is enabled under
        /// that variant.
        /// </summary>
        private static readonly FSharpList<PlatformVariant> platformVariants = ListModule.OfSeq(new[]
        {
            new PlatformVariant("PDX_OPENGL", MapModule.OfSeq(new[] { Tuple.Create("PDX_OPENGL", "1"), Tuple.Create("PDX_GLSL", "1") })),
            new PlatformVariant("PDX_DIRECTX_11", MapModule.OfSeq(new[] { Tuple.Create("PDX_DIRECTX_11", "1"), Tuple.Create("PDX_HLSL", "1") }))
        });

        public static FSharpList<PlatformVariant> defaultPlatformVariants => platformVariants;

        /// <summary>The define names the condition tests.</summary>
        public static FSharpSet<string> symbols(PresenceCondition condition)
        {
            // An ordinal sorted set lists a name tested twice only once, in an order that does not
            // depend on culture.
            var names = new SortedSet<string>(StringComparer.Ordinal);
            void collect(PresenceCondition c)
            {
                switch (c)
                {
                    case PresenceCondition.Defined d: names.Add(d.name); break;
                    case PresenceCondition.Not n: collect(n.inner); break;
                    case PresenceCondition.And a: collect(a.left); collect(a.right); break;
                    case PresenceCondition.Or o: collect(o.left); collect(o.right); break;
                    case PresenceCondition.Opaque q:
                        // Opaque text is scanned for identifier-shaped words, and the defined
                        // operator itself is skipped. For FOO > 1 && defined(BAR) this yields BAR
                        // and FOO; 1 is not picked up because it does not start with a letter or
                        // underscore.
                        foreach (Match m in Regex.Matches(q.text, @"[A-Za-z_]\w*"))
                            if (m.Value != "defined") names.Add(m.Value);
                        break;
                }
            }
            collect(condition);
            return new FSharpSet<string>(names);
        }

        /// <summary>An expression that is not understood counts as true, so nothing is hidden by guesswork.</summary>
        internal static bool isEnabled(PresenceCondition condition, PlatformVariant variant) => condition switch
        {
            PresenceCondition.Defined d => variant.Defines.ContainsKey(d.name),
            PresenceCondition.Not n => !isEnabled(n.inner, variant),
            PresenceCondition.And a => isEnabled(a.left, variant) && isEnabled(a.right, variant),
            PresenceCondition.Or o => isEnabled(o.left, variant) || isEnabled(o.right, variant),
            _ => true
        };

        /// <summary>One #if ... #endif chain still open: its branch being read and the ones before it.</summary>
        private sealed class Chain
        {
            /// <summary>
            /// Span of the opening directive, where CWFX203 is placed if the chain is never closed.
            /// </summary>
            internal TextSpan opening;
            /// <summary>
            /// The full condition of the enclosing branch when this chain opened, or null at top
            /// level.
            /// </summary>
            internal PresenceCondition outer;
            /// <summary>
            /// Condition of the branch being read, already excluding the earlier branches of this
            /// chain.
            /// </summary>
            internal PresenceCondition current;
            /// <summary>
            /// Disjunction of every condition tested so far in this chain, which #elif and #else
            /// negate. After #if A and #elif B it is Or(A, B).
            /// </summary>
            internal PresenceCondition previous;
            /// <summary>
            /// Offset just past the directive that opened the current branch, where that branch's
            /// region starts.
            /// </summary>
            internal int bodyStart;
            internal bool seenElse;
            /// <summary>
            /// Under #if A, a nested #ifdef B gets And(Defined A, Defined B). Deeper nesting chains
            /// the And further, because outer is itself a full condition.
            /// </summary>
            internal PresenceCondition full => outer == null ? current : new PresenceCondition.And(outer, current);
        }

        /// <summary>
        /// Each branch becomes one region running from the end of its opening directive to the
        /// start of the directive that ends it. The directive lines therefore lie outside every
        /// region of their own chain. For example, #if A, text, #else, text, #endif gives one
        /// region under Defined A and one under Not(Defined A).
        /// </summary>
        public static PreprocessorResult analyze(ShaderSyntaxTree tree)
        {
            var diagnostics = new List<PreprocessorDiagnostic>();
            var regions = new List<PresenceRegion>();
            var open = new Stack<Chain>();
            void closeBranch(Chain chain, int end) => regions.Add(new PresenceRegion(chain.full, new TextSpan(chain.bodyStart, end)));
            foreach (var token in tree.tokens)
            {
                // A token whose first word is none of the six handled below is ignored.
                var (word, rest) = directiveParts(token);
                rest = stripComment(rest);
                switch (word)
                {
                    case "if":
                    case "ifdef":
                    case "ifndef":
                        // #ifndef X becomes Not(Defined X), while #if goes through the full
                        // expression parser.
                        var condition = word == "if" ? parseCondition(rest) : word == "ifdef" ? nameCondition(rest) : new PresenceCondition.Not(nameCondition(rest));
                        // previous starts as the opening condition so that the first #elif or
                        // #else can negate it. outer is the enclosing chain's full condition at
                        // this moment.
                        open.Push(new Chain { opening = token.span, outer = open.Count == 0 ? null : open.Peek().full, current = condition, previous = condition, bodyStart = token.span.End });
                        break;
                    case "elif":
                    case "else":
                    case "endif":
                        if (open.Count == 0)
                        {
                            diagnostics.Add(new PreprocessorDiagnostic("CWFX201", "#" + word + " without #if", token.span));
                            break;
                        }
                        var chain = open.Peek();
                        // Every elif, else and endif ends the branch before it, so that branch's
                        // region is recorded before the chain changes.
                        closeBranch(chain, token.span.Start);
                        if (word == "endif")
                        {
                            open.Pop();
                            break;
                        }
                        // After CWFX202 is reported, the directive is still applied, so later text
                        // keeps getting regions.
                        if (chain.seenElse)
                            diagnostics.Add(new PreprocessorDiagnostic("CWFX202", "#" + word + " after #else", token.span));
                        if (word == "elif")
                        {
                            var e = parseCondition(rest);
                            // For #if A then #elif B, the second branch is And(Not(A), B) and
                            // previous grows to Or(A, B). A third #elif C then gets And(Not(Or(A,
                            // B)), C).
                            chain.current = new PresenceCondition.And(new PresenceCondition.Not(chain.previous), e);
                            chain.previous = new PresenceCondition.Or(chain.previous, e);
                        }
                        else
                        {
                            // #else takes whatever no earlier branch covered; previous is left as
                            // it is.
                            chain.current = new PresenceCondition.Not(chain.previous);
                            chain.seenElse = true;
                        }
                        // The next branch's body starts after this directive.
                        chain.bodyStart = token.span.End;
                        break;
                }
            }
            // Chains still open at the end are closed innermost first at the end of the root span,
            // and each one gets its own CWFX203.
            while (open.Count > 0)
            {
                var chain = open.Pop();
                closeBranch(chain, tree.root.Span.End);
                diagnostics.Add(new PreprocessorDiagnostic("CWFX203", "#if without #endif", chain.opening));
            }
            // OrderBy is stable, so items with the same start keep the order in which they were
            // found.
            return new PreprocessorResult(
                ListModule.OfSeq(diagnostics.OrderBy(d => d.Span.Start)),
                ListModule.OfSeq(regions.OrderBy(r => r.Span.Start)));
        }

        private static string stripComment(string text)
        {
            var line = text.IndexOf("//", StringComparison.Ordinal);
            return Regex.Replace(line < 0 ? text : text.Substring(0, line), @"/\*.*?(\*/|$)", " ", RegexOptions.Singleline).Trim();
        }

        private static PresenceCondition nameCondition(string text)
        {
            // Only a leading identifier counts, so #ifdef FOO extra tests FOO. Text that does not
            // start with a letter or underscore becomes Opaque.
            var m = Regex.Match(text, @"^[A-Za-z_]\w*");
            return m.Success ? new PresenceCondition.Defined(m.Value) : new PresenceCondition.Opaque(text);
        }

        /// <summary>
        /// defined(X), defined X, a bare X, !, &amp;&amp;, || and parentheses; any other expression
        /// is Opaque as a whole.
        /// </summary>
        private static PresenceCondition parseCondition(string text)
        {
            // The tokenizer keeps != as one word so it cannot be read as a negation. Any other
            // lone non-space character is its own word, which the grammar then rejects.
            var words = new List<string>();
            foreach (Match m in Regex.Matches(text, @"\s*(\|\||&&|!=|!|\(|\)|[A-Za-z_]\w*|\S)"))
                words.Add(m.Groups[1].Value);
            var p = 0;
            string peek() => p < words.Count ? words[p] : null;
            bool isName(string w) => w != null && Regex.IsMatch(w, @"^[A-Za-z_]\w*$");
            // Handles !, parentheses, defined with or without parentheses, and bare names. On
            // anything else it returns null, and that null passes up through every caller.
            PresenceCondition unary()
            {
                var w = peek();
                if (w == "!")
                {
                    p++;
                    var inner = unary();
                    return inner == null ? null : new PresenceCondition.Not(inner);
                }
                if (w == "(")
                {
                    p++;
                    var inner = or();
                    // A missing closing parenthesis fails the whole parse.
                    if (inner == null || peek() != ")") return null;
                    p++;
                    return inner;
                }
                if (w == "defined")
                {
                    p++;
                    var paren = peek() == "(";
                    if (paren) p++;
                    if (!isName(peek())) return null;
                    var name = words[p++];
                    if (paren && peek() != ")") return null;
                    if (paren) p++;
                    return new PresenceCondition.Defined(name);
                }
                if (!isName(w)) return null;
                p++;
                return new PresenceCondition.Defined(w);
            }
            // A left-associative loop: A && B && C builds And(And(A, B), C). A failed right
            // operand sets left to null, which ends the loop.
            PresenceCondition binary(string op, Func<PresenceCondition> operand, Func<PresenceCondition, PresenceCondition, PresenceCondition> make)
            {
                var left = operand();
                while (left != null && peek() == op)
                {
                    p++;
                    var right = operand();
                    left = right == null ? null : make(left, right);
                }
                return left;
            }
            PresenceCondition and() => binary("&&", unary, (l, r) => new PresenceCondition.And(l, r));
            // || is parsed over && operands, so && binds tighter. defined(A) && !B || C gives
            // Or(And(Defined A, Not(Defined B)), Defined C).
            PresenceCondition or() => binary("||", and, (l, r) => new PresenceCondition.Or(l, r));
            var result = or();
            // Words left over also count as failure. A != B parses A, stops at !=, and the whole
            // text becomes Opaque.
            return result != null && p == words.Count ? result : new PresenceCondition.Opaque(text);
        }
    }
}
