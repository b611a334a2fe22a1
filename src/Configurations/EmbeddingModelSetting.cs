/*
 * Stores the list of embedding model entries as embedding_models.json in the current setting
 * folder. The singleton loads the file once. ReplaceAll swaps the whole list under a lock and
 * saves at once, and Save ignores every write failure. As in AppState, a file that cannot be read
 * is passed to UnreadableSettingFiles and replaced by an empty list.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;

namespace ObdeNix.AIBridge.Configurations;

public sealed class EmbeddingModelSetting
{
    private static EmbeddingModelSetting? _instance;
    private readonly object _lock = new();

    private EmbeddingModelSetting()
    {
        Setting = Load();
    }

    public static EmbeddingModelSetting Instance
    {
        get
        {
            _instance ??= new EmbeddingModelSetting();
            return _instance;
        }
    }

    public EmbeddingModelSettingData Setting { get; private set; }

    private static string AppDataDirectory => AppPathSetting.Instance.SettingPath;

    private static string EmbeddingModelFilePath =>
        Path.Combine(AppDataDirectory, "embedding_models.json");

    public void ReplaceAll(IEnumerable<EmbeddingModelInfo> embeddingModels)
    {
        lock (_lock)
        {
            // Assigns a new GUID only where Id is blank and changes the caller's objects in place;
            // duplicate Ids are kept as given. ToList runs the projection once, inside the lock.
            Setting.EmbeddingModels = embeddingModels.Select(model =>
            {
                model.Id = string.IsNullOrWhiteSpace(model.Id)
                    ? Guid.NewGuid().ToString()
                    : model.Id;
                return model;
            }).ToList();

            Save();
        }
    }

    public void Save()
    {
        try
        {
            Directory.CreateDirectory(AppDataDirectory);

            var json = JsonConvert.SerializeObject(
                Setting,
                Formatting.Indented
            );

            // KeepBeforeWrite is called before the file is overwritten, as in AppState.Save.
            UnreadableSettingFiles.KeepBeforeWrite(EmbeddingModelFilePath);
            File.WriteAllText(EmbeddingModelFilePath, json);
        }
        catch
        {
        }
    }

    private static EmbeddingModelSettingData Load()
    {
        try
        {
            if (!File.Exists(EmbeddingModelFilePath))
            {
                return new EmbeddingModelSettingData();
            }

            var json = File.ReadAllText(EmbeddingModelFilePath);

            return JsonConvert.DeserializeObject<EmbeddingModelSettingData>(json)
                   ?? new EmbeddingModelSettingData();
        }
        catch
        {
            UnreadableSettingFiles.Add(EmbeddingModelFilePath);
            return new EmbeddingModelSettingData();
        }
    }
}

public sealed class EmbeddingModelSettingData
{
    public List<EmbeddingModelInfo> EmbeddingModels { get; set; } = new();
}

public sealed class EmbeddingModelInfo
{
    public string Id { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string Provider { get; set; } = string.Empty;
    /// <summary>
    /// Written to the JSON file as plain text, like every other field.
    /// </summary>
    public string ApiKey { get; set; } = string.Empty;
    public string BaseUrl { get; set; } = string.Empty;
    public string ModelName { get; set; } = string.Empty;
}
