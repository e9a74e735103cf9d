using Evrizo.Infrastructure.Local;
using Xunit;

namespace Evrizo.Tests.Infrastructure;

public sealed class LocalStateTests : IDisposable
{
    private readonly string root = Directory.CreateTempSubdirectory("evrizo-local-").FullName;

    public void Dispose() => Directory.Delete(root, recursive: true);

    private sealed record Sample(string Name, int Count);

    [Fact]
    public void AtomicJsonFileRoundTripsAndDiscardsUnfinishedWrites()
    {
        var file = Path.Combine(root, "state", "sample.json");
        AtomicJsonFile.Write(file, new Sample("a", 1));
        AtomicJsonFile.Write(file, new Sample("b", 2));
        // Stands in for an interrupted write: the target name plus ".<hex>.tmp", holding truncated
        // JSON.
        var leftover = file + ".0123abcd.tmp";
        File.WriteAllText(leftover, "{\"Name\":");

        // The stray temp file does not affect reading; the last complete write wins.
        Assert.Equal(new Sample("b", 2), AtomicJsonFile.TryRead<Sample>(file));
        AtomicJsonFile.DiscardUnfinishedWrites(file);
        // After discarding, the target is the only file left in its directory.
        Assert.Equal([file], Directory.GetFiles(Path.GetDirectoryName(file)!));

        File.WriteAllText(file, "{ not json");
        // Unparseable JSON reads as null rather than throwing, and so does a deleted file.
        Assert.Null(AtomicJsonFile.TryRead<Sample>(file));
        AtomicJsonFile.Delete(file);
        Assert.Null(AtomicJsonFile.TryRead<Sample>(file));
    }

    [Fact]
    public void ALockFileHasOneOwnerAtATime()
    {
        var lockFile = Path.Combine(root, "host.lock");
        // While the first owner is held, a second Own throws IOException. After disposal the lock
        // can be taken again.
        using (LocalEndpoint.Own(lockFile))
        {
            Assert.Throws<IOException>(() => LocalEndpoint.Own(lockFile));
        }

        using var again = LocalEndpoint.Own(lockFile);
    }

    [Fact]
    public void HostInstanceIsFoundOnlyWhileReadyAndAlive()
    {
        // Uses this process's real id and start time, so the liveness check passes.
        var self = new HostInstance(Environment.ProcessId, SystemProcessLiveness.CurrentProcessStartUnixMs(), "host.sock", "t");
        var file = Path.Combine(root, HostInstance.FileName);

        // A record still marked Starting is not returned, even though its process is alive.
        AtomicJsonFile.Write(file, self with { Starting = true });
        Assert.Null(HostInstance.Find(root));
        AtomicJsonFile.Write(file, self);
        Assert.Equal(self, HostInstance.Find(root));
        // A start time 60 s off no longer matches the live process, so the record counts as stale.
        AtomicJsonFile.Write(file, self with { Started = self.Started - 60_000 });
        Assert.Null(HostInstance.Find(root));
    }

    [Fact]
    public void LocalEndpointChecksHostOriginAndBearer()
    {
        var token = LocalEndpoint.NewToken();
        var bytes = System.Text.Encoding.UTF8.GetBytes(token);

        // Loopback names pass only when the port matches.
        Assert.True(LocalEndpoint.AllowsHost("127.0.0.1", 8080, 8080) && LocalEndpoint.AllowsHost("localhost", 80));
        Assert.False(LocalEndpoint.AllowsHost("evil.example", 8080, 8080) || LocalEndpoint.AllowsHost("localhost", 81, 8080));
        Assert.True(LocalEndpoint.AllowsOrigin("http://[::1]:3000"));
        Assert.False(LocalEndpoint.AllowsOrigin("https://evil.example"));
        Assert.True(LocalEndpoint.AllowsBearer("Bearer " + token, bytes));
        // Only the exact token after the "Bearer " scheme passes; an extra character or a missing
        // scheme fails.
        Assert.False(LocalEndpoint.AllowsBearer("Bearer " + token + "x", bytes) || LocalEndpoint.AllowsBearer(token, bytes));
    }
}
