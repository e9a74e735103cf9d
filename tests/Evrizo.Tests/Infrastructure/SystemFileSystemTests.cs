using System.Text;
using Evrizo.Core.Abstractions;
using Evrizo.Infrastructure.FileSystem;
using Xunit;

namespace Evrizo.Tests.Infrastructure;

public sealed class SystemFileSystemTests : IDisposable
{
    private readonly string root = Directory.CreateTempSubdirectory("evrizo-fs-").FullName;
    private readonly SystemFileSystem fs = new();

    public void Dispose() => Directory.Delete(root, recursive: true);

    [Fact]
    public async Task WritesAppendsReadsMovesAndDeletesFiles()
    {
        var ct = TestContext.Current.CancellationToken;
        var dir = Path.Combine(root, "a");
        var file = Path.Combine(dir, "x.txt");
        fs.CreateDirectory(dir);
        await fs.WriteNewFileAsync(file, "one"u8.ToArray(), ct);
        // The second write replaces the first, so the content is "two" before the append.
        await fs.WriteNewFileAsync(file, "two"u8.ToArray(), ct);
        await fs.WriteAllBytesAsync(file, "+3"u8.ToArray(), append: true, ct);

        Assert.Equal("two+3", Encoding.UTF8.GetString(await fs.ReadAllBytesAsync(file, ct)));
        // "two+3" is 5 ASCII bytes.
        Assert.Equal(5, fs.GetFileLength(file));
        Assert.Equal([file], fs.EnumerateFiles(dir, "*.txt"));
        // "a" is the only directory, because y.txt has not been created yet.
        Assert.Equal([dir], fs.EnumerateDirectories(root));

        var moved = Path.Combine(root, "y.txt");
        fs.MoveFile(file, moved);
        fs.DeleteFile(moved);
        // After the move and the delete, neither the old path nor the new one exists.
        Assert.False(fs.FileExists(moved) || fs.FileExists(file));
    }

    [Fact]
    public async Task ReportsTheFailingPath()
    {
        var missing = Path.Combine(root, "missing.txt");
        var error = await Assert.ThrowsAsync<FileAccessException>(() => fs.ReadAllBytesAsync(missing, TestContext.Current.CancellationToken));
        // The exception carries the exact path that failed, not only a message.
        Assert.Equal(missing, error.Path);
    }
}
