namespace Evrizo.Ade;

/// <summary>Where the window's tabs and preferences are kept between runs.</summary>
public interface IWorkspaceStore
{
    WorkspaceTabs Restore();

    void Save(WorkspaceTabs workspace);
}
