namespace MediaCatalog.Services;

/// <summary>
/// Appends timestamped lines to one file a day in the logs folder; the lock keeps lines from
/// several threads whole.
/// </summary>
public sealed class SimpleLogger
{
    private readonly string _folder;
    private readonly object _gate = new();

    public SimpleLogger(string logsFolder) { _folder = logsFolder; }

    public void Info(string message) => Write("INFO", message);

    public void Warn(string message) => Write("WARN", message);

    public void Error(Exception exception, string message) => Write("ERROR", message + Environment.NewLine + exception);

    private void Write(string level, string message)
    {
        DateTime now = DateTime.Now;
        lock (_gate)
        {
            File.AppendAllText(Path.Combine(_folder, $"log-{now:yyyyMMdd}.txt"), $"{now:yyyy-MM-dd HH:mm:ss.fff} [{level}] {message}{Environment.NewLine}");
        }
    }
}
