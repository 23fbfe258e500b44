/*
 * Checks LogFile rotation, which is measured in bytes rather than characters, and LogFile.Tail,
 * which returns the last lines of a file within a byte window and drops a line the window cuts.
 */
namespace BridgeTray.Tests;

public class LogFileTests
{
    [Fact]
    public void RotatesWhenTheNextWriteWouldPassTheLimitInBytes()
    {
        // A unique name keeps this log apart from logs written by other tests.
        var log = LogFile.Named("rotation-" + Guid.NewGuid().ToString("N"));
        log.Append(new string('a', 3_000_000));
        // 1.2 million characters, but 2.4 MB: together past the limit only when counted in bytes.
        log.Append(new string('é', 1_200_000));

        // The first write was rotated to ".1", and the current file holds only the second.
        Assert.True(File.Exists(log.FilePath + ".1"));
        Assert.InRange(new FileInfo(log.FilePath).Length, 1, LogFile.MaxBytes);
    }

    [Fact]
    public void TailGivesTheLastLinesAndDropsTheOneTheWindowCuts()
    {
        var path = Path.Combine(Isolation.Root, "tail-" + Guid.NewGuid().ToString("N") + ".log");
        Directory.CreateDirectory(Isolation.Root);
        // The file is 26 bytes, so the 10-byte window starts at offset 16 with "rd\nfourth\n".
        File.WriteAllText(path, "first\nsecond\nthird\nfourth\n");

        // The trailing newline yields no empty last line.
        Assert.Equal(new[] { "third", "fourth" }, LogFile.Tail(path, 2));
        // The last ten bytes start inside "third".
        Assert.Equal(new[] { "fourth" }, LogFile.Tail(path, 10, maxBytes: 10));
        // A missing file gives an empty result instead of throwing.
        Assert.Empty(LogFile.Tail(path + ".missing", 10));
    }
}
