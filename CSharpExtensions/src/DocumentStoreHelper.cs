/*
 * Returns the word under a zero-based line and character position in a text, where words are split
 * only by the listed delimiter characters, so punctuation such as semicolons stays part of the
 * word.
 */
using System;

namespace CSharpExtensions;

public static class DocumentStoreHelper
{
    public static string GetTextAtPosition(string fileText, int line, int character )
    {
        var lineNumber = 0;
        ReadOnlySpan<char> targetLine = default;

        foreach (var span in fileText.AsSpan().EnumerateLines())
        {
            if (lineNumber == line)
            {
                targetLine = span;
                break;
            }
            lineNumber++;
        }

        // An empty line and a line index past the end of the text both leave the span empty, so
        // both return an empty string.
        if (targetLine.IsEmpty)
        {
            return string.Empty;
        }

        // Find word boundaries around character position
        var start = 0;
        var end = 0;

        // Find start of word
        ReadOnlySpan<char> delimiters = new char[] { '=', ' ', '{', '}', '\t', '"' };
        // A position past the line's end is clamped to its last character.
        var targetPos = Math.Min(character, targetLine.Length - 1);
        for (var i = targetPos; i >= 0; i--)
        {
            if (delimiters.Contains(targetLine[i]))
                break;
            start = i;
        }

        // Find end of word
        for (var i = targetPos; i >= 0 && i < targetLine.Length; i++)
        {
            if (delimiters.Contains(targetLine[i]))
                break;
            end = i;
        }

        // For "var x = foo;" at character 9, start is 8 and end is 11, which gives "foo;". A
        // negative position or a position on a delimiter gives an empty result.
        var length = (targetPos < 0 || delimiters.Contains(targetLine[targetPos])) ? 0 : (end - start + 1);

        return targetLine.Slice(start, length).ToString();
    }

}
