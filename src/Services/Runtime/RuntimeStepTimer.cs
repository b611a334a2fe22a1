using System.Diagnostics;

namespace ObdeNix.AIBridge.Services.Runtime;

/// <summary>
/// Logs the start of one runtime step at once and its end, with the elapsed milliseconds, on
/// Complete or Fail. The end message is built when it is logged, so it can read values set during
/// the step; only the first Complete or Fail is logged.
/// </summary>
public sealed class RuntimeStepTimer
{
    private readonly Action<string> _log;
    private readonly Func<long, string> _completedMessage;
    private readonly TimeProvider _timeProvider;
    private readonly long _startedTimestamp;
    private bool _isFinished;

    public RuntimeStepTimer(Action<string> log, string startedMessage, Func<long, string> completedMessage, TimeProvider? timeProvider = null)
    {
        _log = log;
        _completedMessage = completedMessage;
        _timeProvider = timeProvider ?? TimeProvider.System;
        _startedTimestamp = _timeProvider.GetTimestamp();
        _log(startedMessage);
    }

    public void Complete()
    {
        Finish(_completedMessage);
    }

    public void Fail(Func<long, string> failedMessage)
    {
        Finish(failedMessage);
    }

    private void Finish(Func<long, string> message)
    {
        if (_isFinished)
            return;

        _isFinished = true;
        // Rounded half away from zero, as AiChatClient reports its times.
        long elapsedMilliseconds = (long)Math.Round(_timeProvider.GetElapsedTime(_startedTimestamp).TotalMilliseconds, MidpointRounding.AwayFromZero);
        _log(message(elapsedMilliseconds));
    }
}
