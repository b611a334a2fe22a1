/*
 * Tests RuntimeRequestParser.ParseAsync. It merges the query string and the body into one
 * Parameters map, picks out the chat message and history, and keeps IsChat as passed in. The
 * helper builds a DefaultHttpContext with the given query, content type and UTF-8 body, so no
 * server is needed.
 */
using System.Text;
using Microsoft.AspNetCore.Http;
using ObdeNix.AIBridge.Services.Runtime;

namespace ObdeNix.AIBridge.Tests;

public sealed class RuntimeRequestParserTests
{
    private static Task<RuntimeRequestData> ParseAsync(string query, string contentType, string body, bool isChat = false)
    {
        var context = new DefaultHttpContext();
        context.Request.QueryString = new QueryString(query);
        context.Request.ContentType = contentType;
        context.Request.Body = new MemoryStream(Encoding.UTF8.GetBytes(body));
        return RuntimeRequestParser.Instance.ParseAsync(context, isChat, CancellationToken.None);
    }

    [Fact]
    public async Task QueryAndJsonBody_BodyOverridesQueryAndKeepsNestedJson()
    {
        var data = await ParseAsync("?city=Hanoi&Name=query&tag=a&tag=b", "application/json",
            "{\"name\":\"body\",\"question\":\"How many cars?\",\"filter\":{\"year\":2024}}");

        // Repeated query keys are joined with a comma. The body's "name" replaces the query's
        // "Name" and is found under "NAME", since keys ignore case. A nested object is kept as
        // compact JSON text, and "question" becomes the chat message.
        Assert.Equal("Hanoi", data.Parameters["city"]);
        Assert.Equal("a,b", data.Parameters["tag"]);
        Assert.Equal("body", data.Parameters["NAME"]);
        Assert.Equal("{\"year\":2024}", data.Parameters["filter"]);
        Assert.Equal("How many cars?", data.ChatMessage);
    }

    [Fact]
    public async Task JsonBody_DateTimeStringsAreKeptAsSent()
    {
        var data = await ParseAsync("", "application/json",
            "{\"from\":\"2024-06-01T10:00:00\",\"to\":\"2024-06-30T18:30:00+07:00\",\"history\":[{\"role\":\"user\",\"content\":\"2024-06-30T18:30:00+07:00\"}]}");

        // Date strings stay exactly as sent, offset included, both in the parameters and in the
        // history content.
        Assert.Equal("2024-06-01T10:00:00", data.Parameters["from"]);
        Assert.Equal("2024-06-30T18:30:00+07:00", data.Parameters["to"]);
        Assert.Equal("2024-06-30T18:30:00+07:00", data.ChatHistory.Single().Content);
    }

    [Fact]
    public async Task Form_ValuesBecomeParameters()
    {
        var data = await ParseAsync("?message=from query", "application/x-www-form-urlencoded", "message=from+form&code=7");

        Assert.Equal("7", data.Parameters["code"]);
        // The form's "message" wins over the query's, and "+" decodes to a space.
        Assert.Equal("from form", data.ChatMessage);
    }

    [Fact]
    public async Task NonObjectBody_IsKeptUnderBody()
    {
        var data = await ParseAsync("", "text/plain", "[1,2]");

        // A body that is not a JSON object is stored whole under "body".
        Assert.Equal("[1,2]", data.Parameters["body"]);
    }

    [Fact]
    public async Task ChatHistory_RoleNamesAreNormalisedAndIncompleteTurnsSkipped()
    {
        var data = await ParseAsync("", "application/json",
            "{\"message\":\"next\",\"history\":[" +
            "{\"role\":\"AI\",\"content\":\"a1\"}," +
            "{\"sender\":\"System\",\"message\":\"s1\"}," +
            "{\"role\":\"tool\",\"content\":\"t1\"}," +
            "{\"role\":\"user\"}]}", isChat: true);

        Assert.True(data.IsChat);
        // "AI" maps to assistant, "System" sent under sender/message maps to system, and "tool"
        // maps to user. The last turn has no content and is dropped.
        Assert.Equal(new[] { ("assistant", "a1"), ("system", "s1"), ("user", "t1") },
            data.ChatHistory.Select(turn => (turn.Role, turn.Content)));
    }
}
