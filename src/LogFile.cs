using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace BridgeTray;

/// <summary>
/// One of Bridge's append-only log files, opened and closed around each write.
/// </summary>
/// <remarks>
/// <b>Opening per write is what makes rotating safe.</b> A process that holds a log open
/// while something moves it aside is left logging into the renamed file. It costs an open
/// per call, which is nothing at log rates.
/// </remarks>
sealed class LogFile
{
    // Per profile, so a development build's log is not interleaved into the installed
    // one's with no way to tell which produced a line.
    public static string Directory => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "Bridge", "logs", Config.Profile);

    /// <summary>
    /// Registry keys ignore case, so "Tray" and "tray" share one instance and one lock.
    /// </summary>
    public string FilePath { get; }

    static readonly ConcurrentDictionary<string, LogFile> Shared =
        new(StringComparer.OrdinalIgnoreCase);

    public static LogFile Named(string name) =>
        Shared.GetOrAdd(name, n => new LogFile(Path.Combine(Directory, n + ".log")));

    readonly object gate = new();
    /// <summary>
    /// Kept in memory to save a stat on every write; a rotation done by another process is not seen
    /// until restart.
    /// </summary>
    long written = -1; // Unknown until the first write needs the size.

    // 5 MiB. Keeping the previous file as `.1` means a few days of a busy install are
    // still findable when something is wrong.
    public const long MaxBytes = 5 * 1024 * 1024;

    LogFile(string path) => FilePath = path;

    /// <summary>Append text, which may end without a newline of its own.</summary>
    public void Append(string text)
    {
        if (string.IsNullOrEmpty(text)) return;
        // One timestamp for every line of a single call, so a multi-line entry stays grouped when
        // read back.
        var stamp = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.fffZ", System.Globalization.CultureInfo.InvariantCulture);
        var sb = new StringBuilder();
        foreach (var line in text.Split('\n'))
        {
            var l = line.TrimEnd('\r');
            if (l.Length == 0) continue;
            sb.Append(stamp).Append(' ').Append(l).Append(Environment.NewLine);
        }
        if (sb.Length == 0) return;
        var chunk = sb.ToString();

        lock (gate)
        {
            try
            {
                System.IO.Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
                // An existing file's size is read once, so appending to last run's log still
                // respects MaxBytes.
                if (written < 0)
                    written = File.Exists(FilePath) ? new FileInfo(FilePath).Length : 0;
                var bytes = Encoding.UTF8.GetByteCount(chunk);
                // Rotate only at a line boundary, so no entry is ever cut in half.
                if (written + bytes > MaxBytes)
                {
                    Rotate(FilePath);
                    // A failed rotation leaves the file in place, so its size is read again.
                    written = File.Exists(FilePath) ? new FileInfo(FilePath).Length : 0;
                }
                File.AppendAllText(FilePath, chunk);
                written += bytes;
            }
            catch
            {
                // A log that cannot be written must not take whatever it was logging down with it.
            }
        }
    }

    /// <param name="limit">
    /// Rotate only when the file has grown past this size. At 0 the file is rotated
    /// whenever this is called.
    /// </param>
    public static void Rotate(string path, long limit = 0)
    {
        try
        {
            if (!File.Exists(path)) return;
            // A limit of 0 or below skips the size check and always rotates.
            if (limit > 0 && new FileInfo(path).Length <= limit) return;
            var old = path + ".1";
            if (File.Exists(old)) File.Delete(old);
            // Only one older generation is kept; the previous ".1" is lost at each rotation.
            File.Move(path, old);
        }
        catch
        {
            // See above.
        }
    }

    /// <summary>
    /// The last <paramref name="count"/> lines. Reads only the tail rather than the whole
    /// file, because a log that has been writing for weeks is tens of megabytes and this is
    /// called from a tray menu.
    /// </summary>
    public static List<string> Tail(string path, int count, int maxBytes = 512 * 1024)
    {
        try
        {
            if (!File.Exists(path)) return new List<string>();
            // Sharing write and delete lets the tray read while a writer appends or a rotation
            // moves the file.
            using var fs = new FileStream(path, FileMode.Open, FileAccess.Read,
                FileShare.ReadWrite | FileShare.Delete);
            // For example, a 3 MiB file with the default 512 KiB window starts reading 2.5 MiB in.
            var start = Math.Max(0, fs.Length - maxBytes);
            fs.Seek(start, SeekOrigin.Begin);
            using var reader = new StreamReader(fs, Encoding.UTF8);
            var lines = new List<string>(
                reader.ReadToEnd().Split('\n').Select(l => l.TrimEnd('\r')).Where(l => l.Length > 0));
            // The first line is almost certainly cut off wherever the seek landed.
            if (start > 0 && lines.Count > 0) lines.RemoveAt(0);
            return lines.Count > count ? lines.GetRange(lines.Count - count, count) : lines;
        }
        catch
        {
            return new List<string>();
        }
    }
}
