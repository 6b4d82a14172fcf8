/*
 * Appends error entries, each with a timestamp, the message and the full exception text, to a
 * daily file named studio-yyyyMMdd.log in the log folder. A lock keeps concurrent writers in this
 * process from interleaving. I/O and access errors are swallowed, so logging never throws these.
 */
using System.Text;

namespace PostgreSqlStudio.Services;

public static class LogService
{
    private static readonly object SyncRoot = new();

    public static void Error(string message, Exception exception)
    {
        try
        {
            AppPaths.EnsureCreated();
            var fileName = Path.Combine(AppPaths.LogDirectory, $"studio-{DateTime.Now:yyyyMMdd}.log");
            var entry = $"{DateTimeOffset.Now:yyyy-MM-dd HH:mm:ss.fff zzz} FEHLER {message}{Environment.NewLine}{exception}{Environment.NewLine}{Environment.NewLine}";
            lock (SyncRoot)
            {
                File.AppendAllText(fileName, entry, Encoding.UTF8);
            }
        }
        catch (IOException)
        {
            // Ein nicht schreibbares Protokoll darf die Anwendung nicht beenden.
        }
        catch (UnauthorizedAccessException)
        {
        }
    }
}
