/*
 * Exports a chosen set of prompts, with only the groups they reference, to an indented JSON file,
 * and merges such a file back into the live group and prompt settings. Both directions copy items
 * through a JSON round trip, so rewriting group ids on the copies leaves the source lists and the
 * loaded package unchanged. On import, groups are merged first, matched by id and then by name.
 * Prompts pointing at a group matched under another id are repointed to the existing id before
 * prompts are merged by id, which is why the group merge must run first.
 */
using Newtonsoft.Json;
using ObdeNix.AIBridge.Configurations;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace ObdeNix.AIBridge.Services;

public sealed class ConfigurationPackageService
{
    /// <summary>
    /// Written into every package and compared case-insensitively in LoadPackage to reject files
    /// from other apps.
    /// </summary>
    private const string AppName = "ObdeNix.AIBridge";
    /// <summary>
    /// Written on export; LoadPackage does not compare it.
    /// </summary>
    private const int PackageVersion = 1;

    private static ConfigurationPackageService? _instance;

    private ConfigurationPackageService()
    {
    }

    /// <summary>
    /// Created on first access and reused after that.
    /// </summary>
    public static ConfigurationPackageService Instance
    {
        get
        {
            if (_instance == null)
            {
                _instance = new ConfigurationPackageService();
            }
            return _instance;
        }
    }

    /// <summary>
    /// Ids are matched case-insensitively, and requested ids with no matching prompt are skipped.
    /// For example, choosing "A" and "b" against stored "a", "B" and "C" exports two prompts. If
    /// nothing matches, it throws before any file or directory is created.
    /// </summary>
    public void Export(string filePath, IEnumerable<string> promptIds)
    {
        HashSet<string> selectedPromptIds = promptIds.ToHashSet(StringComparer.OrdinalIgnoreCase);

        List<PromptInfo> selectedPrompts = Clone(PromptSetting.Instance.Setting.Prompts)
            .Where(prompt => selectedPromptIds.Contains(prompt.Id))
            .ToList();

        if (selectedPrompts.Count == 0)
        {
            throw new InvalidOperationException("Chưa chọn prompt để xuất cấu hình.");
        }

        // Keeps only groups whose id appears as a GroupId of an exported prompt, so unused groups
        // stay out of the file.
        List<PromptGroupInfo> usedGroups = GetUsedGroups(selectedPrompts, GroupSetting.Instance.Setting.Groups);

        ConfigurationPackage package = new ConfigurationPackage
        {
            AppName = AppName,
            Version = PackageVersion,
            ExportedAt = DateTimeOffset.Now,
            Groups = new GroupSettingData
            {
                Groups = usedGroups
            },
            Prompts = new PromptSettingData
            {
                Prompts = selectedPrompts
            }
        };

        // A bare file name gives an empty directory, so the guard skips CreateDirectory and the
        // file is written relative to the current directory.
        string directory = Path.GetDirectoryName(filePath);
        if (!string.IsNullOrWhiteSpace(directory))
        {
            Directory.CreateDirectory(directory);
        }

        string json = JsonConvert.SerializeObject(package, Formatting.Indented);
        File.WriteAllText(filePath, json);
    }

    /// <summary>
    /// Malformed JSON fails inside Json.NET, and a null result or a foreign AppName throws here.
    /// Missing group or prompt sections are replaced with empty containers so callers can read them
    /// without null checks.
    /// </summary>
    public ConfigurationPackage LoadPackage(string filePath)
    {
        string json = File.ReadAllText(filePath);
        ConfigurationPackage? package = JsonConvert.DeserializeObject<ConfigurationPackage>(json);

        if (package == null || !string.Equals(package.AppName, AppName, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException("File cấu hình không đúng định dạng của ObdeNix.AIBridge.");
        }

        package.Groups ??= new GroupSettingData();
        package.Prompts ??= new PromptSettingData();
        return package;
    }

    /// <summary>
    /// Only package prompts whose ids are in promptIds are imported, and it throws if none are.
    /// Only package groups referenced by those prompts are merged.
    /// </summary>
    public void Import(ConfigurationPackage package, IEnumerable<string> promptIds)
    {
        HashSet<string> selectedPromptIds = promptIds.ToHashSet(StringComparer.OrdinalIgnoreCase);
        List<PromptInfo> importedPrompts = Clone(package.Prompts?.Prompts ?? new List<PromptInfo>())
            .Where(prompt => selectedPromptIds.Contains(prompt.Id))
            .ToList();

        if (importedPrompts.Count == 0)
        {
            throw new InvalidOperationException("Chưa chọn prompt để nhập cấu hình.");
        }

        List<PromptGroupInfo> usedGroups = GetUsedGroups(importedPrompts, package.Groups?.Groups ?? new List<PromptGroupInfo>());
        ImportMerge(usedGroups, importedPrompts);
    }

    /// <summary>
    /// Imports every prompt in the file by passing all of its prompt ids as the selection.
    /// </summary>
    public void Import(string filePath)
    {
        ConfigurationPackage package = LoadPackage(filePath);
        Import(package, package.Prompts?.Prompts.Select(prompt => prompt.Id) ?? Enumerable.Empty<string>());
    }

    /// <summary>
    /// The prompt list is materialized once so that the GroupId rewrites made during the group
    /// merge land on the same objects that are then merged into the prompt settings. Groups are
    /// saved before prompts.
    /// </summary>
    private static void ImportMerge(IEnumerable<PromptGroupInfo> importedGroups, IEnumerable<PromptInfo> importedPrompts)
    {
        List<PromptInfo> importedPromptList = importedPrompts.ToList();
        List<PromptGroupInfo> mergedGroups = MergeGroupsByIdOrName(
            GroupSetting.Instance.Setting.Groups,
            importedGroups,
            importedPromptList);

        GroupSetting.Instance.ReplaceAll(mergedGroups);

        PromptSetting.Instance.ReplaceAll(MergeById(
            PromptSetting.Instance.Setting.Prompts,
            importedPromptList,
            item => item.Id));
    }

    /// <summary>
    /// Starts from the current groups. Each imported group is either appended or replaces the
    /// matched entry at the same position while taking over its id. For example, current {Id "g1",
    /// Name "Work"} and imported {Id "x9", Name "work"} match by name, so the stored group gets Id
    /// "g1" and imported prompts with GroupId "x9" become "g1".
    /// </summary>
    private static List<PromptGroupInfo> MergeGroupsByIdOrName(
        IEnumerable<PromptGroupInfo> currentGroups,
        IEnumerable<PromptGroupInfo> importedGroups,
        IEnumerable<PromptInfo> importedPrompts)
    {
        List<PromptGroupInfo> mergedGroups = currentGroups.ToList();

        foreach (PromptGroupInfo importedGroup in importedGroups)
        {
            int existingIndex = FindGroupIndex(mergedGroups, importedGroup);
            if (existingIndex < 0)
            {
                mergedGroups.Add(importedGroup);
                continue;
            }

            PromptGroupInfo existingGroup = mergedGroups[existingIndex];
            string importedGroupId = importedGroup.Id;

            // Keeping the existing id means prompts already stored against that group still point
            // to it after the replacement.
            importedGroup.Id = existingGroup.Id;
            mergedGroups[existingIndex] = importedGroup;

            // Ids that differ only in letter case count as equal, which matches the
            // case-insensitive lookups elsewhere, so no rewrite happens for them.
            if (!string.Equals(importedGroupId, importedGroup.Id, StringComparison.OrdinalIgnoreCase))
            {
                foreach (PromptInfo prompt in importedPrompts.Where(prompt => string.Equals(prompt.GroupId, importedGroupId, StringComparison.OrdinalIgnoreCase)))
                {
                    prompt.GroupId = importedGroup.Id;
                }
            }
        }

        return mergedGroups;
    }

    /// <summary>
    /// Tries an id match first and falls back to a name match when the id is blank or not found.
    /// Returns -1 when both fail or both are blank.
    /// </summary>
    private static int FindGroupIndex(List<PromptGroupInfo> groups, PromptGroupInfo importedGroup)
    {
        if (!string.IsNullOrWhiteSpace(importedGroup.Id))
        {
            int idIndex = groups.FindIndex(group => string.Equals(group.Id, importedGroup.Id, StringComparison.OrdinalIgnoreCase));
            if (idIndex >= 0)
            {
                return idIndex;
            }
        }

        if (!string.IsNullOrWhiteSpace(importedGroup.Name))
        {
            return groups.FindIndex(group => string.Equals(group.Name, importedGroup.Name, StringComparison.OrdinalIgnoreCase));
        }

        return -1;
    }

    /// <summary>
    /// Blank GroupIds are ignored, and GroupIds with no matching group are dropped silently. The
    /// result holds copies in the source group order.
    /// </summary>
    private static List<PromptGroupInfo> GetUsedGroups(IEnumerable<PromptInfo> prompts, IEnumerable<PromptGroupInfo> availableGroups)
    {
        HashSet<string> groupIds = prompts
            .Select(prompt => prompt.GroupId)
            .Where(id => !string.IsNullOrWhiteSpace(id))
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

        return Clone(availableGroups)
            .Where(group => groupIds.Contains(group.Id))
            .ToList();
    }

    /// <summary>
    /// Replaces an item in place when its id matches case-insensitively and appends it otherwise.
    /// Items with a blank id are always appended. If the imported list repeats an id, the later
    /// item overwrites the earlier one because the first is already in merged by then.
    /// </summary>
    private static List<T> MergeById<T>(
        IEnumerable<T> currentItems,
        IEnumerable<T> importedItems,
        Func<T, string> getId)
    {
        List<T> merged = currentItems.ToList();
        if (importedItems == null)
        {
            return merged;
        }

        foreach (T imported in importedItems)
        {
            string id = getId(imported);
            int existingIndex = string.IsNullOrWhiteSpace(id)
                ? -1
                : merged.FindIndex(item => string.Equals(getId(item), id, StringComparison.OrdinalIgnoreCase));

            if (existingIndex >= 0)
            {
                merged[existingIndex] = imported;
            }
            else
            {
                merged.Add(imported);
            }
        }

        return merged;
    }

    /// <summary>
    /// Makes a deep copy by serializing to JSON and back. It falls back to a shallow list only if
    /// deserialization returns null.
    /// </summary>
    private static List<T> Clone<T>(IEnumerable<T> values)
    {
        string json = JsonConvert.SerializeObject(values);
        return JsonConvert.DeserializeObject<List<T>>(json) ?? values.ToList();
    }
}
