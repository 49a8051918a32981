namespace Licensing;

internal static class CrashReporter
{
    /// <summary>
    /// Appends the time and the exception to the crash log; any failure is swallowed.
    /// </summary>
    public static void LogCrash(Exception exception)
    {
        try
        {
            File.AppendAllText(Path.Combine(AppPaths.LogsDirectory, "crash.log"), $"{DateTimeOffset.UtcNow:O} {exception}{Environment.NewLine}");
        }
        catch { }
    }
}
