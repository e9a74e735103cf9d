using Autofac;
using Evrizo.App.Services;
using Evrizo.App.ViewModels;
using Evrizo.Core.Abstractions;
using Evrizo.Core.Automation;
using Evrizo.Core.Debug;
using Evrizo.Core.Execution;
using Evrizo.Core.Project;
using Evrizo.Core.Registry;
using Evrizo.Core.Runs;
using Evrizo.Core.Serialization;
using Evrizo.Core.Validation;
using Evrizo.Infrastructure.Agent;
using Evrizo.Infrastructure.Automation;
using Evrizo.Infrastructure.FileSystem;
using Evrizo.Infrastructure.Http;
using Evrizo.Infrastructure.Llm;
using Evrizo.Infrastructure.Process;
using Evrizo.Nodes;
using Evrizo.Nodes.Scopes;
using Evrizo.Secrets;
using ReactiveUI.Avalonia;
using ReactiveUI.Builder;
using Serilog;

namespace Evrizo.App;

/// <summary>
/// Composition root. Wires the app's dependencies together into an Autofac container.
/// ReactiveUI runs on Splat's default resolver, through which nothing of the app is resolved.
/// </summary>
public static class Bootstrapper
{
    /// <summary>Release feed the in-app updater checks. Moving the feed is a one-place change.</summary>
    private const string UpdateFeedUrl = "https://dl.example";

    public static IContainer BuildContainer()
    {
        // The logger is configured first because the secret-store warning callback writes to Log.
        Log.Logger = new LoggerConfiguration()
            .MinimumLevel.Information()
            .WriteTo.Console()
            .WriteTo.Debug()
            .CreateLogger();

        var builder = new ContainerBuilder();

        // ReactiveUI is initialised for Avalonia.
        RxAppBuilder.CreateReactiveUIBuilder()
            .WithAvalonia()
            .BuildApp();

        // These are created ahead of the container because RegisterBuiltIns needs them before
        // Build. The same instances are then registered below, so nodes and container-resolved
        // services share one object of each.
        var processRunner = new SystemProcessRunner();
        var fileSystem = new SystemFileSystem();
        var httpClient = new SystemHttpClient();
        var llmClient = new SystemLlmClient();
        var nodeRegistry = new NodeRegistry();
        // Failures of the platform secret store are routed to the app log.
        IPlatformSecretStore secretStore = PlatformSecretStore.Create(
            (ex, message) => Log.ForContext("SourceContext", "LibSecretStore").Warning(ex, message));
        // Wraps the same secretStore instance that is registered as IPlatformSecretStore.
        var credentialStore = new CredentialStore(secretStore);

        // Process hosting and executable resolution are selected per platform.
        IProcessHost processHost = OperatingSystem.IsWindows()
            ? new SystemProcessHost()
            : OperatingSystem.IsMacOS()
                ? new MacProcessHost()
                : new NotSupportedProcessHost();

        IExecutableResolver executableResolver = OperatingSystem.IsWindows()
            ? new WindowsExecutableResolver()
            : new PassthroughExecutableResolver();

        var automationRunner = new ProcessAutomationRunner(processRunner);

        // The agent backend used by the Agent scope nodes.
        var agentRunner = new AgentFrameworkRunner();

        // Node definitions are added to the registry here, before the registry is handed to the
        // container, so every consumer sees the full built-in catalogue.
        NodeRegistration.RegisterBuiltIns(
            nodeRegistry,
            processRunner,
            fileSystem,
            httpClient,
            credentialStore,
            llmClient,
            processHost,
            executableResolver,
            automationRunner,
            agentRunner);

        // One registry object serves both interfaces; a second registration of a new NodeRegistry
        // would give the two an empty, separate catalogue.
        builder.RegisterInstance(nodeRegistry).As<INodeRegistry>().SingleInstance();
        builder.RegisterInstance(nodeRegistry).As<INodeDefinitionProvider>().SingleInstance();
        builder.RegisterInstance(processRunner).As<IProcessRunner>().SingleInstance();
        builder.RegisterInstance(fileSystem).As<IFileSystem>().SingleInstance();
        builder.RegisterInstance(httpClient).As<IHttpClient>().SingleInstance();
        builder.RegisterInstance(llmClient).As<ILlmClient>().SingleInstance();
        builder.RegisterInstance(secretStore).As<IPlatformSecretStore>().SingleInstance();
        builder.RegisterInstance(credentialStore).As<ICredentialStore>().SingleInstance();
        builder.RegisterInstance(processHost).As<IProcessHost>().SingleInstance();
        builder.RegisterInstance(automationRunner).As<IAutomationRunner>().SingleInstance();
        builder.RegisterInstance(agentRunner).As<IAgentRunner>().SingleInstance();

        // Stateless executor; a fresh one per run keeps cancellation/run-id state scoped to one execution.
        builder.RegisterType<GraphExecutor>().As<IGraphExecutor>().InstancePerDependency();
        builder.RegisterType<DebugController>().As<IDebugController>().InstancePerDependency();
        // Every resolve builds a new editor, each with its own executor and debug controller.
        builder.RegisterType<GraphEditorViewModel>().AsSelf().InstancePerDependency();
        builder.RegisterType<FlowValidator>().As<IFlowValidator>().SingleInstance();
        builder.RegisterType<ProjectManifestSerializer>().AsSelf().SingleInstance();
        builder.RegisterType<ProjectScaffold>().AsSelf().SingleInstance();

        // The Project Explorer enumerates its tree through the artifact providers. SCRIPTS lists
        // YAML files only; INPUTS lists every file of its folder.
        builder.RegisterType<FlowProjectArtifactProvider>().As<IProjectArtifactProvider>().SingleInstance();
        // Several providers share IProjectArtifactProvider; resolving
        // IEnumerable<IProjectArtifactProvider> yields all four in registration order, while a
        // single resolve yields only the last.
        builder.RegisterType<OpaqueDeploymentArtifactProvider>().As<IProjectArtifactProvider>().SingleInstance();
        // The factory captures the shared fileSystem instance rather than resolving IFileSystem.
        builder.Register(_ => new DirectoryProjectArtifactProvider(
                fileSystem,
                declarationKind: "script",
                locationFolder: "SCRIPTS",
                categoryOrder: 300,
                settingsFolder: "scripts",
                path => path.EndsWith(".yaml", StringComparison.OrdinalIgnoreCase)
                    || path.EndsWith(".yml", StringComparison.OrdinalIgnoreCase)))
            .As<IProjectArtifactProvider>()
            .SingleInstance();
        builder.Register(_ => new DirectoryProjectArtifactProvider(
                fileSystem,
                declarationKind: "input",
                locationFolder: "INPUTS",
                categoryOrder: 400,
                settingsFolder: "inputs",
                null))
            .As<IProjectArtifactProvider>()
            .SingleInstance();

        builder.RegisterType<ProjectScanner>().AsSelf().SingleInstance();
        builder.RegisterType<ProjectOperations>().As<IProjectOperations>().SingleInstance();
        builder.RegisterType<ProjectExplorerViewModel>().AsSelf().SingleInstance();
        builder.RegisterType<RunRecordSerializer>().AsSelf().SingleInstance();
        builder.RegisterType<RunRecorder>().AsSelf().SingleInstance();
        builder.RegisterType<GraphSerializer>().AsSelf().SingleInstance();
        builder.RegisterType<FlowFileService>().As<IFlowFileService>().SingleInstance();
        builder.RegisterType<FlowSourceCodec>().AsSelf().SingleInstance();
        // RegisterInstance always hands out this one object, so no lifetime is given.
        builder.RegisterInstance(TimeProvider.System).As<TimeProvider>();
        // Captured once: whether the platform store is live or has fallen back to the
        // null store.
        var canManageSecrets = secretStore is not NullSecretStore;
        builder.Register(_ => new SecretsSettingsViewModel(secretStore, canManageSecrets)).AsSelf().InstancePerDependency();
        builder.RegisterType<SettingsViewModel>().AsSelf().InstancePerDependency();
        builder.RegisterType<ProjectConfigViewModel>().AsSelf().InstancePerDependency();
        // The app-scope shell (title bar, nav rail, project explorer); the graph editor is its Content.
        builder.RegisterType<ShellViewModel>().AsSelf().SingleInstance();

        // The updater checks the release feed at UpdateFeedUrl.
        builder.RegisterInstance<IUpdateChecker>(new VelopackUpdateChecker(UpdateFeedUrl)).SingleInstance();
        builder.RegisterType<UpdateService>().AsSelf().SingleInstance();

        // Disposing the container also disposes registered instances that implement IDisposable,
        // because RegisterInstance leaves them owned by it.
        return builder.Build();
    }
}
