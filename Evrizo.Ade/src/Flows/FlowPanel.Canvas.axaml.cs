using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.LogicalTree;
using Avalonia.Markup.Xaml.XamlIl.Runtime;
using Nodify;

namespace Evrizo.Ade.Flows;

public sealed partial class FlowPanel : UserControl
{
    /// <summary>
    /// Gives the canvas its code-built node, wire and connector looks and the inspector and log
    /// their rows. The connector themes are based on the Nodify theme found through the
    /// application, so this waits until the panel has joined a tree that reaches it.
    /// </summary>
    protected override void OnAttachedToLogicalTree(LogicalTreeAttachmentEventArgs e)
    {
        base.OnAttachedToLogicalTree(e);
        if (CanvasEditor.ItemTemplate is not null)
        {
            return;
        }

        var services = XamlIlRuntimeHelpers.CreateRootServiceProviderV2();
        CanvasEditor.Resources[typeof(NodeInput)] = CreateNodeInputTheme();
        CanvasEditor.Resources[typeof(NodeOutput)] = CreateNodeOutputTheme();
        CanvasEditor.ItemContainerTheme = CreateItemContainerTheme(services);
        CanvasEditor.ConnectionTemplate = CreateConnectionTemplate(services);
        CanvasEditor.ItemTemplate = new FuncDataTemplate<FlowNodeViewModel>((_, _) => BuildNodeView());
        DataTemplates.Add(CreateParamFieldTemplate(services));
        ValidationList.ItemTemplate = DiagnosticTemplate;
        PausedInputList.ItemTemplate = KeyValueTemplate;
        PortList.ItemTemplate = PortValueTemplate;
        LogList.ItemTemplate = LogEntryTemplate;
    }
}
