using Evrizo.Cli.Commands;
using Evrizo.Cli.Input;
using Evrizo.Cli.IO;
using Evrizo.Cli.Output;
using Evrizo.Core.Abstractions;
using Evrizo.Core.Execution;
using Evrizo.Core.Registry;
using Evrizo.Core.Serialization;
using Evrizo.Core.Validation;
using Evrizo.Infrastructure.Agent;
using Evrizo.Infrastructure.FileSystem;
using Evrizo.Infrastructure.Http;
using Evrizo.Infrastructure.Llm;
using Evrizo.Infrastructure.Process;
using Evrizo.Nodes;
using Evrizo.Nodes.Diagnostics;
using Evrizo.Nodes.Scopes;
using Evrizo.Nodes.Triggers;
using Evrizo.Secrets;
using Serilog;

namespace Evrizo.Cli;

/// <summary>
/// The real services behind the commands: the system runners and clients, the credential store
/// over the platform secret store, the built-in node catalog, and the handlers built on them.
/// </summary>
internal sealed class CliComposition
{
    private readonly FlowLoader loader;
    private readonly FlowLoader serveLoader;
    private readonly SessionNodeRegistry sessionRegistry;
    private readonly GraphSerializer serializer = new();

    public CliComposition(ILogger log)
    {
        var processRunner = new SystemProcessRunner();
        var credentials = new CredentialStore(PlatformSecretStore.Create((ex, message) => log.Warning(ex, message)));

        // Process control is only there on Windows and macOS; elsewhere the host refuses it, and
        // commands run as named.
        IProcessHost processHost = OperatingSystem.IsWindows()
            ? new SystemProcessHost()
            : OperatingSystem.IsMacOS()
                ? new MacProcessHost()
                : new NotSupportedProcessHost();
        IExecutableResolver executableResolver = OperatingSystem.IsWindows()
            ? new WindowsExecutableResolver()
            : new PassthroughExecutableResolver();

        NodeRegistration.RegisterBuiltIns(
            Registry, processRunner, new SystemFileSystem(), new SystemHttpClient(), credentials,
            new SystemLlmClient(), processHost, executableResolver, agent: new AgentFrameworkRunner());

        Sources.Register(new TimerSourceFactory());
        Sources.Register(new ManualTriggerSourceFactory());
        Sources.Register(new FileWatchSourceFactory());
        Sources.Register(new HttpTriggerSourceFactory(credentials));
        Sources.Register(new GitTriggerSourceFactory(credentials, processRunner));

        // Flows load against the node registry itself: only a registry lets the graph resolve the
        // outputs that follow a node's parameters (flow.input, flow.split). A served flow loads
        // against the session's view of it, where trigger-source types are nodes too; so do the
        // commands that read or check a flow without running it, and list-nodes and describe-node.
        loader = new FlowLoader(Registry, serializer);
        sessionRegistry = new SessionNodeRegistry(Registry, Sources);
        serveLoader = new FlowLoader(sessionRegistry, serializer);
        Doctor = new EnvironmentDoctor(new NodeDefinitionResolver(Registry, Sources), processRunner, credentials);
    }

    public NodeRegistry Registry { get; } = new();

    public TriggerSourceRegistry Sources { get; } = new();

    public EnvironmentDoctor Doctor { get; }

    public RunCommandHandler Run() =>
        new(loader, new InputResolver(), new ResultExtractor(), () => new GraphExecutor(Registry), Registry);

    public ValidateCommandHandler Validate() => new(serveLoader, new FlowValidator(sessionRegistry));

    public ConvertCommandHandler Convert() => new(serveLoader, serializer);

    public ListNodesCommandHandler ListNodes() => new(sessionRegistry);

    public DescribeNodeCommandHandler DescribeNode() => new(sessionRegistry);

    public FlowsCommandHandler Flows() => new(loader, Registry);

    public OrganizeCommandHandler Organize() => new(serveLoader, serializer, sessionRegistry);

    public DoctorCommandHandler DoctorCommand() => new(serveLoader, Doctor);

    public ServeCommandHandler Serve() => new(serveLoader, Registry, Sources);
}
