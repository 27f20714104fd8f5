using System.IO;

namespace Nordaren;

/// <summary>
/// What the app did and what failed, in %AppData%\Nordaren\log.txt, for working out a problem
/// on someone's PC.
/// </summary>
/// <remarks>
/// Callers write sizes and reasons, never text that was read. Lines come from every thread (the
/// key hook, the audio, the UIA workers), so writes take turns.
/// </remarks>
internal static class Log
{
    static readonly object Turn = new();

    public static void Info(string message) => Write(message);

    public static void Error(string what, Exception error) => Write($"{what} failed: {error.GetType().Name}: {error.Message}");

    static void Write(string line)
    {
        lock (Turn)
        {
            try
            {
                Directory.CreateDirectory(AppSettings.Folder);
                var path = Path.Combine(AppSettings.Folder, "log.txt");
                // Past 512 KB the log becomes log.old.txt and starts afresh, so the two never hold
                // more than about 1 MB.
                if (File.Exists(path) && new FileInfo(path).Length > 512 * 1024)
                    File.Move(path, Path.Combine(AppSettings.Folder, "log.old.txt"), true);
                File.AppendAllText(path, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} {line}{Environment.NewLine}");
            }
            // A log that can't be written is no reason to stop what was being logged.
            catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
        }
    }
}
