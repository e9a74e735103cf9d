using Evrizo.Core.Abstractions;
using Evrizo.Core.Automation;
using Evrizo.Core.Registry;
using Evrizo.Nodes.Agent;
using Evrizo.Nodes.Container;
using Evrizo.Nodes.Control;
using Evrizo.Nodes.Files;
using Evrizo.Nodes.Flow;
using Evrizo.Nodes.Git;
using Evrizo.Nodes.Http;
using Evrizo.Nodes.Input;
using Evrizo.Nodes.Json;
using Evrizo.Nodes.Llm;
using Evrizo.Nodes.Output;
using Evrizo.Nodes.Scopes;
using Evrizo.Nodes.Script;
using Evrizo.Nodes.Shell;

namespace Evrizo.Nodes;

/// <summary>Fills a node registry with the built-in node types.</summary>
public static class NodeRegistration
{
    /// <summary>
    /// Registers every built-in node type. Nodes that need a service share the instances given
    /// here; a missing process host, executable resolver or agent runner is replaced by one that
    /// fails when a node uses it (or, for the resolver, passes the command through).
    /// </summary>
    public static void RegisterBuiltIns(
        NodeRegistry registry,
        IProcessRunner processRunner,
        IFileSystem fileSystem,
        IHttpClient httpClient,
        ICredentialStore credentials,
        ILlmClient llm,
        IProcessHost? processHost = null,
        IExecutableResolver? executableResolver = null,
        IAutomationRunner? automation = null,
        IAgentRunner? agent = null)
    {
        // Only the registry is checked here; the other services go to the factories as given.
        ArgumentNullException.ThrowIfNull(registry);
        processHost ??= UnavailableProcessHost.Instance;
        executableResolver ??= new PassthroughExecutableResolver();
        agent ??= UnavailableAgentRunner.Instance;

        Register(registry, () => new FlowInputNode());
        Register(registry, () => new FlowResultNode());
        registry.Register(new FlowRunNodeFactory(processRunner));
        Register(registry, () => new SplitNode());
        Register(registry, () => new MergeNode());
        Register(registry, () => new IfNode());
        Register(registry, () => new GateNode());
        Register(registry, () => new LooperNode());
        Register(registry, () => new AssertNode());
        Register(registry, () => new CoalesceNode());
        Register(registry, () => new DelayNode());
        Register(registry, () => new InputValueNode());
        Register(registry, () => new ManualInputNode());
        Register(registry, () => new OutputPreviewNode());
        Register(registry, () => new JsonTextNode());
        registry.Register(new FileReadNodeFactory(fileSystem));
        registry.Register(new FileWriteNodeFactory(fileSystem));
        registry.Register(new HttpRequestNodeFactory(httpClient));
        registry.Register(new ApiQueryNodeFactory(httpClient, credentials));
        registry.Register(new LlmNodeFactory(llm, credentials));
        registry.Register(new CustomLlmNodeFactory(llm, credentials));
        registry.Register(new AgentCliNodeFactory(processRunner, credentials));
        registry.Register(new AgentRunNodeFactory(agent, credentials));
        registry.Register(new ScriptNodeFactory(processRunner, credentials));
        registry.Register(new ShellNodeFactory(processRunner, credentials));
        registry.Register(new GitOpNodeFactory(processRunner));
        registry.Register(new GitRemoteNodeFactory(processRunner, credentials));
        registry.Register(new ContainerRunNodeFactory(processRunner, credentials));
        // The closure captures the shared services, so every node it creates gets the same
        // instances rather than its own.
        Register(registry, () => new ContainerServiceStartNode(processRunner, credentials, httpClient));
        registry.Register(new ProcessStartNodeFactory(processHost, executableResolver));
        Register(registry, () => new ProcessKillNode());
    }

    private static void Register(NodeRegistry registry, Func<INode> create) =>
        registry.Register(new NodeFactory(create));

    /// <summary>A factory for a node type whose instances are built by a delegate.</summary>
    private sealed class NodeFactory(Func<INode> create) : INodeFactory
    {
        /// <summary>
        /// Calls the delegate once, at registration, to read the definition from an instance that
        /// is then dropped. A node whose constructor throws therefore makes RegisterBuiltIns fail.
        /// </summary>
        public NodeDefinition Definition { get; } = NodeDefinition.FromNode(create());

        /// <summary>
        /// Each call builds a fresh instance; the one made for Definition is not reused.
        /// </summary>
        public INode Create() => create();
    }
}
