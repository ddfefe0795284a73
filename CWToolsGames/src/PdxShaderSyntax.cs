/*
 * Turns shader source text into tokens, a tree of nodes and diagnostics, and returns a result on
 * any input. tokenize splits the text into tokens that cover every character, and it reports
 * unclosed strings and comments. parse drops the whitespace and newline tokens and hands the rest
 * to a Parser. The Parser's shared cursor p is advanced by items, item, block, region and includes
 * as they recurse through nested braces and [[ ]] regions. parse then scans the full token list
 * again for #define directives to collect macros. It returns the root, the lexer's diagnostics
 * followed by the parser's, the full token array and the macros.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.FSharp.Collections;
using Microsoft.FSharp.Core;

namespace CWTools.Games
{
    /// <summary>
    /// The shader DSL's syntax: a lossless lexer (every character of the text is in exactly one
    /// token, and spans are offsets into the original text) and an error-tolerant block parser.
    /// </summary>
    public static class PdxShaderSyntax
    {
        /// <summary>Offsets into the text; End is exclusive.</summary>
        public readonly struct TextSpan : IEquatable<TextSpan>
        {
            /// <summary>
            /// Start is inclusive; with the exclusive End, [3,7) covers the characters at offsets
            /// 3, 4, 5 and 6.
            /// </summary>
            public readonly int Start;
            public readonly int End;

            public TextSpan(int start, int end)
            {
                Start = start;
                End = end;
            }

            /// <summary>
            /// For [3,7) this gives 4; an empty span has Start equal to End.
            /// </summary>
            public int Length => End - Start;

            /// <summary>
            /// Value equality on both offsets, matching GetHashCode, so spans work as dictionary or
            /// set keys.
            /// </summary>
            public bool Equals(TextSpan other) => Start == other.Start && End == other.End;
            public override bool Equals(object obj) => obj is TextSpan other && Equals(other);
            public override int GetHashCode() => HashCode.Combine(Start, End);
            public override string ToString() => $"[{Start},{End})";
        }

        public enum ShaderTokenKind
        {
            Identifier,
            Keyword,
            Number,
            String,
            LineComment,
            BlockComment,
            Symbol,
            Preprocessor,
            Whitespace,
            NewLine
        }

        /// <summary>
        /// text is always the exact substring of the input that span covers, because both are built
        /// from the same start and end.
        /// </summary>
        public sealed record ShaderToken(ShaderTokenKind kind, string text, TextSpan span);

        /// <summary>The values are the tags the diagnostic codes are grouped by (CWFX101-104).</summary>
        public enum SyntaxDiagnosticKind
        {
            UnclosedString = 0,
            UnclosedComment = 1,
            UnclosedBlock = 2,
            UnclosedRegion = 3,
            UnexpectedCloser = 4,
            MissingName = 5
        }

        /// <summary>
        /// Span points at the offending text: the string or comment for lexer errors, the opening
        /// brace or [[ for unclosed blocks and regions, the stray closer, or the keyword missing
        /// its name.
        /// </summary>
        public sealed record SyntaxDiagnostic(SyntaxDiagnosticKind Kind, string Message, TextSpan Span);

        /// <summary>
        /// Tags 1 and 7-14 are the named blocks that declare something.
        /// </summary>
        public enum ShaderNodeKind
        {
            Document = 0,
            Effect = 1,
            Block = 2,
            Property = 3,
            HlslRegion = 4,
            FileDirective = 5,
            Preprocessor = 6,
            MainCode = 7,
            ConstantBuffer = 8,
            VertexStruct = 9,
            BlendState = 10,
            DepthStencilState = 11,
            RasterizerState = 12,
            Sampler = 13,
            TextureSampler = 14,
            Token = 15
        }

        public enum FileDirectiveKind
        {
            Includes
        }

        /// <summary>Named as the directive is written, so "#" + kind reads as the source does.</summary>
        public enum PreprocessorDirectiveKind
        {
            define,
            undef,
            include,
            ifdef,
            ifndef,
            @if,
            elif,
            @else,
            endif,
            error,
            pragma,
            line,
            unknown
        }

        /// <summary>
        /// value is the path with its quotes removed; the offsets are those of the quoted string
        /// token.
        /// </summary>
        public sealed record FileDirectiveInfo(FileDirectiveKind kind, string value, int startOffset, int endOffset);

        /// <summary>
        /// value is the directive text after the word, trimmed, or None when nothing follows; the
        /// offsets cover the whole directive token, continuation lines included.
        /// </summary>
        public sealed record PreprocessorDirectiveInfo(PreprocessorDirectiveKind kind, FSharpOption<string> value, int startOffset, int endOffset);

        /// <summary>
        /// keyword is the word before the block and name is the optional word or unquoted string
        /// after it; the offsets run from the keyword to just past the closing brace, or to the
        /// text end when the block is unclosed.
        /// </summary>
        public sealed record BlockHeaderInfo(string keyword, FSharpOption<string> name, int startOffset, int endOffset);

        /// <summary>
        /// Plain instances are the root, properties and [[ ]] regions; the nested subclasses carry
        /// what the other kinds need.
        /// </summary>
        public class ShaderSyntaxNode
        {
            public ShaderNodeKind Kind { get; }
            /// <summary>
            /// Holds the keyword, property name, region key or directive kind name, depending on
            /// the node; it is null, which is F#'s None, for the root, anonymous blocks, unnamed
            /// regions and Token nodes.
            /// </summary>
            public FSharpOption<string> Key { get; }
            public TextSpan Span { get; }
            /// <summary>
            /// Children are in source order and are built once by the parser as F# immutable lists.
            /// </summary>
            public FSharpList<ShaderSyntaxNode> children { get; }

            public ShaderSyntaxNode(ShaderNodeKind kind, FSharpOption<string> key, TextSpan span, FSharpList<ShaderSyntaxNode> children)
            {
                Kind = kind;
                Key = key;
                Span = span;
                this.children = children;
            }

            public sealed class FileDirective : ShaderSyntaxNode
            {
                public FileDirectiveInfo Item { get; }

                /// <summary>
                /// Key is always "Includes", the only FileDirectiveKind, and the node has no
                /// children.
                /// </summary>
                public FileDirective(FileDirectiveInfo item)
                    : base(ShaderNodeKind.FileDirective, FSharpOption<string>.Some(item.kind.ToString()), new TextSpan(item.startOffset, item.endOffset), FSharpList<ShaderSyntaxNode>.Empty)
                {
                    Item = item;
                }
            }

            public sealed class Preprocessor : ShaderSyntaxNode
            {
                public PreprocessorDirectiveInfo Item { get; }

                /// <summary>
                /// Key is the enum name, so #if yields "if" despite the @ escape in the enum.
                /// </summary>
                public Preprocessor(PreprocessorDirectiveInfo item)
                    : base(ShaderNodeKind.Preprocessor, FSharpOption<string>.Some(item.kind.ToString()), new TextSpan(item.startOffset, item.endOffset), FSharpList<ShaderSyntaxNode>.Empty)
                {
                    Item = item;
                }
            }

            public sealed class BlockHeader : ShaderSyntaxNode
            {
                public BlockHeaderInfo Item { get; }

                /// <summary>
                /// kind is the declared kind from the keyword table, or Block; Key is the keyword
                /// text, while the name lives in Item.
                /// </summary>
                public BlockHeader(ShaderNodeKind kind, BlockHeaderInfo item, FSharpList<ShaderSyntaxNode> children)
                    : base(kind, FSharpOption<string>.Some(item.keyword), new TextSpan(item.startOffset, item.endOffset), children)
                {
                    Item = item;
                }
            }

            public sealed class Token : ShaderSyntaxNode
            {
                /// <summary>
                /// Item1 is the lexed token unchanged; Item2 is the role it plays, which can differ
                /// from Item1.kind because strings holding a plain name, and block names of any
                /// kind, are marked Identifier.
                /// </summary>
                public ShaderToken Item1 { get; }
                public FSharpOption<ShaderTokenKind> Item2 { get; }

                public Token(ShaderToken item1, FSharpOption<ShaderTokenKind> item2)
                    : base(ShaderNodeKind.Token, null, item1.span, FSharpList<ShaderSyntaxNode>.Empty)
                {
                    Item1 = item1;
                    Item2 = item2;
                }
            }
        }

        /// <summary>
        /// tokens is the full lossless array with whitespace and newlines included; diagnostics
        /// list the lexer's first and then the parser's.
        /// </summary>
        public sealed record ShaderSyntaxTree(
            ShaderSyntaxNode root,
            FSharpList<SyntaxDiagnostic> diagnostics,
            ShaderToken[] tokens,
            FSharpList<PdxShaderPreprocessor.MacroDefinition> macros);

        /// <summary>
        /// The comparison is ordinal, so matching is case-sensitive and "If" lexes as an
        /// Identifier. The parser treats keywords and identifiers alike as words.
        /// </summary>
        internal static readonly HashSet<string> keywords = new(StringComparer.Ordinal)
        {
            "if", "else", "for", "while", "do", "return", "break", "continue", "discard", "switch", "case", "default",
            "struct", "cbuffer", "tbuffer", "typedef", "static", "const", "uniform", "volatile", "extern", "shared",
            "in", "out", "inout", "void", "true", "false", "inline", "register", "packoffset", "groupshared",
            "nointerpolation", "linear", "centroid", "noperspective", "sample", "row_major", "column_major"
        };

        /// <summary>
        /// Array.Find takes the first match, so each three-character operator comes before its
        /// two-character prefixes ("&lt;&lt;=" before "&lt;&lt;" and "&lt;="); any other character
        /// becomes a one-character Symbol.
        /// </summary>
        private static readonly string[] multiCharSymbols =
        {
            "[[", "]]", "<<=", ">>=", "==", "!=", "<=", ">=", "&&", "||", "++", "--", "+=", "-=", "*=", "/=", "%=",
            "&=", "|=", "^=", "<<", ">>", "->", "::"
        };

        /// <summary>
        /// Splits the text into tokens that, concatenated, give the text back. Unclosed strings and
        /// block comments run to the end of their line or the text and are reported.
        /// </summary>
        internal static Tuple<ShaderToken[], FSharpList<SyntaxDiagnostic>> tokenize(string text)
        {
            var tokens = new List<ShaderToken>();
            var diagnostics = new List<SyntaxDiagnostic>();
            // Stays true until a non-whitespace token appears on the current line; it starts true
            // so that a '#' at the very start of the text is a directive.
            var lineStart = true;
            var i = 0;
            while (i < text.Length)
            {
                var start = i;
                var c = text[i];
                ShaderTokenKind kind;
                // \r\n forms one two-character NewLine token; a lone \r or \n is one character.
                if (c == '\r' || c == '\n')
                {
                    i += c == '\r' && i + 1 < text.Length && text[i + 1] == '\n' ? 2 : 1;
                    kind = ShaderTokenKind.NewLine;
                }
                else if (c == ' ' || c == '\t' || c == '\f' || c == '\v')
                {
                    while (i < text.Length && (text[i] == ' ' || text[i] == '\t' || text[i] == '\f' || text[i] == '\v')) i++;
                    kind = ShaderTokenKind.Whitespace;
                }
                else if (c == '/' && i + 1 < text.Length && text[i + 1] == '/')
                {
                    // The comment stops before the line break, which becomes its own NewLine
                    // token.
                    i = endOfLine(text, i);
                    kind = ShaderTokenKind.LineComment;
                }
                else if (c == '/' && i + 1 < text.Length && text[i + 1] == '*')
                {
                    var close = text.IndexOf("*/", i + 2, StringComparison.Ordinal);
                    if (close < 0)
                    {
                        // An unclosed comment takes in the rest of the text, line breaks included,
                        // and the diagnostic covers all of it.
                        i = text.Length;
                        diagnostics.Add(new SyntaxDiagnostic(SyntaxDiagnosticKind.UnclosedComment, "Unclosed block comment", new TextSpan(start, i)));
                    }
                    else
                    {
                        i = close + 2;
                    }
                    kind = ShaderTokenKind.BlockComment;
                }
                else if (c == '"')
                {
                    i++;
                    while (i < text.Length && text[i] != '"' && text[i] != '\n' && text[i] != '\r')
                    {
                        // A backslash also skips the next character, so \" does not end the
                        // string; a backslash before a line break does not join lines.
                        i += text[i] == '\\' && i + 1 < text.Length && text[i + 1] != '\n' && text[i + 1] != '\r' ? 2 : 1;
                    }
                    // The loop stopped at a quote, a line break or the end of the text; only the
                    // quote closes the string, and an unclosed string ends before the line break.
                    if (i < text.Length && text[i] == '"')
                    {
                        i++;
                    }
                    else
                    {
                        diagnostics.Add(new SyntaxDiagnostic(SyntaxDiagnosticKind.UnclosedString, "Unclosed string", new TextSpan(start, i)));
                    }
                    kind = ShaderTokenKind.String;
                }
                else if (c == '#' && lineStart)
                {
                    // A backslash at the end of the line continues the directive on the next one.
                    i = endOfLine(text, i);
                    // i is past the '#', so text[i - 1] is valid. While the line ends in a
                    // backslash, the break is skipped (\r\n as one) and the scan goes on to the
                    // next line end. A line ending in a backslash followed by a line " 1"
                    // therefore forms one token spanning both lines.
                    while (i < text.Length && text[i - 1] == '\\')
                    {
                        i = endOfLine(text, i + (text[i] == '\r' && i + 1 < text.Length && text[i + 1] == '\n' ? 2 : 1));
                    }
                    kind = ShaderTokenKind.Preprocessor;
                }
                else if (char.IsDigit(c) || (c == '.' && i + 1 < text.Length && char.IsDigit(text[i + 1])))
                {
                    // Numbers take letters, digits, dots and underscores, so suffixes and hex
                    // digits stay in the token. A sign joins only right after e or E, and never in
                    // a 0x literal. "1.5e-3f" is one token, while "0x1e+2" splits into "0x1e", "+"
                    // and "2".
                    while (i < text.Length && (char.IsLetterOrDigit(text[i]) || text[i] == '.' || text[i] == '_'
                                               || ((text[i] == '+' || text[i] == '-') && (text[i - 1] == 'e' || text[i - 1] == 'E') && !text.Substring(start, i - start).StartsWith("0x", StringComparison.OrdinalIgnoreCase))))
                    {
                        i++;
                    }
                    kind = ShaderTokenKind.Number;
                }
                else if (char.IsLetter(c) || c == '_')
                {
                    while (i < text.Length && (char.IsLetterOrDigit(text[i]) || text[i] == '_')) i++;
                    // The keywords set alone decides between Keyword and Identifier.
                    kind = keywords.Contains(text.Substring(start, i - start)) ? ShaderTokenKind.Keyword : ShaderTokenKind.Identifier;
                }
                else
                {
                    // string.CompareOrdinal compares only the characters left in the text, so a
                    // symbol that would run past the end does not match.
                    var symbol = Array.Find(multiCharSymbols, s => string.CompareOrdinal(text, i, s, 0, s.Length) == 0);
                    i += symbol?.Length ?? 1;
                    kind = ShaderTokenKind.Symbol;
                }
                // Every branch advanced i by at least one, so the loop ends and the token texts
                // concatenate back to the input.
                tokens.Add(new ShaderToken(kind, text.Substring(start, i - start), new TextSpan(start, i)));
                // Whitespace keeps lineStart only if it was already set. Indentation before '#'
                // therefore still allows a directive, but in "x #y" the '#' is a Symbol.
                lineStart = kind == ShaderTokenKind.NewLine || (lineStart && kind == ShaderTokenKind.Whitespace);
            }
            return Tuple.Create(tokens.ToArray(), ListModule.OfSeq(diagnostics));
        }

        private static int endOfLine(string text, int i)
        {
            while (i < text.Length && text[i] != '\n' && text[i] != '\r') i++;
            // Returns the index of the first \r or \n at or after i, or text.Length; the break
            // itself is not included.
            return i;
        }

        /// <summary>
        /// Never throws: whatever the text, a tree comes back, with what was wrong as diagnostics.
        /// </summary>
        public static ShaderSyntaxTree parse(string filepath, string text)
        {
            // A null text is treated as empty, giving a Document node with span [0,0) and no
            // diagnostics.
            text ??= "";
            var lexed = tokenize(text);
            var tokens = lexed.Item1;
            // Only significant tokens reach the parser. Comments and directives are kept, but
            // whitespace and line breaks are dropped, so the parser sees no line structure.
            var parser = new Parser(text, Array.FindAll(tokens, t => t.kind != ShaderTokenKind.Whitespace && t.kind != ShaderTokenKind.NewLine));
            // top is true, so a stray '}' at this level is reported and skipped instead of ending
            // the parse.
            var children = parser.items(true);
            var macros = new List<PdxShaderPreprocessor.MacroDefinition>();
            // Walks every token, not the tree, so defines inside #ifdef branches, blocks or [[ ]]
            // regions are all collected, in source order.
            foreach (var token in tokens)
            {
                var (word, rest) = directiveParts(token);
                if (word != "define") continue;
                var nameLength = 0;
                while (nameLength < rest.Length && (char.IsLetterOrDigit(rest[nameLength]) || rest[nameLength] == '_')) nameLength++;
                // The name is the run of letters, digits and underscores right after the word; a
                // "#define" with nothing after it is skipped.
                if (nameLength == 0) continue;
                // The value is everything after the name, trimmed. "#define F(x) x*2" gives name F
                // and value "(x) x*2", and "#define FLAG" gives no value.
                var value = rest.Substring(nameLength).Trim();
                macros.Add(new PdxShaderPreprocessor.MacroDefinition(rest.Substring(0, nameLength), value.Length == 0 ? null : FSharpOption<string>.Some(value)));
            }
            // The root spans the whole text, including leading and trailing whitespace.
            var root = new ShaderSyntaxNode(ShaderNodeKind.Document, null, new TextSpan(0, text.Length), ListModule.OfSeq(children));
            return new ShaderSyntaxTree(root, ListModule.Append(lexed.Item2, ListModule.OfSeq(parser.diagnostics)), tokens, ListModule.OfSeq(macros));
        }

        /// <summary>
        /// A directive token's word (after '#') and the rest of its text trimmed; ("", "") for any
        /// other token.
        /// </summary>
        internal static (string word, string rest) directiveParts(ShaderToken token)
        {
            // Any token that is not a directive returns empty parts, so callers comparing the word
            // to "define" skip it.
            if (token.kind != ShaderTokenKind.Preprocessor) return ("", "");
            var text = token.text;
            // Index 0 is the '#'; spaces and tabs between it and the word are allowed, as in "#
            // ifdef X".
            var i = 1;
            while (i < text.Length && (text[i] == ' ' || text[i] == '\t')) i++;
            var start = i;
            while (i < text.Length && char.IsLetter(text[i])) i++;
            // The word is letters only, so "#ifdef(X)" gives word "ifdef" and rest "(X)"; rest is
            // trimmed at both ends.
            return (text.Substring(start, i - start), text.Substring(i).Trim());
        }

        /// <summary>
        /// Maps the word before a block to its node kind. Other words give a plain Block, and only
        /// the words listed here trigger the MissingName report.
        /// </summary>
        private static readonly Dictionary<string, ShaderNodeKind> declaringKeywords = new(StringComparer.Ordinal)
        {
            ["Effect"] = ShaderNodeKind.Effect, ["MainCode"] = ShaderNodeKind.MainCode, ["ConstantBuffer"] = ShaderNodeKind.ConstantBuffer,
            ["VertexStruct"] = ShaderNodeKind.VertexStruct, ["BlendState"] = ShaderNodeKind.BlendState,
            ["DepthStencilState"] = ShaderNodeKind.DepthStencilState, ["RasterizerState"] = ShaderNodeKind.RasterizerState,
            ["Sampler"] = ShaderNodeKind.Sampler, ["TextureSampler"] = ShaderNodeKind.TextureSampler
        };

        /// <summary>
        /// Strips a leading quote, and a trailing one if present. A quoted a gives a, an opening
        /// quote followed by a with no closing quote also gives a, and a lone quote gives an empty
        /// string.
        /// </summary>
        private static string unquote(string text) =>
            text.Length > 0 && text[0] == '"' ? text.Substring(1, text.Length > 1 && text[^1] == '"' ? text.Length - 2 : text.Length - 1) : text;

        /// <summary>
        /// A string holding a plain name is a reference like an identifier; other strings (paths,
        /// free text) are only strings.
        /// </summary>
        private static FSharpOption<ShaderTokenKind> role(ShaderToken token)
        {
            if (token.kind != ShaderTokenKind.String) return FSharpOption<ShaderTokenKind>.Some(token.kind);
            var content = unquote(token.text);
            // A plain name starts with a letter or underscore and contains only letters, digits
            // and underscores. A quoted MySampler becomes Identifier, while a quoted a/b.fxh or an
            // empty string stays String.
            var plainName = content.Length > 0 && (char.IsLetter(content[0]) || content[0] == '_')
                            && content.All(ch => char.IsLetterOrDigit(ch) || ch == '_');
            return FSharpOption<ShaderTokenKind>.Some(plainName ? ShaderTokenKind.Identifier : ShaderTokenKind.String);
        }

        /// <summary>
        /// Walks the significant tokens once; every step consumes at least one token, so it ends
        /// on any input.
        /// </summary>
        private sealed class Parser
        {
            private readonly string text;
            private readonly ShaderToken[] toks;
            /// <summary>
            /// The cursor into toks, shared by every parsing method; each method leaves it just
            /// past what it consumed.
            /// </summary>
            private int p;
            /// <summary>
            /// Holds parser errors only; parse appends them after the lexer's.
            /// </summary>
            internal readonly List<SyntaxDiagnostic> diagnostics = new();

            internal Parser(string text, ShaderToken[] toks)
            {
                this.text = text;
                this.toks = toks;
            }

            /// <summary>
            /// Returns null past the end, which isSym, isWord and isValue treat as no match.
            /// </summary>
            private ShaderToken peek(int k) => p + k < toks.Length ? toks[p + k] : null;
            private static bool isSym(ShaderToken t, string s) => t != null && t.kind == ShaderTokenKind.Symbol && t.text == s;
            private static bool isWord(ShaderToken t) => t != null && (t.kind == ShaderTokenKind.Identifier || t.kind == ShaderTokenKind.Keyword);
            /// <summary>
            /// Words, numbers and strings can be property values; symbols cannot.
            /// </summary>
            private static bool isValue(ShaderToken t) => isWord(t) || (t != null && (t.kind == ShaderTokenKind.Number || t.kind == ShaderTokenKind.String));
            private void report(SyntaxDiagnosticKind kind, string message, TextSpan span) => diagnostics.Add(new SyntaxDiagnostic(kind, message, span));

            /// <summary>
            /// Builds a Preprocessor node from a directive token; items, includes and region all
            /// use it.
            /// </summary>
            private static ShaderSyntaxNode directive(ShaderToken t)
            {
                var (word, rest) = directiveParts(t);
                // This Enum.TryParse overload is case-sensitive, so "#IFDEF" and unlisted words
                // such as "#version" become unknown. The @ escapes let "if" and "else" parse to
                // @if and @else.
                var kind = word.Length > 0 && Enum.TryParse<PreprocessorDirectiveKind>(word, out var parsed) ? parsed : PreprocessorDirectiveKind.unknown;
                return new ShaderSyntaxNode.Preprocessor(new PreprocessorDirectiveInfo(kind, rest.Length == 0 ? null : FSharpOption<string>.Some(rest), t.span.Start, t.span.End));
            }

            /// <summary>Items up to a closing brace, which is left for the enclosing block.</summary>
            internal List<ShaderSyntaxNode> items(bool top)
            {
                var nodes = new List<ShaderSyntaxNode>();
                while (p < toks.Length)
                {
                    // A '}' ends a nested list and is left for close to consume. At the top level
                    // there is nothing to close, so it is reported and skipped.
                    if (isSym(toks[p], "}"))
                    {
                        if (!top) break;
                        report(SyntaxDiagnosticKind.UnexpectedCloser, "Unexpected '}'", toks[p++].span);
                        continue;
                    }
                    item(nodes);
                }
                return nodes;
            }

            private void item(List<ShaderSyntaxNode> nodes)
            {
                var t = toks[p];
                switch (t.kind)
                {
                    // Comments become Token nodes, so the tree keeps them at their position.
                    case ShaderTokenKind.LineComment:
                    case ShaderTokenKind.BlockComment:
                        nodes.Add(new ShaderSyntaxNode.Token(t, FSharpOption<ShaderTokenKind>.Some(t.kind)));
                        p++;
                        return;
                    case ShaderTokenKind.Preprocessor:
                        nodes.Add(directive(t));
                        p++;
                        return;
                    case ShaderTokenKind.Symbol:
                        // Symbols other than [[, { and ]], such as semicolons, operators or a
                        // stray '=', are consumed here without a node.
                        p++;
                        if (t.text == "[[") nodes.Add(region(null, t));
                        else if (t.text == "{") nodes.Add(block(null, null, t));
                        else if (t.text == "]]") report(SyntaxDiagnosticKind.UnexpectedCloser, "Unexpected ']]'", t.span);
                        return;
                }
                // Word-led forms are tried in order with up to three tokens of lookahead, and the
                // first match wins. A word that matches none of them falls through to a plain
                // Token node.
                if (isWord(t))
                {
                    var n1 = peek(1);
                    var n2 = peek(2);
                    // In the key = { form the key becomes the block keyword. "Effect = { }" gives
                    // an Effect node with no name and no MissingName report, since only the bare
                    // keyword-brace form reports.
                    if (isSym(n1, "=") && isSym(n2, "{"))
                    {
                        p += 3;
                        // Includes = { } does not make a block; its string entries go straight
                        // into the enclosing list.
                        if (t.text == "Includes") includes(nodes, n2);
                        else nodes.Add(block(t, null, n2));
                        return;
                    }
                    // key = [[ opens a region whose Key is the word; the region's span starts at
                    // the [[, not at the key.
                    if (isSym(n1, "=") && isSym(n2, "[["))
                    {
                        p += 3;
                        nodes.Add(region(t.text, n2));
                        return;
                    }
                    // key = value makes a Property that spans from the key to the value, with the
                    // value as its only child; "scale = 2" gives Key scale and a Number child.
                    if (isSym(n1, "=") && isValue(n2))
                    {
                        p += 3;
                        nodes.Add(new ShaderSyntaxNode(ShaderNodeKind.Property, FSharpOption<string>.Some(t.text), new TextSpan(t.span.Start, n2.span.End),
                            ListModule.OfSeq(new ShaderSyntaxNode[] { new ShaderSyntaxNode.Token(n2, role(n2)) })));
                        return;
                    }
                    // key [[ without '=' is also a keyed region.
                    if (isSym(n1, "[["))
                    {
                        p += 2;
                        nodes.Add(region(t.text, n1));
                        return;
                    }
                    // A bare keyword-brace has no name. For a declaring keyword such as Effect
                    // this is reported, but the block is still built.
                    if (isSym(n1, "{"))
                    {
                        p += 2;
                        if (declaringKeywords.ContainsKey(t.text)) report(SyntaxDiagnosticKind.MissingName, t.text + " has no name", t.span);
                        nodes.Add(block(t, null, n1));
                        return;
                    }
                    // Covers keyword name { and keyword name = { where the name is a word or
                    // string, so Effect MyEffect { gives an Effect node named MyEffect. The cursor
                    // skips three or four tokens to land just inside the brace.
                    if ((isWord(n1) || (n1 != null && n1.kind == ShaderTokenKind.String)) && (isSym(n2, "{") || (isSym(n2, "=") && isSym(peek(3), "{"))))
                    {
                        var open = isSym(n2, "{") ? n2 : peek(3);
                        p += isSym(n2, "{") ? 3 : 4;
                        nodes.Add(block(t, n1, open));
                        return;
                    }
                }
                // Anything else is kept as a leaf with its role, including numbers, strings and
                // words that start no recognised form.
                nodes.Add(new ShaderSyntaxNode.Token(t, role(t)));
                p++;
            }

            /// <summary>Called with the opening brace consumed; consumes the closing one.</summary>
            private int close(ShaderToken open)
            {
                // items(false) stops only at '}' or the end, so any remaining token is that brace,
                // and its end is the block's end.
                if (p < toks.Length) return toks[p++].span.End;
                // Reaching the end means the brace never closed. The report points at the opening
                // brace, and the block extends to the end of the text.
                report(SyntaxDiagnosticKind.UnclosedBlock, "Unclosed '{'", open.span);
                return text.Length;
            }

            /// <summary>
            /// Called with the opening brace consumed and p just inside it; builds a BlockHeader
            /// when a keyword is given, or a plain Block otherwise.
            /// </summary>
            private ShaderSyntaxNode block(ShaderToken keyword, ShaderToken name, ShaderToken open)
            {
                var children = new List<ShaderSyntaxNode>();
                // The name comes first among the children and is always marked Identifier, even
                // when it was written as a string.
                if (name != null) children.Add(new ShaderSyntaxNode.Token(name, FSharpOption<ShaderTokenKind>.Some(ShaderTokenKind.Identifier)));
                // Nested items recurse through item, so braces nest to any depth; this stops at
                // the matching '}'.
                children.AddRange(items(false));
                var end = close(open);
                var list = ListModule.OfSeq(children);
                // Only the bare { path in item passes no keyword; its span starts at the brace.
                if (keyword == null) return new ShaderSyntaxNode(ShaderNodeKind.Block, null, new TextSpan(open.span.Start, end), list);
                var kind = declaringKeywords.TryGetValue(keyword.text, out var k) ? k : ShaderNodeKind.Block;
                // The header's span starts at the keyword, and the name is unquoted, so a quoted S
                // becomes S.
                var info = new BlockHeaderInfo(keyword.text, name == null ? null : FSharpOption<string>.Some(unquote(name.text)), keyword.span.Start, end);
                return new ShaderSyntaxNode.BlockHeader(kind, info, list);
            }

            /// <summary>The entries become the enclosing node's children; Includes has no node of its own.</summary>
            private void includes(List<ShaderSyntaxNode> nodes, ShaderToken open)
            {
                // Scans to the closing brace or the end, consuming one token per step. Tokens
                // other than strings, comments and directives are skipped without a node.
                for (; p < toks.Length && !isSym(toks[p], "}"); p++)
                {
                    var t = toks[p];
                    if (t.kind == ShaderTokenKind.String)
                        nodes.Add(new ShaderSyntaxNode.FileDirective(new FileDirectiveInfo(FileDirectiveKind.Includes, unquote(t.text), t.span.Start, t.span.End)));
                    else if (t.kind == ShaderTokenKind.LineComment || t.kind == ShaderTokenKind.BlockComment)
                        nodes.Add(new ShaderSyntaxNode.Token(t, FSharpOption<ShaderTokenKind>.Some(t.kind)));
                    else if (t.kind == ShaderTokenKind.Preprocessor)
                        nodes.Add(directive(t));
                }
                // Consumes the '}' or reports the unclosed brace; the end offset is not needed
                // because no node spans the block.
                close(open);
            }

            /// <summary>Called with the [[ consumed; inside, only ]] ends the region.</summary>
            private ShaderSyntaxNode region(string key, ShaderToken open)
            {
                var children = new List<ShaderSyntaxNode>();
                // A value of -1 marks that no ]] has been seen yet.
                var end = -1;
                while (p < toks.Length && end < 0)
                {
                    // Braces and code inside the region are consumed without nodes; only comments
                    // and directives are kept, and the region's span stands for the code. A ]]
                    // inside a comment or string is part of that token, so it does not end the
                    // region.
                    var t = toks[p++];
                    if (isSym(t, "]]")) end = t.span.End;
                    else if (t.kind == ShaderTokenKind.LineComment || t.kind == ShaderTokenKind.BlockComment)
                        children.Add(new ShaderSyntaxNode.Token(t, FSharpOption<ShaderTokenKind>.Some(t.kind)));
                    else if (t.kind == ShaderTokenKind.Preprocessor)
                        children.Add(directive(t));
                }
                // No ]] was found, so every remaining token was consumed. The [[ is reported, and
                // the region runs to the end of the text.
                if (end < 0)
                {
                    report(SyntaxDiagnosticKind.UnclosedRegion, "Unclosed '[['", open.span);
                    end = text.Length;
                }
                // The Key is null for a bare [[ reached through item's symbol branch.
                return new ShaderSyntaxNode(ShaderNodeKind.HlslRegion, key == null ? null : FSharpOption<string>.Some(key), new TextSpan(open.span.Start, end), ListModule.OfSeq(children));
            }
        }
    }
}
