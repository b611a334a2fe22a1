using ObdeNix.AIBridge.Configurations;
using ObdeNix.AIBridge.Services;

namespace ObdeNix.AIBridge.Tests;

[Collection("Settings")]
public class ConfigurationPackageServiceTests
{
    [Fact]
    public void ExportsChosenPromptsWithTheirGroupsAndImportsThemByGroupName()
    {
        // Restored in finally, since ReplaceAll changes the shared settings for later tests.
        List<PromptGroupInfo> originalGroups = GroupSetting.Instance.Setting.Groups.ToList();
        List<PromptInfo> originalPrompts = PromptSetting.Instance.Setting.Prompts.ToList();
        string file = Path.Combine(TestSettingsFolder.Root, "export-" + Guid.NewGuid().ToString("N") + ".json");
        try
        {
            GroupSetting.Instance.ReplaceAll(new[]
            {
                new PromptGroupInfo { Id = "g-work", Name = "Work" },
                new PromptGroupInfo { Id = "g-home", Name = "Home" }
            });
            PromptSetting.Instance.ReplaceAll(new[]
            {
                new PromptInfo { Id = "p-1", Name = "Orders", GroupId = "g-work" },
                new PromptInfo { Id = "p-2", Name = "Chores", GroupId = "g-home" }
            });

            // Only p-1 is chosen, so the package carries just its group g-work, not g-home.
            ConfigurationPackageService.Instance.Export(file, new[] { "p-1" });
            ConfigurationPackage package = ConfigurationPackageService.Instance.LoadPackage(file);

            Assert.Equal("p-1", Assert.Single(package.Prompts!.Prompts).Id);
            Assert.Equal("g-work", Assert.Single(package.Groups!.Groups).Id);

            // On the other machine the group "Work" already exists under another id.
            GroupSetting.Instance.ReplaceAll(new[] { new PromptGroupInfo { Id = "g-local", Name = "work" } });
            // No prompts beforehand, so the import must add exactly one.
            PromptSetting.Instance.ReplaceAll(Array.Empty<PromptInfo>());
            ConfigurationPackageService.Instance.Import(package, new[] { "p-1" });

            PromptGroupInfo group = Assert.Single(GroupSetting.Instance.Setting.Groups);
            PromptInfo prompt = Assert.Single(PromptSetting.Instance.Setting.Prompts);
            // The existing group keeps its id but takes the package's spelling of the name.
            Assert.Equal(("g-local", "Work"), (group.Id, group.Name));
            // The imported prompt is re-pointed from g-work to the local id.
            Assert.Equal(("Orders", "g-local"), (prompt.Name, prompt.GroupId));
        }
        finally
        {
            GroupSetting.Instance.ReplaceAll(originalGroups);
            PromptSetting.Instance.ReplaceAll(originalPrompts);
        }
    }

    [Fact]
    public void ExportWithoutChosenPromptAndForeignFileAreRefused()
    {
        string foreign = Path.Combine(TestSettingsFolder.Root, "foreign-" + Guid.NewGuid().ToString("N") + ".json");
        File.WriteAllText(foreign, "{\"AppName\":\"Other\"}");

        // An export with no known prompt id throws instead of writing an empty package.
        Assert.Throws<InvalidOperationException>(() => ConfigurationPackageService.Instance.Export(foreign + ".out", new[] { "no-such-prompt" }));
        // A JSON file naming another app is refused on load.
        Assert.Throws<InvalidOperationException>(() => ConfigurationPackageService.Instance.LoadPackage(foreign));
    }
}
