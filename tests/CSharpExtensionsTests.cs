/*
 * Checks DocumentStoreHelper.GetTextAtPosition. It takes a 0-based line and column and returns the
 * word under them. Blank or missing lines, delimiters and negative columns give an empty string.
 */
using CSharpExtensions;
using Xunit;

namespace Tests;

public class DocumentStoreHelperTests
{
    [Fact]
    public void GetTextAtPosition_finds_the_word_around_the_cursor()
    {
        var text = "key = value\n\n\tname = \"quoted word\"";
        Assert.Equal("value", DocumentStoreHelper.GetTextAtPosition(text, 0, 8));
        Assert.Equal("key", DocumentStoreHelper.GetTextAtPosition(text, 0, 0));
        // Column 10 of the tab-indented third line falls inside quoted, and the quote and the
        // space end the word.
        Assert.Equal("quoted", DocumentStoreHelper.GetTextAtPosition(text, 2, 10));
        // A column past the end of the line finds the line's last word.
        Assert.Equal("value", DocumentStoreHelper.GetTextAtPosition(text, 0, 99));
    }

    [Fact]
    public void GetTextAtPosition_gives_empty_for_blank_lines_delimiters_and_missing_lines()
    {
        var text = "key = value\n\nother";
        Assert.Equal("", DocumentStoreHelper.GetTextAtPosition(text, 1, 0));
        Assert.Equal("", DocumentStoreHelper.GetTextAtPosition(text, 7, 0));
        // Column 4 is the '=' sign, a delimiter.
        Assert.Equal("", DocumentStoreHelper.GetTextAtPosition(text, 0, 4));
        Assert.Equal("", DocumentStoreHelper.GetTextAtPosition("namespace = my_events\ncountry_event = {", 1, -1));
    }
}
