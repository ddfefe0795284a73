/*
 * Maps a packed node's span to a source range, clamping both ends into the text and dropping the
 * quote marks around a quoted token.
 */
using System;
using static CWTools.Utilities.Position;

namespace CWTools.Games
{
    public static class PdxShaderTokenRules
    {
        /// <summary>The range of the token a packed node stands for, in the given text.</summary>
        public static range rangeForToken(string filepath, string filetext, PdxShaderRuntime.PackedNode packedNode)
        {
            var span = packedNode.node.Span;
            var start = Math.Clamp(span.Start, 0, filetext.Length);
            var end = Math.Clamp(span.End, start, filetext.Length);
            // Only spans of two or more characters that begin and end with '"' are trimmed. For
            // example, "\"a\"" at 0–3 becomes 1–2.
            if (end - start >= 2 && filetext[start] == '"' && filetext[end - 1] == '"')
            {
                start++;
                end--;
            }
            return PdxShaderRuntime.rangeOf(filepath, filetext, start, end);
        }
    }
}
