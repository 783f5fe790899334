/*
 * Playback timing: raises Windows' timer resolution to 1 ms for a run, and waits for a point on a
 * stopwatch by sleeping until close to it and yielding for the last couple of milliseconds.
 */
using System.Diagnostics;

namespace RawInputMacro.Playback;

public static class TimerResolution
{
    /// <summary>Null when Windows refuses; disposing the result restores the old resolution.</summary>
    public static IDisposable? BeginHighResolution() =>
        NativeMethods.timeBeginPeriod(1) == 0 ? new Period() : null;

    /// <summary>Returns at targetMs on the clock, or as soon as the token is cancelled.</summary>
    public static void WaitUntil(Stopwatch clock, double targetMs, CancellationToken cancellationToken)
    {
        while (!cancellationToken.IsCancellationRequested)
        {
            double remaining = targetMs - clock.Elapsed.TotalMilliseconds;
            if (remaining <= 0) return;
            if (remaining > 2) cancellationToken.WaitHandle.WaitOne(TimeSpan.FromMilliseconds(remaining - 2));
            else Thread.Yield();
        }
    }

    private sealed class Period : IDisposable
    {
        public void Dispose() => NativeMethods.timeEndPeriod(1);
    }
}
