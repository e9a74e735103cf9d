/*
 * Loads window.json from the app root, using defaults when TryRead yields null. It normalizes the
 * language code and reselects the saved project only if its directory still exists, else the empty
 * project. Save writes the state back through AtomicJsonFile.
 */
using Evrizo.Shared.Ade;

namespace Evrizo.Ade;

/// <summary>Persist ADE's window and tab state as JSON under the app root.</summary>
internal sealed class WorkspaceStore(Infrastructure.Local.AdePaths paths) : IWorkspaceStore
{
	private readonly string file = Path.Combine(paths.Root, "window.json");

	public WorkspaceTabs Restore()
	{
		var workspace = Infrastructure.Local.AtomicJsonFile.TryRead<WorkspaceTabs>(file) ?? new();
		workspace.Language = AdeLanguage.Resolve(workspace.Language).Code;
		workspace.Select(workspace.Project is { } path && Directory.Exists(path) ? path : "");
		return workspace;
	}

	public void Save(WorkspaceTabs workspace) => Infrastructure.Local.AtomicJsonFile.Write(file, workspace);
}
