/*
 * Tests RuntimeTemplateService.Replace, which fills [key] placeholders from a parameter map.
 */
using System.Globalization;
using ObdeNix.AIBridge.Services.Runtime;

namespace ObdeNix.AIBridge.Tests;

public sealed class RuntimeTemplateServiceTests
{
    private static readonly Dictionary<string, string> Parameters = new() { ["Customer"] = "Lan", ["year"] = "2024" };

    /// <summary>
    /// Keys match regardless of case and of spaces inside the brackets. An unknown key such as
    /// [orderId] stays as written, and a null template gives an empty string.
    /// </summary>
    [Theory]
    [InlineData("Hello [customer], [ YEAR ]!", "Hello Lan, 2024!")]
    [InlineData("{\"id\": \"[orderId]\"}", "{\"id\": \"[orderId]\"}")]
    [InlineData(null, "")]
    public void Replace_FillsKnownKeysIgnoringCaseAndLeavesUnknownOnes(string? template, string expected)
    {
        Assert.Equal(expected, RuntimeTemplateService.Instance.Replace(template, Parameters));
    }

    [Fact]
    public void Replace_NowGivesCurrentLocalTime()
    {
        var text = RuntimeTemplateService.Instance.Replace("[NOW]", Parameters);

        // [NOW] gives local time as yyyy-MM-ddTHH:mm:ss with no offset; the one-minute window
        // allows for the time between the two calls.
        var time = DateTime.ParseExact(text, "yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture);
        Assert.InRange(time, DateTime.Now.AddMinutes(-1), DateTime.Now.AddMinutes(1));
    }
}
