/*
 * Plain data shape of an exported settings file: an app name checked on load, a version, an export
 * time, and the chosen groups and prompts.
 */
using ObdeNix.AIBridge.Configurations;
using System;

namespace ObdeNix.AIBridge.Services;

public sealed class ConfigurationPackage
{
    public string AppName { get; set; } = string.Empty;
    public int Version { get; set; }
    public DateTimeOffset ExportedAt { get; set; }
    public GroupSettingData? Groups { get; set; }
    public PromptSettingData? Prompts { get; set; }
}
