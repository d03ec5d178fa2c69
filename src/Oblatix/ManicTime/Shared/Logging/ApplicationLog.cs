namespace Oblatix.ManicTime.Shared.Logging;

/// <summary>
/// The log of code that has no logger of its own: the standard error stream.
/// </summary>
public static class ApplicationLog
{
    public static void WriteError(Exception exception)
    {
        Console.Error.WriteLine(exception);
    }
}
