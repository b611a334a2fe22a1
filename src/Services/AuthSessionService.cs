using ObdeNix.AIBridge.Configurations;
using System;

namespace ObdeNix.AIBridge.Services;

/// <summary>
/// Holds the user signed in to the desktop program. SessionChanged is raised on the thread that
/// calls Login or Logout.
/// </summary>
public sealed class AuthSessionService
{
    private static AuthSessionService? _instance;

    private AuthSessionService()
    {
    }

    public static AuthSessionService Instance
    {
        get
        {
            if (_instance == null)
            {
                _instance = new AuthSessionService();
            }
            return _instance;
        }
    }

    public event EventHandler? SessionChanged;

    public UserInfo? CurrentUser { get; private set; }

    public bool IsAuthenticated => CurrentUser != null;

    /// <summary>
    /// Same rule as POST /user/auth: an enabled user whose username and password match exactly.
    /// A failed attempt leaves the current session as it was.
    /// </summary>
    public bool Login(string? username, string? password)
    {
        if (string.IsNullOrWhiteSpace(username) || string.IsNullOrWhiteSpace(password))
        {
            return false;
        }

        UserInfo? user = UserSetting.Instance.FindEnabledUser(username, password);
        if (user == null)
        {
            return false;
        }

        CurrentUser = user;
        SessionChanged?.Invoke(this, EventArgs.Empty);
        return true;
    }

    public void Logout()
    {
        CurrentUser = null;
        SessionChanged?.Invoke(this, EventArgs.Empty);
    }
}
