/*
 * Base for timed operations: a stopwatch starts in the constructor, hasTimedOut compares elapsed
 * milliseconds with the timeout, and elapsedTime reports elapsed seconds from ticks.
 */
using System.Diagnostics;

internal abstract class AsyncComputeOperation
{
    private readonly Stopwatch _stopwatch = new Stopwatch();
    private readonly int _timeoutMs;

    protected AsyncComputeOperation(int timeoutMs)
    {
        _timeoutMs = timeoutMs;
        _stopwatch.Start();
    }

    protected bool hasTimedOut => _stopwatch.ElapsedMilliseconds >= _timeoutMs;

    public double elapsedTime => _stopwatch.ElapsedTicks / (1.0 * Stopwatch.Frequency);

    public abstract void Execute(bool disposed);
}
