using System.Diagnostics;

namespace Oblatix.ManicTime.Shared.Profiling;

public static class Profiler
{
    /// <summary>
    /// Times one task as a tracing activity, stopped when the result is disposed.
    /// </summary>
    public static IDisposable Task(string name)
    {
        return new Activity(name).Start();
    }
}
