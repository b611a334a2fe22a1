/*
 * Tests RuntimeIntentRouter.TryAnswer on count questions answered from documents stored in
 * VectorDatabaseService, in the Settings collection with the other tests that share that data.
 * Every vector is [1, 0], so the vectors cannot tell the documents apart.
 */
using ObdeNix.AIBridge.Configurations;
using ObdeNix.AIBridge.Services.Runtime;

namespace ObdeNix.AIBridge.Tests;

[Collection("Settings")]
public sealed class RuntimeIntentRouterTests
{
    [Theory]
    [InlineData("Vietnamese", "Đếm xe Honda", "Có 2 xe Honda.")]
    [InlineData("English", "How many Toyota?", "There are 1 Toyota.")]
    [InlineData("English", "Which Honda is red?", null)]
    public void TryAnswer_CountsTheEnabledDatasourcesDocumentsHoldingTheQuestionsTerms(string language, string question, string? expected)
    {
        var prompt = new PromptInfo
        {
            Id = Guid.NewGuid().ToString("N"),
            EmbeddingModel = "model",
            OutputLanguage = language,
            DataSources = new List<PromptDataSourceInfo>
            {
                new() { Id = "cars" },
                new() { Id = "old-cars", IsEnabled = false }
            }
        };
        // Document 4 mentions both Honda and Toyota but belongs to the disabled "old-cars" source.
        // So "Đếm xe Honda" counts 2 (documents 1 and 2) and "How many Toyota?" counts 1 (document
        // 3). The answer's wording follows OutputLanguage, and the question that is not a count
        // gets null.
        VectorDatabaseService.Instance.UpsertDocuments(new[]
        {
            (VectorDatabaseServiceTests.Document(prompt.Id, "model", "1", "cars", "Xe Honda City màu đỏ"), new[] { 1f, 0f }),
            (VectorDatabaseServiceTests.Document(prompt.Id, "model", "2", "cars", "Xe Honda Civic"), new[] { 1f, 0f }),
            (VectorDatabaseServiceTests.Document(prompt.Id, "model", "3", "cars", "Xe Toyota Vios"), new[] { 1f, 0f }),
            (VectorDatabaseServiceTests.Document(prompt.Id, "model", "4", "old-cars", "Xe Honda Jazz, Toyota Camry"), new[] { 1f, 0f })
        });

        var answer = RuntimeIntentRouter.Instance.TryAnswer(prompt, new RuntimeRequestData { IsChat = true, ChatMessage = question });

        Assert.Equal(expected, answer?.Answer);
    }
}
