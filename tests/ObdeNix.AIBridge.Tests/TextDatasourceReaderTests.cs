/*
 * Tests TextDatasourceReader, which splits a TextDatasourceInfo's Content into records by
 * SplitMode and turns a record into a row. Content mixes \r\n and \n line ends and includes a line
 * of spaces.
 */
using ObdeNix.AIBridge.Services.Runtime;
using ObdeNix.AIBridge.ViewModels;

namespace ObdeNix.AIBridge.Tests;

public sealed class TextDatasourceReaderTests
{
    private const string Content = "Opening hours\r\n8:00 - 17:00\r\n\r\n  \r\nAddress\n12 Hang Bai\n";

    /// <summary>
    /// The default mode splits at blank lines, treating the line of spaces as blank. "Line" gives
    /// each non-blank line. "Full" keeps one record with \n line ends and no trailing newline.
    /// Records are numbered from 0.
    /// </summary>
    [Theory]
    [InlineData("", new[] { "Opening hours\n8:00 - 17:00", "Address\n12 Hang Bai" })]
    [InlineData("Line", new[] { "Opening hours", "8:00 - 17:00", "Address", "12 Hang Bai" })]
    [InlineData("Full", new[] { "Opening hours\n8:00 - 17:00\n\n  \nAddress\n12 Hang Bai" })]
    public void ReadRecords_SplitsBySplitMode(string splitMode, string[] expected)
    {
        var records = TextDatasourceReader.ReadRecords(new TextDatasourceInfo { Content = Content, SplitMode = splitMode });

        Assert.Equal(expected, records.Select(record => record.Text));
        Assert.Equal(Enumerable.Range(0, expected.Length), records.Select(record => record.Index));
    }

    [Theory]
    [InlineData("", "content")]
    [InlineData(" body ", "body")]
    public void CreateRow_PutsTheTextUnderTheFieldName(string fieldName, string expectedKey)
    {
        var record = TextDatasourceReader.ReadRecords(new TextDatasourceInfo { Content = "Only line", FieldName = fieldName }).Single();

        var row = TextDatasourceReader.CreateRow(record);

        Assert.Equal("Only line", row[expectedKey]);
    }
}
