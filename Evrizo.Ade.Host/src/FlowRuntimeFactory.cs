/*
 * Builds the node registry, validator, executors and debuggers that run flows, all sharing one
 * registry. CreateDefault wires the built-in nodes to platform services: a scoped process runner
 * and file system, HTTP and LLM clients, and credentials that fall back from the secret store to
 * provider connection keys. It also picks a process host and executable resolver for the current
 * OS. Provider connections feed both credential lookup and the agent CLI's default environment,
 * which is rebuilt from current provider state each time an evrizo-code process is started.
 */
using Evrizo.Core.Abstractions;
using Evrizo.Core.Debug;
using Evrizo.Core.Execution;
using Evrizo.Core.Registry;
using Evrizo.Core.Serialization;
using Evrizo.Core.Validation;
using Evrizo.Nodes;
using Evrizo.Infrastructure.Agent;
using Evrizo.Infrastructure.Automation;
using Evrizo.Infrastructure.FileSystem;
using Evrizo.Infrastructure.Http;
using Evrizo.Infrastructure.Llm;
using Evrizo.Infrastructure.Process;
using Evrizo.Secrets;
using Evrizo.Ade.Sessions;
using Evrizo.Shared.Ade;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Evrizo.Ade.Host;

public sealed class FlowRuntimeFactory
{
    public INodeRegistry Registry { get; }
    public IFlowValidator Validator { get; }
    public GraphSerializer Serializer { get; } = new();

    /// <summary>
    /// The validator is built over the same registry, so it checks flows against exactly the node
    /// types that executors and debuggers can run.
    /// </summary>
    public FlowRuntimeFactory(INodeRegistry registry)
    {
        Registry = registry;
        Validator = new FlowValidator(registry);
    }

    public IGraphExecutor CreateExecutor() => new GraphExecutor(Registry);

    public DebugController CreateDebugger() => new(Registry);

    public static FlowRuntimeFactory CreateDefault(
        ISessionProviders providers, IConnectionKeys keys, string[] extraPaths, bool isolated)
    {
        // The raw runner is shared: the scoped wrapper uses it for flow nodes, and the automation
        // runner below receives it directly, so automation processes get no scope working
        // directory, PATH prepending or agent defaults.
        var foundation = new SystemProcessRunner();
        var processRunner = new AdeFlowProcessRunner(
            foundation, extraPaths, () => DefaultAgentEnvironment(providers, keys));
        var fileSystem = new AdeFlowFileSystem(new SystemFileSystem());
        var http = new SystemHttpClient();
        var llm = new SystemLlmClient();
        // An isolated host uses a stub that resolves nothing and discards stores, so nothing is
        // read from or written to the platform secret store.
        var secrets = new CredentialStore(
            isolated ? new NullSecretStore() : PlatformSecretStore.Create((_, _) => { }));
        var credentials = new AdeFlowCredentialStore(secrets, providers, keys);
        // Platforms other than Windows and macOS get NotSupportedProcessHost.
        var processHost = OperatingSystem.IsWindows()
            ? (IProcessHost)new SystemProcessHost()
            : OperatingSystem.IsMacOS()
                ? new MacProcessHost()
                : new NotSupportedProcessHost();
        var executableResolver = OperatingSystem.IsWindows()
            ? (IExecutableResolver)new WindowsExecutableResolver()
            : new Evrizo.Nodes.Scopes.PassthroughExecutableResolver();
        var automation = new ProcessAutomationRunner(foundation);

        var registry = new NodeRegistry();
        NodeRegistration.RegisterBuiltIns(
            registry, processRunner, fileSystem, http, credentials, llm, processHost,
            executableResolver, automation, new AgentFrameworkRunner());
        return new FlowRuntimeFactory(registry);
    }

    /// <summary>
    /// Environment defaults for the agent CLI, built from the provider connections: each
    /// provider kind's key variable gets the connection's stored key and its parameter variable
    /// gets the connection's parameter. The first connection to name a variable wins.
    /// </summary>
    private static Dictionary<string, string> DefaultAgentEnvironment(
        ISessionProviders providers, IConnectionKeys keys)
    {
        // Keys compare case-insensitively and TryAdd keeps the first value, so with two
        // connections of the same preset the earlier connection's key is used and the later one is
        // ignored.
        var defaults = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var connection in providers.State.Connections)
        {
            var kind = ProviderCatalog.Kind(connection.Access.Preset);
            // A key default needs all three: a key variable for the provider kind, a key slot on
            // the connection, and a non-empty stored key.
            if (kind.KeyVariable is { } slot && connection.KeySlot is { } keySlot
                && keys.Read(keySlot) is { Length: > 0 } secret)
                defaults.TryAdd(slot, secret);
            if (kind.ParameterVariable is { } parameterName
                && !string.IsNullOrWhiteSpace(connection.Access.Parameter))
                defaults.TryAdd(parameterName, connection.Access.Parameter);
        }
        return defaults;
    }

    private sealed class NullSecretStore : IPlatformSecretStore
    {
        public string? Resolve(string name) => null;
        public void Store(string name, string secret) { }
        public bool Delete(string name) => false;
        public IReadOnlyList<string> List() => [];
        public Task<string?> ResolveAsync(string name, CancellationToken ct) => Task.FromResult<string?>(null);
        public Task StoreAsync(string name, string secret, CancellationToken ct) => Task.CompletedTask;
        public Task<bool> DeleteAsync(string name, CancellationToken ct) => Task.FromResult(false);
        public Task<IReadOnlyList<string>> ListAsync(CancellationToken ct) => Task.FromResult<IReadOnlyList<string>>([]);
    }
}
