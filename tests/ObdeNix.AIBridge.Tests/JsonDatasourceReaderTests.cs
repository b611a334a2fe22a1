/*
 * Tests JsonDatasourceReader on files written into a temporary folder, which Dispose deletes with
 * all its contents. ReadRecords finds the records array under a root path and keeps a slice of it,
 * and CreateRow turns one record into a row of selected fields.
 */
using System.Text;
using ObdeNix.AIBridge.Services.Runtime;

namespace ObdeNix.AIBridge.Tests;

public sealed class JsonDatasourceReaderTests : IDisposable
{
    private readonly string _folder = Directory.CreateTempSubdirectory("obdenix-json-").FullName;

    public void Dispose()
    {
        Directory.Delete(_folder, true);
    }

    private string WriteFile(string name, string content)
    {
        var path = Path.Combine(_folder, name);
        File.WriteAllText(path, content);
        return path;
    }

    [Fact]
    public void ReadRecords_FollowsRootPathAndRecordRange()
    {
        var file = WriteFile("cars.json", "{\"data\":{\"Items\":[{\"id\":1},{\"id\":2,\"owner\":{\"name\":\"Lan\"}},{\"id\":3},{\"id\":4}]}}");

        // "data.items" reaches the "Items" array even though the case differs. The arguments 1 and
        // 2 give the records with zero-based indexes 1 and 2, so records[0] is the object with id
        // 2.
        var records = JsonDatasourceReader.ReadRecords(file, "data.items", Encoding.UTF8, 1, 2).ToList();

        Assert.Equal(new[] { 1, 2 }, records.Select(record => record.Index));
        var row = JsonDatasourceReader.CreateRow(records[0].Token, new[] { new JsonFieldSelection("owner.name", "-"), new JsonFieldSelection("colour", "none") });
        // The lookup with "OWNER.NAME" works, so the row's keys ignore case; "colour" is absent,
        // so its fallback "none" fills it.
        Assert.Equal("Lan", row["OWNER.NAME"]);
        Assert.Equal("none", row["colour"]);
    }

    [Theory]
    [InlineData("events.jsonl")]
    [InlineData("events.json")]
    public void CreateRow_KeepsDatesAsWritten(string fileName)
    {
        var file = WriteFile(fileName, "{\"at\":\"2024-03-05T07:08:09Z\"}\n");

        // Both the .jsonl and the .json file hold one object, and each gives a single record; the
        // date must come back as the exact text written.
        var record = JsonDatasourceReader.ReadRecords(file, null, Encoding.UTF8, -1, -1).Single();
        var row = JsonDatasourceReader.CreateRow(record.Token, new[] { new JsonFieldSelection("at", null) });

        Assert.Equal("2024-03-05T07:08:09Z", row["at"]);
    }
}
