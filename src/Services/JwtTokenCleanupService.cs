/*
 * Runs a periodic timer that asks the token store to remove expired tokens, first ten minutes
 * after Start and then every ten minutes until Stop or Dispose.
 */
using ObdeNix.AIBridge.Configurations;
using System;
using System.Threading;

namespace ObdeNix.AIBridge.Services;

public sealed class JwtTokenCleanupService : IDisposable
{
    private static JwtTokenCleanupService? _instance;
    private Timer? _timer;
    private readonly TimeSpan _interval = TimeSpan.FromMinutes(10);

    private JwtTokenCleanupService()
    {
    }

    public static JwtTokenCleanupService Instance
    {
        get
        {
            if (_instance == null)
            {
                _instance = new JwtTokenCleanupService();
            }
            return _instance;
        }
    }

    /// <summary>
    /// A second call while a timer exists does nothing. The callback runs on a thread-pool thread.
    /// </summary>
    public void Start()
    {
        if (_timer == null)
        {
            _timer = new Timer(_ => Cleanup(), null, _interval, _interval);
        }
    }

    /// <summary>
    /// Clearing the field lets a later Start create a fresh timer.
    /// </summary>
    public void Stop()
    {
        _timer?.Dispose();
        _timer = null;
    }

    public void Dispose()
    {
        Stop();
    }

    private static void Cleanup()
    {
        JwtTokenSetting.Instance.RemoveExpiredTokens();
    }
}
