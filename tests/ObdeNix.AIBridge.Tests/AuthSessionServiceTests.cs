using ObdeNix.AIBridge.Configurations;
using ObdeNix.AIBridge.Services;

namespace ObdeNix.AIBridge.Tests;

/// <summary>
/// Tests in the Settings collection never run in parallel, since they all change the shared
/// settings singletons.
/// </summary>
[Collection("Settings")]
public sealed class AuthSessionServiceTests : IDisposable
{
    /// <summary>
    /// Snapshot taken before the constructor adds the test users; Dispose restores it.
    /// </summary>
    private readonly List<UserInfo> _previousUsers = UserSetting.Instance.Setting.Users.ToList();

    public AuthSessionServiceTests()
    {
        UserSetting.Instance.ReplaceAll(_previousUsers.Concat(new[]
        {
            new UserInfo { Username = "session-alice", Password = "secret", Name = "Alice", Role = "Admin", IsEnabled = true },
            new UserInfo { Username = "session-bob", Password = "secret", Name = "Bob", IsEnabled = false },
        }).ToList());
        // Each test starts signed out, whatever an earlier test left.
        AuthSessionService.Instance.Logout();
    }

    public void Dispose()
    {
        AuthSessionService.Instance.Logout();
        UserSetting.Instance.ReplaceAll(_previousUsers);
    }

    [Fact]
    public void Login_SignsInAnEnabledUser_AndLogoutEndsTheSession_EachRaisingSessionChanged()
    {
        var session = AuthSessionService.Instance;
        var raised = new List<bool>();
        // Each raise records IsAuthenticated, so true then false proves login and logout each
        // raised once.
        EventHandler handler = (_, _) => raised.Add(session.IsAuthenticated);
        session.SessionChanged += handler;
        try
        {
            Assert.True(session.Login("session-alice", "secret"));
            Assert.Equal("Alice", session.CurrentUser?.Name);

            session.Logout();
            Assert.False(session.IsAuthenticated);
            Assert.Null(session.CurrentUser);
            Assert.Equal(new[] { true, false }, raised);
        }
        finally
        {
            session.SessionChanged -= handler;
        }
    }

    [Theory]
    [InlineData("session-alice", "Secret")]
    [InlineData("session-bob", "secret")]
    public void Login_RefusesAWrongPasswordOrADisabledUser(string username, string password)
    {
        var session = AuthSessionService.Instance;
        var raised = 0;
        EventHandler handler = (_, _) => raised++;
        session.SessionChanged += handler;
        try
        {
            Assert.False(session.Login(username, password));
            Assert.False(session.IsAuthenticated);
            // A failed login raises no SessionChanged.
            Assert.Equal(0, raised);
        }
        finally
        {
            session.SessionChanged -= handler;
        }
    }
}
