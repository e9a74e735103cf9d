/*
 * Declares reading, saving and existence checks for flow document files; loading also takes a node
 * definition provider.
 */
using Evrizo.Core.Abstractions;
using Evrizo.Core.Serialization;

namespace Evrizo.App.Services;

public interface IFlowFileService
{
    Task<FlowDocument> LoadAsync(string path, INodeDefinitionProvider registry);
    Task SaveAsync(string path, FlowDocument document);
    bool Exists(string path);
    Task WriteNewAsync(string path, FlowDocument document);
}
