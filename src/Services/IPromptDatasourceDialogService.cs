/*
 * Dialog contract with one editor per datasource kind. Each editor accepts an existing entry or
 * null plus an optional default name, and returns an entry of the same kind or null.
 */
using ObdeNix.AIBridge.ViewModels;

namespace ObdeNix.AIBridge.Services
{
    public interface IPromptDatasourceDialogService
    {
        MongoDbDatasourceInfo? ShowMongoDbDatasourceDialog(MongoDbDatasourceInfo? datasource = null, string? defaultName = null);

        CsvDatasourceInfo? ShowCsvDatasourceDialog(CsvDatasourceInfo? datasource = null, string? defaultName = null);

        ExcelDatasourceInfo? ShowExcelDatasourceDialog(ExcelDatasourceInfo? datasource = null, string? defaultName = null);

        JsonDatasourceInfo? ShowJsonDatasourceDialog(JsonDatasourceInfo? datasource = null, string? defaultName = null);

        TextDatasourceInfo? ShowTextDatasourceDialog(TextDatasourceInfo? datasource = null, string? defaultName = null);
    }
}
