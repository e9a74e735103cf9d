/*
 * Holds the fixed prompt text for confirming that both contract nodes are deleted.
 */
namespace Evrizo.App.ViewModels;

public sealed class FlowContractDeleteConfirmViewModel
{
    public string Message { get; } = "Flow Input and Flow Result form one contract pair. Delete both?";
}
