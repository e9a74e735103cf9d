using System.Text.Json;
using Evrizo.Core.Abstractions;
using Evrizo.Core.Automation;
using Evrizo.Infrastructure.Automation;
using Xunit;

namespace Evrizo.Tests.Automation;

public class AutomationProtocolTests
{
    [Fact]
    public void RequestAndResponseRoundTripWithSchemaVersion2()
    {
        // The argument 42 and the Vars map both have to survive the JSON round trip; schemaVersion
        // is written as 2 by the protocol.
        var request = new AutomationRequest("- focus", 5000, 1000, 10, new Dictionary<string, string> { ["a"] = "b" }, 42);
        var json = JsonSerializer.Serialize(request, AutomationProtocol.Json);
        var back = JsonSerializer.Deserialize<AutomationRequest>(json, AutomationProtocol.Json)!;

        Assert.Contains("\"schemaVersion\":2", json);
        // A record compares a dictionary member by reference, and the deserialized Vars is a new
        // dictionary. Vars is therefore blanked on both sides and checked by key below.
        Assert.Equal(request with { Vars = null }, back with { Vars = null });
        Assert.Equal("b", back.Vars!["a"]);

        var response = AutomationResponse.Fail("line 2: boom", 2, [new AutomationStepTrace(2, "click", false, "boom")])
            with { FailureKind = FailureKind.Assertion };
        json = JsonSerializer.Serialize(response, AutomationProtocol.Json);
        var read = JsonSerializer.Deserialize<AutomationResponse>(json, AutomationProtocol.Json)!;

        // The status enum is written as its lowercase member name in quotes, not as a number.
        Assert.Contains("\"status\":\"fail\"", json);
        Assert.Equal((AutomationStatus.fail, FailureKind.Assertion, 2, 2), (read.Status, read.FailureKind, read.Line, read.SchemaVersion));
        Assert.Equal(response.Steps, read.Steps);
    }

    [Fact]
    public async Task RunnerFailsOnLinuxWithoutLaunchingAnything()
    {
        // On Windows and macOS the runner would start real processes, so this test runs only on
        // Linux.
        Assert.SkipUnless(OperatingSystem.IsLinux(), "Linux only");
        var ct = TestContext.Current.CancellationToken;
        var processes = new CountingRunner();
        var runner = new ProcessAutomationRunner(processes);

        var run = await runner.RunAsync(new AutomationRequest("- focus", 1000, 1000, 0), ct);
        var inspect = await runner.InspectAsync(new AutomationInspectRequest(ProcessName: "notepad"), ct);

        Assert.Equal((AutomationStatus.fail, "UI automation is only supported on Windows and macOS"), (run.Status, run.Message));
        Assert.Equal(run.Message, inspect.Message);
        // Zero calls proves the platform check comes before any process is launched, for both run
        // and inspect.
        Assert.Equal(0, processes.Calls);
    }

    /// <summary>
    /// A stub process runner that only counts launches and always reports exit code 0 with empty
    /// output.
    /// </summary>
    private sealed class CountingRunner : IProcessRunner
    {
        public int Calls { get; private set; }

        public Task<ProcessResult> RunAsync(ProcessRequest request, CancellationToken ct)
        {
            Calls++;
            return Task.FromResult(new ProcessResult(0, "", ""));
        }
    }
}
