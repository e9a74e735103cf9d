#nullable disable
namespace CompiledAvaloniaXaml
{
    [System.ComponentModel.EditorBrowsable(global::System.ComponentModel.EditorBrowsableState.Never)]
    public partial class NodifyEditorTemplates
    {
        public static unsafe void PopulateResources(global::System.IServiceProvider xamlIlServiceProvider, global::Avalonia.Controls.ResourceDictionary rootInstance)
        {
            var xamlIlParents = new object[] {ServiceSingletons.Singleton};
            var xamlIlContext = new XamlIlContext.Context<global::Avalonia.Controls.ResourceDictionary>(xamlIlServiceProvider, xamlIlParents, "avares://Nodify/Themes/Brushes.xaml");
            xamlIlContext.RootObject = rootInstance;
            var xamlIlIntermediateRoot = rootInstance;
            xamlIlContext.IntermediateRoot = xamlIlIntermediateRoot;
            var xamlIlTopLevelParent = xamlIlIntermediateRoot;
            var xamlIlParent0 = xamlIlTopLevelParent;
            xamlIlContext.PushParent(xamlIlParent0);
            if (xamlIlParent0 is global::Avalonia.Controls.ResourceDictionary xamlIlIntermediateRootCollection0)
            {
                xamlIlIntermediateRootCollection0.EnsureCapacity(xamlIlIntermediateRootCollection0.Count + 50);
            }
            xamlIlParent0.AddDeferred("NodifyEditor.BackgroundBrush", global::Avalonia.Markup.Xaml.XamlIl.Runtime.XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<object>((nint)(delegate*<global::System.IServiceProvider, object>)(&BrushFactory.BuildEditorBackgroundBrush), xamlIlContext));
            xamlIlParent0.AddDeferred("NodifyEditor.ForegroundBrush", global::Avalonia.Markup.Xaml.XamlIl.Runtime.XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<object>((nint)(delegate*<global::System.IServiceProvider, object>)(&BrushFactory.BuildEditorForegroundBrush), xamlIlContext));
            xamlIlParent0.AddDeferred("NodifyEditor.SelectionRectangleStrokeBrush", global::Avalonia.Markup.Xaml.XamlIl.Runtime.XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<object>((nint)(delegate*<global::System.IServiceProvider, object>)(&BrushFactory.BuildSelectionRectangleStrokeBrush), xamlIlContext));
            xamlIlParent0.AddDeferred("NodifyEditor.SelectionRectangleBackgroundBrush", global::Avalonia.Markup.Xaml.XamlIl.Runtime.XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<object>((nint)(delegate*<global::System.IServiceProvider, object>)(&BrushFactory.BuildSelectionRectangleBrush), xamlIlContext));
            xamlIlParent0.AddDeferred("NodifyEditor.PushedAreaStrokeBrush", global::Avalonia.Markup.Xaml.XamlIl.Runtime.XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<object>((nint)(delegate*<global::System.IServiceProvider, object>)(&BrushFactory.BuildPushedAreaBrush), xamlIlContext));
            xamlIlParent0.AddDeferred("NodifyEditor.PushedAreaBackgroundBrush", global::Avalonia.Markup.Xaml.XamlIl.Runtime.XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<object>((nint)(delegate*<global::System.IServiceProvider, object>)(&BrushFactory.BuildFaintPushedAreaBrush), xamlIlContext));
            xamlIlParent0.AddDeferred("NodifyEditor.CuttingLineStrokeBrush", global::Avalonia.Markup.Xaml.XamlIl.Runtime.XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<object>((nint)(delegate*<global::System.IServiceProvider, object>)(&BrushFactory.BuildCuttingLineBrush), xamlIlContext));
            xamlIlParent0.AddDeferred("NodifyEditor.CuttingLineBackgroundBrush", global::Avalonia.Markup.Xaml.XamlIl.Runtime.XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<object>((nint)(delegate*<global::System.IServiceProvider, object>)(&BrushFactory.BuildCuttingLineBrushAgain), xamlIlContext));
            xamlIlParent0.AddDeferred("ItemContainer.BorderBrush", global::Avalonia.Markup.Xaml.XamlIl.Runtime.XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<object>((nint)(delegate*<global::System.IServiceProvider, object>)(&BrushFactory.BuildItemContainerBorderBrush), xamlIlContext));
            xamlIlParent0.AddDeferred("ItemContainer.HighlightBrush", global::Avalonia.Markup.Xaml.XamlIl.Runtime.XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<object>((nint)(delegate*<global::System.IServiceProvider, object>)(&BrushFactory.BuildItemContainerPatternBrush), xamlIlContext));
            xamlIlParent0.AddDeferred("ItemContainer.SelectedBrush", global::Avalonia.Markup.Xaml.XamlIl.Runtime.XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<object>((nint)(delegate*<global::System.IServiceProvider, object>)(&BrushFactory.BuildItemContainerSelectedBrush), xamlIlContext));
            xamlIlParent0.AddDeferred("Node.BackgroundBrush", global::Avalonia.Markup.Xaml.XamlIl.Runtime.XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<object>((nint)(delegate*<global::System.IServiceProvider, object>)(&BrushFactory.BuildNodeBackgroundBrush), xamlIlContext));
            xamlIlParent0.AddDeferred("Node.ContentBrush", global::Avalonia.Markup.Xaml.XamlIl.Runtime.XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<object>((nint)(delegate*<global::System.IServiceProvider, object>)(&BrushFactory.BuildNodeContentBrush), xamlIlContext));
            xamlIlParent0.AddDeferred("Node.ForegroundBrush", global::Avalonia.Markup.Xaml.XamlIl.Runtime.XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<object>((nint)(delegate*<global::System.IServiceProvider, object>)(&BrushFactory.BuildNodeForegroundBrush), xamlIlContext));
            xamlIlParent0.AddDeferred("Node.HeaderForegroundBrush", global::Avalonia.Markup.Xaml.XamlIl.Runtime.XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<object>((nint)(delegate*<global::System.IServiceProvider, object>)(&BrushFactory.BuildNodeHeaderForegroundBrush), xamlIlContext));
            xamlIlParent0.AddDeferred("Node.BorderBrush", global::Avalonia.Markup.Xaml.XamlIl.Runtime.XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<object>((nint)(delegate*<global::System.IServiceProvider, object>)(&BrushFactory.BuildNodeBorderBrush), xamlIlContext));
            xamlIlParent0.AddDeferred("Node.HeaderBrush", global::Avalonia.Markup.Xaml.XamlIl.Runtime.XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<object>((nint)(delegate*<global::System.IServiceProvider, object>)(&BrushFactory.BuildNodeHeaderBrush), xamlIlContext));
            xamlIlParent0.AddDeferred("Node.FooterBrush", global::Avalonia.Markup.Xaml.XamlIl.Runtime.XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<object>((nint)(delegate*<global::System.IServiceProvider, object>)(&BrushFactory.BuildNodeFooterBrush), xamlIlContext));
            xamlIlParent0.AddDeferred("StateNode.BackgroundBrush", global::Avalonia.Markup.Xaml.XamlIl.Runtime.XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<object>((nint)(delegate*<global::System.IServiceProvider, object>)(&BrushFactory.BuildStateNodeBackgroundBrush), xamlIlContext));
            xamlIlParent0.AddDeferred("StateNode.ForegroundBrush", global::Avalonia.Markup.Xaml.XamlIl.Runtime.XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<object>((nint)(delegate*<global::System.IServiceProvider, object>)(&BrushFactory.BuildStateNodeForegroundBrush), xamlIlContext));
            xamlIlParent0.AddDeferred("StateNode.BorderBrush", global::Avalonia.Markup.Xaml.XamlIl.Runtime.XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<object>((nint)(delegate*<global::System.IServiceProvider, object>)(&BrushFactory.BuildStateNodeBorderBrush), xamlIlContext));
            xamlIlParent0.AddDeferred("StateNode.HighlightBrush", global::Avalonia.Markup.Xaml.XamlIl.Runtime.XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<object>((nint)(delegate*<global::System.IServiceProvider, object>)(&BrushFactory.BuildStateNodeHighlightBrush), xamlIlContext));
            xamlIlParent0.AddDeferred("GroupingNode.BackgroundBrush", global::Avalonia.Markup.Xaml.XamlIl.Runtime.XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<object>((nint)(delegate*<global::System.IServiceProvider, object>)(&BrushFactory.BuildGroupingNodeBackgroundBrush), xamlIlContext));
            xamlIlParent0.AddDeferred("GroupingNode.ForegroundBrush", global::Avalonia.Markup.Xaml.XamlIl.Runtime.XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<object>((nint)(delegate*<global::System.IServiceProvider, object>)(&BrushFactory.BuildGroupingNodeForegroundBrush), xamlIlContext));
            xamlIlParent0.AddDeferred("GroupingNode.HeaderBrush", global::Avalonia.Markup.Xaml.XamlIl.Runtime.XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<object>((nint)(delegate*<global::System.IServiceProvider, object>)(&BrushFactory.BuildGroupingNodeHeaderBrush), xamlIlContext));
            xamlIlParent0.AddDeferred("GroupingNode.BorderBrush", global::Avalonia.Markup.Xaml.XamlIl.Runtime.XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<object>((nint)(delegate*<global::System.IServiceProvider, object>)(&BrushFactory.BuildGroupingNodeBorderBrush), xamlIlContext));
            xamlIlParent0.AddDeferred("KnotNode.BackgroundBrush", global::Avalonia.Markup.Xaml.XamlIl.Runtime.XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<object>((nint)(delegate*<global::System.IServiceProvider, object>)(&BrushFactory.BuildKnotNodeBackgroundBrush), xamlIlContext));
            xamlIlParent0.AddDeferred("KnotNode.ForegroundBrush", global::Avalonia.Markup.Xaml.XamlIl.Runtime.XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<object>((nint)(delegate*<global::System.IServiceProvider, object>)(&BrushFactory.BuildKnotNodeForegroundBrush), xamlIlContext));
            xamlIlParent0.AddDeferred("KnotNode.BorderBrush", global::Avalonia.Markup.Xaml.XamlIl.Runtime.XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<object>((nint)(delegate*<global::System.IServiceProvider, object>)(&BrushFactory.BuildKnotNodeBorderBrush), xamlIlContext));
            xamlIlParent0.AddDeferred("Connector.BackgroundBrush", global::Avalonia.Markup.Xaml.XamlIl.Runtime.XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<object>((nint)(delegate*<global::System.IServiceProvider, object>)(&BrushFactory.BuildConnectorBackgroundBrush), xamlIlContext));
            xamlIlParent0.AddDeferred("Connector.ForegroundBrush", global::Avalonia.Markup.Xaml.XamlIl.Runtime.XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<object>((nint)(delegate*<global::System.IServiceProvider, object>)(&BrushFactory.BuildConnectorForegroundBrush), xamlIlContext));
            xamlIlParent0.AddDeferred("Connector.BorderBrush", global::Avalonia.Markup.Xaml.XamlIl.Runtime.XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<object>((nint)(delegate*<global::System.IServiceProvider, object>)(&BrushFactory.BuildConnectorBorderBrush), xamlIlContext));
            xamlIlParent0.AddDeferred("NodeInput.BackgroundBrush", global::Avalonia.Markup.Xaml.XamlIl.Runtime.XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<object>((nint)(delegate*<global::System.IServiceProvider, object>)(&BrushFactory.BuildNodeInputBackgroundBrush), xamlIlContext));
            xamlIlParent0.AddDeferred("NodeInput.ForegroundBrush", global::Avalonia.Markup.Xaml.XamlIl.Runtime.XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<object>((nint)(delegate*<global::System.IServiceProvider, object>)(&BrushFactory.BuildNodeInputForegroundBrush), xamlIlContext));
            xamlIlParent0.AddDeferred("NodeInput.BorderBrush", global::Avalonia.Markup.Xaml.XamlIl.Runtime.XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<object>((nint)(delegate*<global::System.IServiceProvider, object>)(&BrushFactory.BuildNodeInputBorderBrush), xamlIlContext));
            xamlIlParent0.AddDeferred("NodeOutput.BackgroundBrush", global::Avalonia.Markup.Xaml.XamlIl.Runtime.XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<object>((nint)(delegate*<global::System.IServiceProvider, object>)(&BrushFactory.BuildNodeOutputBackgroundBrush), xamlIlContext));
            xamlIlParent0.AddDeferred("NodeOutput.ForegroundBrush", global::Avalonia.Markup.Xaml.XamlIl.Runtime.XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<object>((nint)(delegate*<global::System.IServiceProvider, object>)(&BrushFactory.BuildNodeOutputForegroundBrush), xamlIlContext));
            xamlIlParent0.AddDeferred("NodeOutput.BorderBrush", global::Avalonia.Markup.Xaml.XamlIl.Runtime.XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<object>((nint)(delegate*<global::System.IServiceProvider, object>)(&BrushFactory.BuildNodeOutputBorderBrush), xamlIlContext));
            xamlIlParent0.AddDeferred("Connection.StrokeBrush", global::Avalonia.Markup.Xaml.XamlIl.Runtime.XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<object>((nint)(delegate*<global::System.IServiceProvider, object>)(&BrushFactory.BuildConnectionStrokeBrush), xamlIlContext));
            xamlIlParent0.AddDeferred("LineConnection.StrokeBrush", global::Avalonia.Markup.Xaml.XamlIl.Runtime.XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<object>((nint)(delegate*<global::System.IServiceProvider, object>)(&BrushFactory.BuildLineConnectionStrokeBrush), xamlIlContext));
            xamlIlParent0.AddDeferred("CircuitConnection.StrokeBrush", global::Avalonia.Markup.Xaml.XamlIl.Runtime.XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<object>((nint)(delegate*<global::System.IServiceProvider, object>)(&BrushFactory.BuildCircuitConnectionStrokeBrush), xamlIlContext));
            xamlIlParent0.AddDeferred("StepConnection.StrokeBrush", global::Avalonia.Markup.Xaml.XamlIl.Runtime.XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<object>((nint)(delegate*<global::System.IServiceProvider, object>)(&BrushFactory.BuildStepConnectionStrokeBrush), xamlIlContext));
            xamlIlParent0.AddDeferred("PendingConnection.StrokeBrush", global::Avalonia.Markup.Xaml.XamlIl.Runtime.XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<object>((nint)(delegate*<global::System.IServiceProvider, object>)(&BrushFactory.BuildPendingConnectionStrokeBrush), xamlIlContext));
            xamlIlParent0.AddDeferred("PendingConnection.BorderBrush", global::Avalonia.Markup.Xaml.XamlIl.Runtime.XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<object>((nint)(delegate*<global::System.IServiceProvider, object>)(&BrushFactory.BuildPendingConnectionBorderBrush), xamlIlContext));
            xamlIlParent0.AddDeferred("PendingConnection.ForegroundBrush", global::Avalonia.Markup.Xaml.XamlIl.Runtime.XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<object>((nint)(delegate*<global::System.IServiceProvider, object>)(&BrushFactory.BuildPendingConnectionForegroundBrush), xamlIlContext));
            xamlIlParent0.AddDeferred("PendingConnection.BackgroundBrush", global::Avalonia.Markup.Xaml.XamlIl.Runtime.XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<object>((nint)(delegate*<global::System.IServiceProvider, object>)(&BrushFactory.BuildPendingConnectionBackgroundBrush), xamlIlContext));
            xamlIlParent0.AddDeferred("Minimap.BackgroundBrush", global::Avalonia.Markup.Xaml.XamlIl.Runtime.XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<object>((nint)(delegate*<global::System.IServiceProvider, object>)(&BrushFactory.BuildMinimapBackgroundBrush), xamlIlContext));
            xamlIlParent0.AddDeferred("Minimap.ViewportStrokeBrush", global::Avalonia.Markup.Xaml.XamlIl.Runtime.XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<object>((nint)(delegate*<global::System.IServiceProvider, object>)(&BrushFactory.BuildMinimapViewportStrokeBrush), xamlIlContext));
            xamlIlParent0.AddDeferred("Minimap.ViewportBackgroundBrush", global::Avalonia.Markup.Xaml.XamlIl.Runtime.XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<object>((nint)(delegate*<global::System.IServiceProvider, object>)(&BrushFactory.BuildMinimapViewportBackgroundBrush), xamlIlContext));
            xamlIlParent0.AddDeferred("MinimapItem.BackgroundBrush", global::Avalonia.Markup.Xaml.XamlIl.Runtime.XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<object>((nint)(delegate*<global::System.IServiceProvider, object>)(&BrushFactory.BuildMinimapItemBackgroundBrush), xamlIlContext));
            xamlIlContext.PopParent();
            if (xamlIlIntermediateRoot is global::Avalonia.StyledElement xamlIlIntermediateRootStyledElement0)
            {
                global::Avalonia.Controls.NameScope.SetNameScope(xamlIlIntermediateRootStyledElement0, xamlIlContext.AvaloniaNameScope);
            }
            xamlIlContext.AvaloniaNameScope.Complete();
        }
        public static global::Avalonia.Controls.ResourceDictionary CreateResources(global::System.IServiceProvider sp)
        {
            var rootInstance = new global::Avalonia.Controls.ResourceDictionary();
            PopulateResources(sp, rootInstance);
            return rootInstance;
        }
    }
}
