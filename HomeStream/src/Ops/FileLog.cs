namespace HomeStream.Ops;

/// <summary>Where the server and its parts report what they do.</summary>
public interface ILog
{
    void Info(string message);
    void Warn(string message);
    void Error(string message);
    void Error(string message, Exception exception);
}

/// <summary>Appends time-stamped lines to the log file, and to the console when run in a terminal.</summary>
public sealed class FileLog(string path, bool terminal) : ILog
{
    private readonly object _lock = new();

    public void Info(string message) => Write("INFO ", message);
    public void Warn(string message) => Write("WARN ", message);
    public void Error(string message) => Write("ERROR", message);
    public void Error(string message, Exception exception) => Write("ERROR", $"{message}: {exception}");

    private void Write(string level, string message)
    {
        var line = $"{DateTimeOffset.Now:yyyy-MM-dd HH:mm:ss} {level} {message}";
        lock (_lock)
        {
            if (terminal) Console.WriteLine(line);
            // A log that cannot be written must never stop the server.
            try { File.AppendAllText(path, line + Environment.NewLine); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        }
    }
}
