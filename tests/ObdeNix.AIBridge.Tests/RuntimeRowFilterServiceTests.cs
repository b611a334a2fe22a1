/*
 * Tests RuntimeRowFilterService.Matches, which evaluates a MongoDB-style filter text against one
 * row and throws on a filter it cannot read.
 */
using ObdeNix.AIBridge.Services.Runtime;

namespace ObdeNix.AIBridge.Tests;

public sealed class RuntimeRowFilterServiceTests
{
    // Built with the default comparer, as the CSV "Full" rows are.
    private static readonly Dictionary<string, object?> Row = new()
    {
        ["Name"] = "Alice Nguyen",
        ["age"] = "30",
        ["city"] = "Hanoi",
        ["note"] = ""
    };

    /// <summary>
    /// The row's "Name" key is matched by "name" even though the dictionary is case-sensitive.
    /// Values that parse as numbers are compared as numbers: "30" &gt; 9 holds, which as text would
    /// fail. An empty string counts as absent for $exists, and a filter of comments alone matches
    /// everything. $regex is case-sensitive unless $options holds "i".
    /// </summary>
    [Theory]
    [InlineData("// nothing but a comment", true)]
    [InlineData("{\"name\": \"Alice Nguyen\"}", true)]
    [InlineData("{\"city\": {\"$ne\": \"Hanoi\"}}", false)]
    [InlineData("{\"age\": {\"$gt\": 9}}", true)]
    [InlineData("{\"age\": {\"$gte\": \"30\", \"$lt\": 100}}", true)]
    [InlineData("{\"age\": {\"$lte\": 29.5}}", false)]
    [InlineData("{\"age\": 30}", true)]
    [InlineData("{\"city\": {\"$in\": [\"Hue\", \"Hanoi\"]}}", true)]
    [InlineData("{\"city\": {\"$nin\": [\"Hue\", \"Hanoi\"]}}", false)]
    [InlineData("{\"name\": {\"$regex\": \"^alice\", \"$options\": \"i\"}}", true)]
    [InlineData("{\"name\": {\"$regex\": \"^alice\"}}", false)]
    [InlineData("{\"name\": /nguyen$/i}", true)]
    [InlineData("{\"name\": {\"$not\": /^A/}}", false)]
    [InlineData("{\"note\": {\"$exists\": false}, \"missing\": {\"$exists\": false}}", true)]
    [InlineData("{\"$and\": [{\"city\": \"Hanoi\"}, {\"age\": {\"$lt\": 18}}]}", false)]
    [InlineData("{\"$or\": [{\"city\": \"Hue\"}, {\"age\": {\"$gte\": 18}}]}\n// adults or Hue", true)]
    public void Matches_EvaluatesTheFilterOnTheRow(string filter, bool expected)
    {
        Assert.Equal(expected, RuntimeRowFilterService.Instance.Matches(Row, filter));
    }

    /// <summary>
    /// Malformed JSON, an unknown operator, and an $or whose value is not an array all throw.
    /// </summary>
    [Theory]
    [InlineData("{\"name\": ")]
    [InlineData("{\"age\": {\"$near\": 3}}")]
    [InlineData("{\"$or\": {\"city\": \"Hue\"}}")]
    public void Matches_ThrowsOnMalformedFilter(string filter)
    {
        Assert.ThrowsAny<Exception>(() => RuntimeRowFilterService.Instance.Matches(Row, filter));
    }
}
