using System.Collections.Immutable;

namespace Evrizo.Core.Project;

/// <summary>
/// A project's flows as a tree: a flow that runs another flow holds it as a child. Flows no other
/// flow runs are the roots. A reference back into the flows above a node is cut there, and a
/// reference to a file the scan did not find shows as a missing child.
/// </summary>
public sealed class ProjectComposition
{
    private const string FlowKind = "flow";

    private ProjectComposition(IReadOnlyList<FlowTreeNode> flows) => Flows = flows;

    public IReadOnlyList<FlowTreeNode> Flows { get; }

    public static ProjectComposition Build(ProjectSnapshot snapshot)
    {
        var comparer = OperatingSystem.IsWindows() || OperatingSystem.IsMacOS()
            ? StringComparer.OrdinalIgnoreCase
            : StringComparer.Ordinal;
        var flows = snapshot.Sections.Where(s => s.KindId == FlowKind).SelectMany(s => s.Artifacts).ToList();
        var byPath = new Dictionary<string, ProjectArtifact>(comparer);
        foreach (var flow in flows) byPath.TryAdd(Path.GetFullPath(flow.Path), flow);

        var children = new Dictionary<string, List<string>>(comparer);
        foreach (var reference in snapshot.References)
        {
            var from = Path.GetFullPath(reference.FromPath);
            if (!byPath.ContainsKey(from)) continue;
            if (!children.TryGetValue(from, out var list)) children[from] = list = [];
            var to = Path.GetFullPath(reference.ToPath);
            if (!list.Contains(to, comparer)) list.Add(to);
        }

        var referenced = children.Values.SelectMany(l => l).Where(byPath.ContainsKey).ToHashSet(comparer);
        var reached = new HashSet<string>(comparer);
        var roots = new List<FlowTreeNode>();
        foreach (var path in byPath.Keys.Where(p => !referenced.Contains(p)))
            roots.Add(Node(path, []));
        // Flows that only run each other in a ring have no root; each unreached one starts its own tree.
        foreach (var path in byPath.Keys.Where(p => !reached.Contains(p)).ToList())
            if (!reached.Contains(path)) roots.Add(Node(path, []));
        return new ProjectComposition(roots);

        FlowTreeNode Node(string path, ImmutableStack<string> above)
        {
            reached.Add(path);
            var artifact = byPath[path];
            if (above.Contains(path, comparer)) return new FlowTreeNode(artifact, [], CycleCut: true, Missing: false);
            var below = above.Push(path);
            var nodes = new List<FlowTreeNode>();
            foreach (var child in children.GetValueOrDefault(path) ?? [])
            {
                nodes.Add(byPath.ContainsKey(child)
                    ? Node(child, below)
                    : new FlowTreeNode(
                        new ProjectArtifact(FlowKind, Path.GetFileNameWithoutExtension(child), child, null, ProjectArtifactCapability.Available, "File not found."),
                        [], CycleCut: false, Missing: true));
            }
            return new FlowTreeNode(artifact, nodes, CycleCut: false, Missing: false);
        }
    }
}

/// <summary>One flow in <see cref="ProjectComposition.Flows"/>.</summary>
/// <param name="CycleCut">The flow already stands above this place, so its children are not repeated.</param>
/// <param name="Missing">A flow refers to this file, but the scan did not find it.</param>
public sealed record FlowTreeNode(ProjectArtifact Artifact, IReadOnlyList<FlowTreeNode> Children, bool CycleCut, bool Missing);
