using Evrizo.Core.Runs;
using Evrizo.Infrastructure.FileSystem;
using Evrizo.Infrastructure.Runs;
using Xunit;

namespace Evrizo.Tests.Infrastructure;

public sealed class FileRunSnapshotStoreTests : IDisposable
{
    private readonly string root = Directory.CreateTempSubdirectory("evrizo-runs-").FullName;

    /// <summary>
    /// xUnit builds a new instance per test, so each test gets and removes its own root.
    /// </summary>
    public void Dispose() => Directory.Delete(root, recursive: true);

    [Fact]
    public async Task SavesAndReadsBackARun()
    {
        var ct = TestContext.Current.CancellationToken;
        var store = new FileRunSnapshotStore(new SystemFileSystem(), new RunRecordSerializer(), root);
        // A fixed UTC start keeps the RunSummary record equality exact.
        var started = new DateTimeOffset(2025, 1, 2, 3, 4, 5, TimeSpan.Zero);
        var record = new RunRecord("run1", "f1", "Flow", "flow.yaml", "success", started, 42,
            new Dictionary<string, string> { ["n1"] = "Success" }, [new PortValueEntry("n1", "out", "v")],
            null, null, null, null, null, false);
        LogLine[] logs = [new(1, started, "info", "n1", "first"), new(2, started, "info", null, "second")];

        await store.SaveAsync(record, logs, ct);

        Assert.Equal("Flow", (await store.GetAsync("run1", ct))!.FlowName);
        Assert.Equal([new RunSummary("run1", "Flow", "success", started, 42)], await store.ListAsync(ct));
        // Asking after sequence 1 returns only the lines numbered above it, here "second".
        Assert.Equal(["second"], (await store.GetLogsAsync("run1", 1, ct)).Select(l => l.Message));
        Assert.Equal("v", (await store.GetPortValuesAsync("run1", ct))![("n1", "out")]);
        // A run id holding "../" is refused as a format error instead of being resolved outside
        // root.
        await Assert.ThrowsAsync<RunFormatException>(() => store.GetAsync("../x", ct));
    }
}
