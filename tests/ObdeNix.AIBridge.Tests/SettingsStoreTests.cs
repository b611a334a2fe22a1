/*
 * Tests that the JSON settings stores write their files and read them back. Each test changes a
 * singleton through Instance, then builds a new instance with Reload to read the file as the
 * program does at start-up. The Settings collection runs these one at a time with the other tests
 * of the same singletons, and tests that change shared data restore it in finally. All files live
 * in the temporary folder set by TestSettingsFolder.
 */
using Microsoft.Data.Sqlite;
using ObdeNix.AIBridge.Configurations;

namespace ObdeNix.AIBridge.Tests;

[Collection("Settings")]
public class SettingsStoreTests
{
    /// <summary>
    /// A fresh store instance reads its file again, as the program does at start-up.
    /// </summary>
    private static T Reload<T>() => (T)Activator.CreateInstance(typeof(T), nonPublic: true)!;

    [Fact]
    public void PromptsAndGroupsAreSavedAndLoaded()
    {
        GroupSetting.Instance.ReplaceAll(new[] { new PromptGroupInfo { Name = "Sales", Index = 3 } });
        // ReplaceAll gives the new group an Id, which is read back here to link the prompt to it.
        string groupId = GroupSetting.Instance.Setting.Groups.Single().Id;
        PromptSetting.Instance.ReplaceAll(new[] { new PromptInfo { Name = "Orders", GroupId = groupId, Endpoint = "orders" } });

        PromptGroupInfo group = Assert.Single(Reload<GroupSetting>().Setting.Groups);
        PromptInfo prompt = Assert.Single(Reload<PromptSetting>().Setting.Prompts);

        // The reloaded group keeps its Name and Index, and the prompt has a non-empty Id even
        // though none was set.
        Assert.Equal(("Sales", 3), (group.Name, group.Index));
        Assert.False(string.IsNullOrWhiteSpace(prompt.Id));
        Assert.Equal(("Orders", groupId, "orders"), (prompt.Name, prompt.GroupId, prompt.Endpoint));
    }

    [Fact]
    public void UsersAreSavedAndAdminAdminReturnsWhenNoneIsLeft()
    {
        List<UserInfo> original = UserSetting.Instance.Setting.Users.ToList();
        try
        {
            UserSetting.Instance.ReplaceAll(new[] { new UserInfo { Username = "ann", Password = "pw", Name = "Ann", Role = "User" } });
            UserInfo user = Assert.Single(Reload<UserSetting>().Setting.Users);
            // IsEnabled comes back true even though the test never sets it.
            Assert.Equal(("ann", "pw", "Ann", "User", true), (user.Username, user.Password, user.Name, user.Role, user.IsEnabled));

            UserSetting.Instance.ReplaceAll(Array.Empty<UserInfo>());
            // Saving an empty user list still loads one user: admin, with password admin and role
            // Admin, enabled.
            UserInfo admin = Assert.Single(Reload<UserSetting>().Setting.Users);
            Assert.Equal(("admin", "admin", "Admin", true), (admin.Username, admin.Password, admin.Role, admin.IsEnabled));
        }
        finally
        {
            UserSetting.Instance.ReplaceAll(original);
        }
    }

    [Fact]
    public void UnreadableUsersAndPromptsFilesAreKeptBeforeTheFirstSaveOverwritesThem()
    {
        string users = Path.Combine(AppPathSetting.Instance.SettingPath, "users.json");
        string prompts = Path.Combine(AppPathSetting.Instance.SettingPath, "prompts.json");
        try
        {
            // Both files are cut off mid-JSON, so neither can be parsed.
            File.WriteAllText(users, "{\"Users\": [{\"Username\": \"ann\",");
            File.WriteAllText(prompts, "{\"Prompts\": [{\"Name\": \"Orders\",");

            UserSetting loadedUsers = Reload<UserSetting>();
            // The unreadable users file loads as the single default admin.
            Assert.Equal("admin", Assert.Single(loadedUsers.Setting.Users).Username);
            loadedUsers.Save();
            Reload<PromptSetting>().AddPrompt(new PromptInfo { Name = "New" });

            // The first save of each store keeps the unreadable text in a .bak file beside it
            // before writing. The prompts store is saved through AddPrompt rather than Save.
            Assert.Equal("{\"Users\": [{\"Username\": \"ann\",", File.ReadAllText(users + ".bak"));
            Assert.Equal("{\"Prompts\": [{\"Name\": \"Orders\",", File.ReadAllText(prompts + ".bak"));
            Assert.Equal("New", Assert.Single(Reload<PromptSetting>().Setting.Prompts).Name);
        }
        finally
        {
            // Saving from the singletons writes their in-memory state back over both files; the
            // .bak files are then removed.
            UserSetting.Instance.Save();
            PromptSetting.Instance.Save();
            File.Delete(users + ".bak");
            File.Delete(prompts + ".bak");
        }
    }

    [Fact]
    public void ClientIdMadeWithoutAFileIsSavedAndStaysTheSame()
    {
        File.Delete(Path.Combine(AppPathSetting.Instance.SettingPath, "client.json"));

        // With client.json deleted, GetClientId makes an id and saves it, so a second fresh
        // instance reads the same id.
        string clientId = Reload<AppClientSetting>().GetClientId();

        Assert.Equal(clientId, Reload<AppClientSetting>().GetClientId());
    }

    [Fact]
    public void ARootFolderAsSettingPathGetsTheAppFolderUnderIt()
    {
        string root = Path.GetPathRoot(TestSettingsFolder.Root)!;

        // On Unix the root is "/", so the expected path is "/ObdeNix.AIBridge".
        Assert.Equal(Path.Combine(root, "ObdeNix.AIBridge"), AppPathSetting.NormalizeSettingPath(root));
    }

    [Fact]
    public void WebServerUrlIsSavedAndLoaded()
    {
        WebServerInfo original = WebServerSetting.Instance.Setting.WebServer;
        try
        {
            WebServerSetting.Instance.Update(new WebServerInfo { Protocol = "HTTPS", Host = "127.0.0.1", Port = 8443 });

            // Protocol "HTTPS" comes back lowercased in the Url, which is built from the protocol,
            // host and port.
            Assert.Equal("https://127.0.0.1:8443", Reload<WebServerSetting>().Setting.WebServer.Url);
        }
        finally
        {
            WebServerSetting.Instance.Update(original);
        }
    }

    [Fact]
    public void ChangeSettingPath_MovesTheSettingsAndTheyAreReadFromTheNewFolder()
    {
        string defaultPath = AppPathSetting.Instance.SettingPath;
        string newPath = Path.Combine(TestSettingsFolder.Root, "moved", "ObdeNix.AIBridge");
        List<PromptGroupInfo> original = GroupSetting.Instance.Setting.Groups.ToList();
        GroupSetting.Instance.ReplaceAll(new[] { new PromptGroupInfo { Name = "Moved" } });
        // Pooled connections of the vector index would keep its database file open.
        SqliteConnection.ClearAllPools();
        try
        {
            // Only the parent folder is given, and the settings land in its ObdeNix.AIBridge
            // subfolder.
            AppPathSetting.Instance.ChangeSettingPath(Path.Combine(TestSettingsFolder.Root, "moved"));

            // groups.json is moved, not copied, so it is gone from the old folder.
            Assert.True(File.Exists(Path.Combine(newPath, "groups.json")));
            Assert.False(File.Exists(Path.Combine(defaultPath, "groups.json")));
            // The new path itself is saved, since a fresh AppPathSetting reads it back.
            Assert.Equal(newPath, Reload<AppPathSetting>().SettingPath);
            Assert.Equal("Moved", Assert.Single(Reload<GroupSetting>().Setting.Groups).Name);
        }
        finally
        {
            // Moves the settings back and restores the groups, so later tests see the default
            // folder.
            AppPathSetting.Instance.ChangeSettingPath(defaultPath);
            GroupSetting.Instance.ReplaceAll(original);
        }
    }
}
