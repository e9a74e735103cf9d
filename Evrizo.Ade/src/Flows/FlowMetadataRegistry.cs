/*
 * Builds one catalog of built-in node types by handing stub services to
 * NodeRegistration.RegisterBuiltIns, then exposes the filled registry and a sorted array of its
 * descriptors. The stubs only satisfy the registration signature. File-system queries answer as if
 * nothing exists, and every other stub member throws NotSupportedException. TryGet turns a lookup
 * for an unknown type id into null.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Evrizo.Core.Abstractions;
using Evrizo.Core.Automation;
using Evrizo.Core.Registry;
using Evrizo.Nodes;

namespace Evrizo.Ade.Flows;

/// <summary>
/// Static node metadata for the flow authoring surface (catalog, inspector
/// buckets), built without an engine. Every callback is a stub: flow nodes
/// are never executed here.
/// </summary>
public sealed class FlowMetadataRegistry
{
    /// <summary>
    /// Created once, when the class is first used, so callers that only need metadata can share one
    /// set of registrations instead of building their own.
    /// </summary>
    public static FlowMetadataRegistry Shared { get; } = new();

    public INodeRegistry Registry { get; }
    public IReadOnlyList<NodeDescriptor> Descriptors { get; }

    public FlowMetadataRegistry()
    {
        var registry = new NodeRegistry();
        NodeRegistration.RegisterBuiltIns(
            registry,
            new StubProcessRunner(),
            new StubFileSystem(),
            new StubHttpClient(),
            new StubCredentialStore(),
            new StubLlmClient());
        Registry = registry;
        // Sorts by category, then by display name, both ordinal and case-insensitive, so "files"
        // and "Files" fall into the same group. ToArray takes a snapshot, so anything registered
        // later through Registry does not show up here.
        Descriptors = registry.AvailableNodes
            .Select(n => n.Descriptor)
            .OrderBy(d => d.Category, StringComparer.OrdinalIgnoreCase)
            .ThenBy(d => d.DisplayName, StringComparer.OrdinalIgnoreCase)
            .ToArray();
    }

    /// <summary>
    /// Only UnknownNodeTypeException is turned into null; any other exception from GetDefinition
    /// still propagates to the caller.
    /// </summary>
    public NodeDefinition? TryGet(string typeId)
    {
        try { return Registry.GetDefinition(typeId); }
        catch (UnknownNodeTypeException) { return null; }
    }

    private sealed class StubProcessRunner : IProcessRunner
    {
        public Task<ProcessResult> RunAsync(ProcessRequest request, CancellationToken ct)
            => throw new NotSupportedException("Flows execute in ADE host.");
    }

    /// <summary>
    /// Queries report an empty world: false for existence checks, no entries when enumerating, and
    /// zero length. Reads, writes, moves, deletes and directory creation throw.
    /// </summary>
    private sealed class StubFileSystem : IFileSystem
    {
        public bool FileExists(string path) => false;
        public bool DirectoryExists(string path) => false;
        public Task WriteNewFileAsync(string path, byte[] bytes, CancellationToken ct) => throw new NotSupportedException();
        public IEnumerable<string> EnumerateFiles(string path, string searchPattern) => [];
        public IEnumerable<string> EnumerateDirectories(string path) => [];
        public long GetFileLength(string path) => 0;
        public Task<byte[]> ReadAllBytesAsync(string path, CancellationToken ct) => throw new NotSupportedException();
        public Task WriteAllBytesAsync(string path, byte[] bytes, bool append, CancellationToken ct) => throw new NotSupportedException();
        public void MoveFile(string sourcePath, string destinationPath) => throw new NotSupportedException();
        public void DeleteFile(string path) => throw new NotSupportedException();
        public void CreateDirectory(string path) => throw new NotSupportedException();
    }

    private sealed class StubHttpClient : IHttpClient
    {
        public Task<HttpResponse> SendAsync(HttpRequest request, CancellationToken ct) => throw new NotSupportedException();
    }

    private sealed class StubCredentialStore : ICredentialStore
    {
        public string Resolve(string name) => throw new NotSupportedException();
    }

    private sealed class StubLlmClient : ILlmClient
    {
        public Task<LlmResponse> CompleteAsync(LlmRequest request, CancellationToken ct) => throw new NotSupportedException();
    }
}
