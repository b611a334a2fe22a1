/*
 * Checks that KeywordRetrievalService ranks rows by the question's words and keeps only the
 * requested number.
 */
using ObdeNix.AIBridge.Services.Runtime;

namespace ObdeNix.AIBridge.Tests;

public sealed class KeywordRetrievalServiceTests
{
    private static Dictionary<string, object?> Row(string model, string colour) => new() { ["model"] = model, ["colour"] = colour };

    [Fact]
    public void SelectTopRows_RanksRowsSharingTheQuestionsWordsFirst()
    {
        var rows = new[] { Row("Vios", "white"), Row("Camry", "black"), Row("Corolla", "red"), Row("Camry", "đẹp") };
        var query = KeywordRetrievalService.Instance.BuildQuery(new RuntimeRequestData { ChatMessage = "Which Camry is dep?" });

        // For "Which Camry is dep?", rows[3] matches both "Camry" and "đẹp" (reached by "dep"
        // without its marks) and ranks first. rows[1] matches only "Camry" and comes second, and
        // the limit of 2 drops the rest.
        var top = KeywordRetrievalService.Instance.SelectTopRows(rows, query, 2);

        Assert.Equal(new[] { rows[3], rows[1] }, top);
    }
}
