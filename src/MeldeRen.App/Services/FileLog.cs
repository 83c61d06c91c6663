using System.IO;
using System.Text;

namespace MeldeRen.App.Services;

/// <summary>
/// Daily log file for troubleshooting:
/// <c>%LOCALAPPDATA%\MeldeRen\logs\melderen-YYYY-MM-dd.log</c>.
///
/// <para>Levels: <c>0</c> = errors only; <c>1</c> = normal level, the default;
/// <c>2</c> = detail; <c>3</c> = debug.</para>
/// </summary>
public static class FileLog
{
    public static int Level { get; set; } = 1;

    public static string Folder =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "MeldeRen", "logs");

    public static void Error(string text) => Write(0, "ERROR", text);

    public static void Info(string text) => Write(1, "INFO ", text);

    /// <summary>Detail: only written when the level is 2 or higher.</summary>
    public static void Detail(string text) => Write(2, "DETAIL", text);

    public static void Debug(string text) => Write(3, "DEBUG", text);

    private static readonly object Lock = new();

    private static void Write(int level, string tag, string text)
    {
        // The level check runs before the lock and any file access, so suppressed entries cost
        // nothing.
        if (level > Level) return;
        try
        {
            // The lock keeps concurrent writers from interleaving lines in the same file.
            lock (Lock)
            {
                // Recreates the folder if it was deleted while the app runs.
                Directory.CreateDirectory(Folder);
                File.AppendAllText(
                    Path.Combine(Folder, $"melderen-{DateTime.Now:yyyy-MM-dd}.log"),
                    $"{DateTime.Now:HH:mm:ss.fff} {tag} {text}{Environment.NewLine}",
                    Encoding.UTF8);
            }
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            // Logging always comes second: never break the app.
        }
    }

    /// <summary>Deletes log files older than <paramref name="days"/> days.</summary>
    public static void Prune(int days)
    {
        try
        {
            if (!Directory.Exists(Folder)) return;
            foreach (var file in Directory.EnumerateFiles(Folder, "melderen-*.log"))
            {
                // Age is judged by last write time, not the date in the name: with days = 7, a
                // file last written eight days ago is deleted.
                if (File.GetLastWriteTime(file) < DateTime.Now.AddDays(-days))
                    File.Delete(file);
            }
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
        }
    }
}
