/*
 * Spaces out retries after failures, lengthening the wait while the same error type and message
 * repeat, and starting over when a different one appears.
 */
using System;
namespace FenroRio
{
public sealed class ErrorBackoff
{
    private string fingerprint;
    public int Count { get; private set; }
    public DateTime NextAttemptUtc { get; private set; }
    public bool CanAttempt(DateTime now) { return now >= NextAttemptUtc; }
    /// <summary>
    /// Count picks a step in a 1, 2, 5, 10 minute ladder, clamped at both ends; the third identical
    /// error gives index 2, so 5 minutes.
    /// </summary>
    public TimeSpan Delay { get { return TimeSpan.FromMinutes(new[] { 1, 2, 5, 10 }[Math.Min(3, Math.Max(0, Count - 1))]); } }
    public string Record(Exception error, DateTime now)
    {
        var next = error.GetType().FullName + ": " + error.Message;
        Count = fingerprint == next ? Count + 1 : 1;
        fingerprint = next;
        NextAttemptUtc = now.Add(Delay);
        // The first occurrence returns the full exception text; repeats get a one-line summary
        // with the count and the wait.
        return Count == 1 ? error.ToString() : "Repeated error " + Count + ": " + next.Replace('\r', ' ').Replace('\n', ' ') + " (next check in " + Delay.TotalMinutes + " min)";
    }
    public void Reset() { fingerprint = null; Count = 0; NextAttemptUtc = DateTime.MinValue; }
}
}
