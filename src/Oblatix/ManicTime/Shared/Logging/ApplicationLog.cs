namespace Oblatix.ManicTime.Shared.Logging;

/// <summary>
/// The log of code that has no logger of its own: lines go to the standard error output.
/// </summary>
public static class ApplicationLog
{
    public static void WriteError(Exception exception)
    {
        Console.Error.WriteLine(exception);
    }

    public static void WriteInfo(string message)
    {
        Console.Error.WriteLine(message);
    }
}
