/*
 * Runs the automation host for one state root. The top-level code prepares the paths, holds
 * host.lock through LocalEndpoint.Own for the whole run, logs start or failure and returns exit
 * code 0 or 1. Run records this instance in host.json, registers the stores, flow hub, automation
 * engine and session hub as singletons, and serves a local HTTP endpoint that requires a bearer
 * token. The session hub's factory wires flows, drafts and automations into the sessions, so
 * resolving it brings the whole graph up. Once the host is stopping, host.json is marked as
 * draining, and an hourly cleanup loop runs until shutdown.
 */
using System.Linq;
using System.Text;
using System.Text.Json;
using Evrizo.Ade.Host;
using Evrizo.Ade.Sessions;
using Evrizo.Infrastructure.Local;
using Evrizo.Shared.Ade;
using Evrizo.Infrastructure.Process;
using Evrizo.Secrets;
using Microsoft.AspNetCore.Http;
using Path = System.IO.Path;
using System.IO;

var paths = AdePaths.FromArgs(args);
using var log = new HostLog(paths.Root);
try {
  paths.Prepare();
  using var registration = LocalEndpoint.Own(Path.Combine(paths.Root, "host.lock"));
  log.HostStarted();
  await Program.Run(paths, log);
  return 0;
} catch (Exception e) {
  log.HostFailed(e);
  Console.Error.WriteLine(e);
  return 1;
}

/// <summary>The single passive-mode automation host for a state root.</summary>
public partial class Program {
  internal static async Task Run(AdePaths paths, HostLog log) {
    // This runs before HostRegistration reads host.json in PreviousAddress.
    AtomicJsonFile.DiscardUnfinishedWrites(Path.Combine(paths.Root, "host.json"));
    using var registration = new HostRegistration(paths.Root);
    // The endpoint gets a previous host's address only when that host's process is no longer
    // alive.
    using var endpoint = new HostEndpoint(paths, registration.PreviousAddress);
    var instance = new HostInstance(
      Environment.ProcessId,
      SystemProcessLiveness.CurrentProcessStartUnixMs(),
      endpoint.Address,
      LocalEndpoint.NewToken()) {
      Executable = PhysicalPath.Resolve(Environment.ProcessPath)
    };
    // The Starting flag is written before the endpoint is prepared and the server starts, and it
    // is cleared after StartAsync succeeds.
    registration.Write(instance with { Starting = true });
    endpoint.Prepare();
    var agentDir = Path.GetFullPath(Path.Combine(
      AppContext.BaseDirectory, "..", "agent"));
    var cliDir = Path.GetFullPath(Path.Combine(
      AppContext.BaseDirectory, "..", "cli"));
    var binary = Path.Combine(agentDir, AdePaths.Binary("evrizo-code"));
    var builder = WebApplication.CreateSlimBuilder(new WebApplicationOptions {
      Args = [],
      ContentRootPath = AppContext.BaseDirectory
    });
    // Isolated roots keep connection keys in memory; other roots use the platform secret store,
    // with a callback that does nothing.
    builder.Services.AddSingleton<IConnectionKeys>(_ => paths.Isolated
        ? new MemoryConnectionKeys()
        : new PlatformConnectionKeys(PlatformSecretStore.Create((_, _) => { })));
    builder.Services.AddSingleton<AgentLauncher>(_ => new AgentLauncher(
        binary, paths.IsolatedAgentData, log,
        Path.Combine(paths.Root, "sessions"), cliDir) {
      AdeStateDir = paths.Root
    });
    // IAgentLauncher resolves to the same AgentLauncher singleton that ConnectionDirectory takes
    // its Providers from.
    builder.Services.AddSingleton<IAgentLauncher>(services =>
      services.GetRequiredService<AgentLauncher>());
    builder.Services.AddSingleton<ISessionProviders>(services =>
      new ConnectionDirectory(paths.Root,
        services.GetRequiredService<IConnectionKeys>(),
        services.GetRequiredService<AgentLauncher>().Providers));
    builder.Services.AddSingleton<ISessionCatalog>(_ => new SessionCatalog(
      paths.Root, log.Failure));
    builder.Services.AddSingleton(_ => new AutomationDatabase(paths.Root));
    builder.Services.AddSingleton(_ => new CoordinatorMemoryStore(paths.Root));
    builder.Services.AddSingleton(services => new FlowDraftStore(
      services.GetRequiredService<CoordinatorMemoryStore>()));
    builder.Services.AddSingleton<IFlowHub>(services => new FlowHub(
      paths.Root, FlowRuntimeFactory.CreateDefault(
        services.GetRequiredService<ISessionProviders>(),
        services.GetRequiredService<IConnectionKeys>(),
        [agentDir, cliDir], paths.Isolated), log.Failure,
      services.GetRequiredService<AutomationDatabase>()));
    builder.Services.AddSingleton(services => new AutomationEngine(
      services.GetRequiredService<AutomationDatabase>(),
      services.GetRequiredService<IFlowHub>(), log.Failure));
    // Resolving SessionHub creates the coordinator, attaches flows, drafts and automations, and
    // starts the automation engine, so automations begin running when the hub is first resolved.
    builder.Services.AddSingleton(services => {
      var sessions = SessionHub.Open(paths.Root,
        services.GetRequiredService<ISessionCatalog>(),
        services.GetRequiredService<IAgentLauncher>(),
        services.GetRequiredService<ISessionProviders>(), log.Failure);
      var flows = services.GetRequiredService<IFlowHub>();
      var automations = services.GetRequiredService<AutomationEngine>();
      var drafts = services.GetRequiredService<FlowDraftStore>();
      var coordinator = new CoordinatorRuntime(
        services.GetRequiredService<AutomationDatabase>(),
        services.GetRequiredService<CoordinatorMemoryStore>(),
        sessions, log.Failure) { Drafts = drafts };
      sessions.AttachFlows(flows);
      sessions.AttachFlowDrafts(drafts);
      sessions.AttachAutomation(automations, coordinator);
      automations.Start();
      return sessions;
    });
    // Configuration sources and logging providers are cleared, and Args is empty, so command-line
    // and environment settings cannot reconfigure the web host.
    builder.Configuration.Sources.Clear();
    builder.Logging.ClearProviders();
    endpoint.Configure(builder.WebHost);

    var app = builder.Build();
    try {
      // Resolving the hub here builds and starts the whole service graph before any request can
      // arrive.
      var hub = app.Services.GetRequiredService<SessionHub>();
      var tokenBytes = Encoding.UTF8.GetBytes(instance.Token);
      // A browser cannot supply an Authorization header without becoming a
      // CORS client, so forgery by another web page is refused first.
      app.Use(async (context, next) => {
        var request = context.Request;
        // When the Host header has no port, the check uses port 80.
        if (!LocalEndpoint.AllowsHost(request.Host.Host, request.Host.Port ?? 80)
            || request.Headers.ContainsKey("Origin")) {
          context.Response.StatusCode = StatusCodes.Status403Forbidden;
        } else if (request.Headers.Authorization.Count != 1
            || !LocalEndpoint.AllowsBearer(
              request.Headers.Authorization[0]!, tokenBytes)) {
          context.Response.StatusCode = StatusCodes.Status401Unauthorized;
        } else await next(context);
      });
      var languages = Evrizo.Shared.Ade.AdeLanguage.Supported.Select(l => l.Code).ToArray();
      app.UseRequestLocalization(new RequestLocalizationOptions()
          .SetDefaultCulture("en")
          .AddSupportedCultures(languages)
          .AddSupportedUICultures(languages));
      app.MapPost("/command", (AdeCommand command, CancellationToken ct) =>
          hub.CommandAsync(command, ct));
      // When BeginStop refuses, the response is 409 and the host keeps running. Otherwise shutdown
      // is requested and 202 is returned before shutdown completes.
      app.MapPost("/stop", (StopHost stop) => {
        if (!hub.BeginStop(stop.OnlyIdle)) return Results.Conflict();
        app.Lifetime.StopApplication();
        return Results.Accepted();
      });
      // Streams newline-delimited JSON snapshots for a fully qualified project path until the
      // client disconnects or the host stops. Each snapshot is followed by a wait for the hub to
      // move past that snapshot's revision.
      app.MapGet("/events", async (string project, string client, HttpContext context) => {
        if (!Path.IsPathFullyQualified(project)) {
          context.Response.StatusCode = StatusCodes.Status400BadRequest;
          return;
        }
        context.Response.ContentType = "application/x-ndjson";
        using var lifetime = CancellationTokenSource.CreateLinkedTokenSource(
          context.RequestAborted, app.Lifetime.ApplicationStopping);
        try {
          long? providerRevision = null;
          while (!lifetime.IsCancellationRequested) {
            var snapshot = hub.Snapshot(project);
            // Providers are sent only when their revision changes. For provider revisions 3, 3 and
            // 4, the first and third lines carry providers and the second sends null.
            if (snapshot.Providers.Revision == providerRevision)
              snapshot = snapshot with { Providers = null };
            else providerRevision = snapshot.Providers.Revision;
            await context.Response.WriteAsync(
              JsonSerializer.Serialize(snapshot) + "\n", lifetime.Token);
            await context.Response.Body.FlushAsync(lifetime.Token);
            await hub.WaitAsync(snapshot.Revision, lifetime.Token);
          }
        } catch (OperationCanceledException) when (lifetime.IsCancellationRequested) {
        } finally { hub.Disconnect(client); }
      });
      await app.StartAsync();
      // This rewrites the registration without the Starting flag now that the server is listening.
      registration.Write(instance);
      // Shutdown may begin from /stop or from outside, so stopping always calls BeginStop(false)
      // and republishes the registration as draining.
      app.Lifetime.ApplicationStopping.Register(() => {
        hub.BeginStop(false);
        registration.Write(instance with { Draining = true });
      });
      // Cleanup starts before the wait and is awaited after shutdown, so its loop cannot outlive
      // the host.
      var cleanup = Clean(hub, app.Lifetime.ApplicationStopping);
      try { await app.WaitForShutdownAsync(); } finally { await cleanup; }
    } finally {
      if (app is not null) await app.DisposeAsync();
    }
  }
  /// <summary>
  /// Cleans expired sessions once immediately and then on every hourly tick. Cancellation by the
  /// stopping token ends the loop without an error.
  /// </summary>
  internal static async Task Clean(SessionHub hub, CancellationToken stopping) {
    using var hourly = new PeriodicTimer(TimeSpan.FromHours(1));
    try {
      do hub.CleanExpired(DateTimeOffset.UtcNow);
      while (await hourly.WaitForNextTickAsync(stopping));
    }
    catch (OperationCanceledException) when (stopping.IsCancellationRequested) { }
  }
}

sealed record StopHost(bool OnlyIdle, string Project);

/// <summary>
/// Owns host.json for this process: it reads any earlier host's entry and writes this one.
/// </summary>
sealed class HostRegistration(string root) : IDisposable {
  readonly string file = Path.Combine(root, "host.json");
  bool written;
  public string? PreviousAddress {
    get {
      var previous = AtomicJsonFile.TryRead<HostInstance>(file);
      // Returns null when there is no file, when the pid is not positive, or when the process with
      // that pid and start time is still alive. Otherwise it returns the stale host's address.
      return previous is null || previous.Pid <= 0
        || new SystemProcessLiveness().IsAlive(previous.Pid, previous.Started)
              ? null : previous.Address;
    }
  }
  public void Write(HostInstance instance) {
    AtomicJsonFile.Write(file, instance);
    written = true;
  }
  /// <summary>
  /// The file is deleted only if this instance wrote it, so a failure before the first Write leaves
  /// an earlier host's entry in place.
  /// </summary>
  public void Dispose() { if (written) AtomicJsonFile.Delete(file); }
}
