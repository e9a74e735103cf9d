using System.Net;
using System.Reflection;
using Evrizo.Core.Abstractions;
using Evrizo.Core.Debug;
using Evrizo.Core.Runs;
using Evrizo.Core.Serialization;
using Evrizo.Infrastructure.FileSystem;
using Evrizo.Infrastructure.Local;
using Evrizo.Infrastructure.Process;
using Evrizo.Infrastructure.Runs;
using Evrizo.Mcp.Dtos;
using Evrizo.Mcp.Http;
using Evrizo.Mcp.Runs;
using Evrizo.Mcp.Shared;
using Evrizo.Mcp.Tools;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using ModelContextProtocol.Protocol;
using Serilog;

namespace Evrizo.Mcp;

/// <summary>What one 'evrizo mcp' server serves and how.</summary>
/// <param name="ProjectRoot">Relative tool paths resolve against it.</param>
/// <param name="StateDir">Holds the instance record and, under "runs", the recorded runs.</param>
/// <param name="Port">The loopback port to serve HTTP on; null serves over stdio.</param>
/// <param name="IdleTimeout">An HTTP server stops after this long without a request; null never.</param>
/// <param name="LogFile">Where the log goes; null writes it to standard error.</param>
public sealed record McpServerSettings(
    string ProjectRoot,
    string StateDir,
    int? Port = null,
    bool ReadOnly = false,
    TimeSpan? IdleTimeout = null,
    string? LogFile = null);

/// <summary>
/// Runs the MCP server: over Streamable HTTP on 127.0.0.1 behind <see cref="McpHttpGuard"/>,
/// published through its instance record so 'evrizo mcp connect' can share it, or over stdio.
/// </summary>
public static class McpServerHost
{
    /// <summary>The run snapshot store's folder inside a state directory.</summary>
    public static string RunsDirectory(string stateDir) => Path.Combine(stateDir, "runs");

    /// <summary>
    /// Serves the tools over <paramref name="registry"/>, which also resolves the node types of the
    /// flows they read, until <paramref name="ct"/> ends, stdin closes (stdio), or the server is shut
    /// down or idles out (HTTP). Returns 0, or 1 when the port cannot be bound.
    /// </summary>
    public static Task<int> RunAsync(McpServerSettings settings, INodeRegistry registry, CancellationToken ct) =>
        settings.Port is { } port
            ? RunHttpAsync(settings, port, registry, ct)
            : RunStdioAsync(settings, registry, ct);

    private static async Task<int> RunStdioAsync(McpServerSettings settings, INodeRegistry registry, CancellationToken ct)
    {
        var builder = Host.CreateEmptyApplicationBuilder(new HostApplicationBuilderSettings());
        AddLogging(builder.Logging, settings.LogFile);
        AddServer(builder.Services, settings, registry).WithStdioServerTransport();
        using var host = builder.Build();
        await host.RunAsync(ct);
        return 0;
    }

    private static async Task<int> RunHttpAsync(
        McpServerSettings settings, int port, INodeRegistry registry, CancellationToken ct)
    {
        var token = McpInstanceFile.NewToken();
        var instanceFile = McpStatePaths.InstanceFile(settings.StateDir, port);

        var builder = WebApplication.CreateEmptyBuilder(new WebApplicationOptions());
        builder.WebHost.UseKestrelCore().ConfigureKestrel(kestrel => kestrel.Listen(IPAddress.Loopback, port));
        builder.Services.AddRoutingCore();
        AddLogging(builder.Logging, settings.LogFile);
        builder.Services.AddSingleton(new McpHttpOptions(port, token, settings.IdleTimeout, instanceFile));
        builder.Services.AddSingleton<McpActivityTracker>();
        builder.Services.AddHostedService<IdleShutdownService>();
        AddServer(builder.Services, settings, registry).WithHttpTransport();

        await using var app = builder.Build();
        var tracker = app.Services.GetRequiredService<McpActivityTracker>();
        app.Use(new McpHttpGuard(token, tracker).InvokeAsync);
        app.MapMcp();
        app.MapPost("/shutdown", (IHostApplicationLifetime lifetime) =>
        {
            lifetime.StopApplication();
            return Results.Accepted();
        });

        try
        {
            await app.StartAsync(ct);
        }
        catch (IOException ex)
        {
            app.Logger.LogError("cannot serve on 127.0.0.1:{Port}: {Error}", port, ex.Message);
            return 1;
        }

        var instance = new McpInstance(
            Environment.ProcessId,
            SystemProcessLiveness.CurrentProcessStartUnixMs(),
            port,
            token,
            new PathResolver(settings.ProjectRoot).Root,
            settings.ReadOnly,
            PhysicalPath.Resolve(Environment.ProcessPath ?? throw new InvalidOperationException("cannot determine the evrizo executable path")),
            Version);
        Directory.CreateDirectory(settings.StateDir);
        McpInstanceFile.Write(instanceFile, instance);
        // However the stop comes (idle, /shutdown, the caller), new requests are refused from
        // here on and connectors wait for this server to go instead of starting a rival on its port.
        app.Lifetime.ApplicationStopping.Register(() =>
        {
            tracker.ForceDrain();
            McpInstanceFile.MarkDraining(instanceFile, instance);
        });
        app.Logger.LogInformation("MCP server for {Root} on 127.0.0.1:{Port}", instance.ProjectRoot, port);

        try
        {
            await app.WaitForShutdownAsync(ct);
        }
        finally
        {
            McpInstanceFile.DeleteIfOwned(instanceFile, instance.Pid);
        }

        return 0;
    }

    private static string Version =>
        typeof(McpServerHost).Assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion
        ?? "0";

    /// <summary>
    /// A read-only server offers no tool that runs a node, since a node may write files, run
    /// programs or call services.
    /// </summary>
    private static IMcpServerBuilder AddServer(IServiceCollection services, McpServerSettings settings, INodeRegistry registry)
    {
        var resolver = new PathResolver(settings.ProjectRoot);
        services.AddSingleton(TimeProvider.System);
        services.AddSingleton(resolver);
        services.AddSingleton(new FlowAccess(resolver, new GraphSerializer(), registry));
        services.AddSingleton(new RunManager(new FileRunSnapshotStore(
            new SystemFileSystem(), new RunRecordSerializer(), RunsDirectory(settings.StateDir))));
        services.AddSingleton<RunDtoSanitizer>();
        services.AddSingleton<IDebugController>(new DebugController(registry));

        var server = services.AddMcpServer(options => options.ServerInfo = new Implementation { Name = "evrizo", Version = Version });
        return settings.ReadOnly ? server : server.WithTools<DebugTools>();
    }

    private static void AddLogging(ILoggingBuilder logging, string? logFile)
    {
        logging.AddFilter("Microsoft", Microsoft.Extensions.Logging.LogLevel.Warning);
        logging.AddFilter("Microsoft.Hosting.Lifetime", Microsoft.Extensions.Logging.LogLevel.Information);
        if (logFile is null)
        {
            // Standard output carries the protocol on stdio, so the log never goes there.
            logging.AddConsole(console => console.LogToStandardErrorThreshold = Microsoft.Extensions.Logging.LogLevel.Trace);
            return;
        }

        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(logFile))!);
        // Serilog filters by its own levels, so the framework's chatter is held back here too.
        logging.AddSerilog(new LoggerConfiguration()
            .MinimumLevel.Override("Microsoft", Serilog.Events.LogEventLevel.Warning)
            .MinimumLevel.Override("Microsoft.Hosting.Lifetime", Serilog.Events.LogEventLevel.Information)
            .WriteTo.File(logFile, shared: true)
            .CreateLogger(), dispose: true);
    }
}
