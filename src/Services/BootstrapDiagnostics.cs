using System.Diagnostics;

namespace MediaCatalog.Services;

/// <summary>
/// Writes start-up and shutdown steps to the debug trace, so a start or a close that hangs can be
/// followed.
/// </summary>
public static class BootstrapDiagnostics
{
    public static void Write(string message) => Trace.WriteLine($"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} {message}");
}
