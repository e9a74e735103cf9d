using Evrizo.Core.Abstractions;
using Evrizo.Core.Automation;
using Evrizo.Core.Registry;

namespace Evrizo.Nodes;

public static partial class NodeRegistration
{
    /// <summary>
    /// Registers every built-in node type, for composition roots that also run UI automation; no
    /// built-in node uses the automation runner.
    /// </summary>
    public static void RegisterBuiltIns(
        NodeRegistry registry,
        IProcessRunner processRunner,
        IFileSystem fileSystem,
        IHttpClient httpClient,
        ICredentialStore credentials,
        ILlmClient llm,
        IProcessHost? processHost,
        IExecutableResolver? executableResolver,
        IAutomationRunner? automation,
        IAgentRunner? agent = null) =>
        RegisterBuiltIns(registry, processRunner, fileSystem, httpClient, credentials, llm, processHost,
            executableResolver, agent);
}
