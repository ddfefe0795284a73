using System;
using System.Collections.Generic;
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
            public readonly int Start;
            public readonly int End;

            public TextSpan(int start, int end)
            {
                Start = start;
                End = end;
            }

            public int Length => End - Start;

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

        public sealed record FileDirectiveInfo(FileDirectiveKind kind, string value, int startOffset, int endOffset);

        public sealed record PreprocessorDirectiveInfo(PreprocessorDirectiveKind kind, FSharpOption<string> value, int startOffset, int endOffset);

        public sealed record BlockHeaderInfo(string keyword, FSharpOption<string> name, int startOffset, int endOffset);

        /// <summary>
        /// Plain instances are the root, properties and [[ ]] regions; the nested subclasses carry
        /// what the other kinds need.
        /// </summary>
        public class ShaderSyntaxNode
        {
            public ShaderNodeKind Kind { get; }
            public FSharpOption<string> Key { get; }
            public TextSpan Span { get; }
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

                public FileDirective(FileDirectiveInfo item)
                    : base(ShaderNodeKind.FileDirective, FSharpOption<string>.Some(item.kind.ToString()), new TextSpan(item.startOffset, item.endOffset), FSharpList<ShaderSyntaxNode>.Empty)
                {
                    Item = item;
                }
            }

            public sealed class Preprocessor : ShaderSyntaxNode
            {
                public PreprocessorDirectiveInfo Item { get; }

                public Preprocessor(PreprocessorDirectiveInfo item)
                    : base(ShaderNodeKind.Preprocessor, FSharpOption<string>.Some(item.kind.ToString()), new TextSpan(item.startOffset, item.endOffset), FSharpList<ShaderSyntaxNode>.Empty)
                {
                    Item = item;
                }
            }

            public sealed class BlockHeader : ShaderSyntaxNode
            {
                public BlockHeaderInfo Item { get; }

                public BlockHeader(ShaderNodeKind kind, BlockHeaderInfo item, FSharpList<ShaderSyntaxNode> children)
                    : base(kind, FSharpOption<string>.Some(item.keyword), new TextSpan(item.startOffset, item.endOffset), children)
                {
                    Item = item;
                }
            }

            public sealed class Token : ShaderSyntaxNode
            {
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

        public sealed record ShaderSyntaxTree(
            ShaderSyntaxNode root,
            FSharpList<SyntaxDiagnostic> diagnostics,
            ShaderToken[] tokens,
            FSharpList<PdxShaderPreprocessor.MacroDefinition> macros);

        internal static readonly HashSet<string> keywords = new(StringComparer.Ordinal)
        {
            "if", "else", "for", "while", "do", "return", "break", "continue", "discard", "switch", "case", "default",
            "struct", "cbuffer", "tbuffer", "typedef", "static", "const", "uniform", "volatile", "extern", "shared",
            "in", "out", "inout", "void", "true", "false", "inline", "register", "packoffset", "groupshared",
            "nointerpolation", "linear", "centroid", "noperspective", "sample", "row_major", "column_major"
        };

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
            var lineStart = true;
            var i = 0;
            while (i < text.Length)
            {
                var start = i;
                var c = text[i];
                ShaderTokenKind kind;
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
                    i = endOfLine(text, i);
                    kind = ShaderTokenKind.LineComment;
                }
                else if (c == '/' && i + 1 < text.Length && text[i + 1] == '*')
                {
                    var close = text.IndexOf("*/", i + 2, StringComparison.Ordinal);
                    if (close < 0)
                    {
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
                        i += text[i] == '\\' && i + 1 < text.Length && text[i + 1] != '\n' && text[i + 1] != '\r' ? 2 : 1;
                    }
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
                    i = endOfLine(text, i);
                    kind = ShaderTokenKind.Preprocessor;
                }
                else if (char.IsDigit(c) || (c == '.' && i + 1 < text.Length && char.IsDigit(text[i + 1])))
                {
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
                    kind = keywords.Contains(text.Substring(start, i - start)) ? ShaderTokenKind.Keyword : ShaderTokenKind.Identifier;
                }
                else
                {
                    var symbol = Array.Find(multiCharSymbols, s => string.CompareOrdinal(text, i, s, 0, s.Length) == 0);
                    i += symbol?.Length ?? 1;
                    kind = ShaderTokenKind.Symbol;
                }
                tokens.Add(new ShaderToken(kind, text.Substring(start, i - start), new TextSpan(start, i)));
                lineStart = kind == ShaderTokenKind.NewLine || (lineStart && kind == ShaderTokenKind.Whitespace);
            }
            return Tuple.Create(tokens.ToArray(), ListModule.OfSeq(diagnostics));
        }

        private static int endOfLine(string text, int i)
        {
            while (i < text.Length && text[i] != '\n' && text[i] != '\r') i++;
            return i;
        }

        /// <summary>
        /// Never throws: whatever the text, a tree comes back, with what was wrong as diagnostics.
        /// </summary>
        public static ShaderSyntaxTree parse(string filepath, string text)
        {
            throw new NotImplementedException();
        }
    }
}
