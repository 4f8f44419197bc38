namespace SynoNia.Core.Logging;

/// <summary>
/// The app's log: one timestamped line per call, appended to one file. Safe from any thread; a
/// line that cannot be written is dropped rather than thrown.
/// </summary>
public sealed class FileLog(string filePath)
{
    private readonly object _gate = new();

    /// <summary>The file the lines go to.</summary>
    public string FilePath { get; } = filePath;

    public void Log(string line)
    {
        lock (_gate)
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
                File.AppendAllText(FilePath, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} {line}{Environment.NewLine}");
            }
            catch { }
        }
    }
}
