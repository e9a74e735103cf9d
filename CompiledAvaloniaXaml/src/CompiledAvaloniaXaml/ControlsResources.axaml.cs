/*
 * Builds the node editor's control template in code: a Border wraps a Canvas that hosts the items
 * presenter, the connections selector, the pending connection, two area rectangles, the cutting
 * line and the decorators, each wired to the templated editor. BuildEditorRoot is the entry point.
 * It calls CreateAreaRectangle for the selection and pushed areas, ScaleByZoom for values combined
 * with the viewport zoom, BindToTemplatedParent for compiled bindings into the templated parent,
 * and FindResource for converters looked up by key. The same service provider flows through every
 * helper and into the panel templates, so name registration and resource lookups share one
 * context. Canvas children are added in drawing order, so later ones render on top.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Data.Core;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings;
using Nodify;

namespace CompiledAvaloniaXaml
{
    public partial class NodifyEditorTemplates
    {
        private partial class EditorTemplateClosure
        {
            /// <summary>
            /// Read-only accessors for the Rect fields. They are used as a second path segment
            /// after an editor property that holds a Rect; the setter argument is null, so these
            /// paths cannot write back.
            /// </summary>
            private static readonly IPropertyInfo RectTopInfo = new ClrPropertyInfo("Top", target => ((Rect)target).Top, null, typeof(double));
            private static readonly IPropertyInfo RectLeftInfo = new ClrPropertyInfo("Left", target => ((Rect)target).Left, null, typeof(double));
            private static readonly IPropertyInfo RectWidthInfo = new ClrPropertyInfo("Width", target => ((Rect)target).Width, null, typeof(double));
            private static readonly IPropertyInfo RectHeightInfo = new ClrPropertyInfo("Height", target => ((Rect)target).Height, null, typeof(double));

            /// <summary>
            /// Returns the Border root. Callers get a plain object and must supply the service
            /// provider used for name scope and resource resolution.
            /// </summary>
            public static object BuildEditorRoot(IServiceProvider serviceProvider)
            {
                // Null when there is no provider or no name scope. Every Register call below uses
                // ?., so in that case the parts are still named but not registered.
                var nameScope = serviceProvider?.GetService(typeof(INameScope)) as INameScope;

                var border = new Border();
                border.Bind(Border.BackgroundProperty, new TemplateBinding(TemplatedControl.BackgroundProperty).ProvideValue());
                border.Bind(Border.BorderBrushProperty, new TemplateBinding(TemplatedControl.BorderBrushProperty).ProvideValue());
                border.Bind(Border.BorderThicknessProperty, new TemplateBinding(TemplatedControl.BorderThicknessProperty).ProvideValue());

                var canvas = new Canvas();
                border.Child = canvas;
                // The canvas carries the editor's viewport transform, so everything inside is
                // placed in graph coordinates and moves and zooms together. The absolute 0,0
                // origin set next makes the transform pivot at the canvas's top-left instead of
                // Avalonia's default centre origin.
                canvas.Bind(Visual.RenderTransformProperty, new TemplateBinding(NodifyEditor.ViewportTransformProperty).ProvideValue());
                canvas.SetValue(Visual.RenderTransformOriginProperty, new RelativePoint(0d, 0d, RelativeUnit.Absolute), BindingPriority.Template);

                var itemsPresenter = new ItemsPresenter();
                canvas.Children.Add(itemsPresenter);
                itemsPresenter.Name = "PART_ItemsPresenter";
                nameScope?.Register("PART_ItemsPresenter", itemsPresenter);
                // The panel is built lazily each time the presenter asks for it. The lambda
                // captures serviceProvider, so the panel resolves against the same context.
                ITemplate<Panel> itemsPanel = new FuncTemplate<Panel>(() => (Panel)BuildItemsPanel(serviceProvider));
                itemsPresenter.SetValue(ItemsPresenter.ItemsPanelProperty, itemsPanel, BindingPriority.Template);

                var connectionsHost = new ConnectionsMultiSelector();
                canvas.Children.Add(connectionsHost);
                connectionsHost.Name = "PART_ConnectionsHost";
                nameScope?.Register("PART_ConnectionsHost", connectionsHost);
                connectionsHost.Bind(ItemsControl.ItemsSourceProperty, new TemplateBinding(NodifyEditor.ConnectionsProperty).ProvideValue());
                connectionsHost.Bind(SelectingItemsControl.SelectedItemProperty, BindToTemplatedParent(serviceProvider, NodifyEditor.SelectedConnectionProperty));
                connectionsHost.Bind(ConnectionsMultiSelector.SelectedItemsProperty, new TemplateBinding(NodifyEditor.SelectedConnectionsProperty).ProvideValue());
                connectionsHost.Bind(ConnectionsMultiSelector.CanSelectMultipleItemsProperty, new TemplateBinding(NodifyEditor.CanSelectMultipleConnectionsProperty).ProvideValue());
                connectionsHost.Bind(ItemsControl.ItemTemplateProperty, new TemplateBinding(NodifyEditor.ConnectionTemplateProperty).ProvideValue());
                connectionsHost.SetValue(Visual.ClipToBoundsProperty, false, BindingPriority.Template);
                connectionsHost.SetValue(InputElement.IsTabStopProperty, false, BindingPriority.Template);
                // Same lazy pattern as the items panel, but for the connections host.
                ITemplate<Panel> connectionsPanel = new FuncTemplate<Panel>(() => (Panel)BuildConnectionsPanel(serviceProvider));
                connectionsHost.SetValue(ItemsControl.ItemsPanelProperty, connectionsPanel, BindingPriority.Template);

                // Shows the in-progress connection through content plus template, both taken from
                // the editor.
                var pendingConnection = new ContentControl();
                canvas.Children.Add(pendingConnection);
                pendingConnection.SetValue(Visual.ClipToBoundsProperty, false, BindingPriority.Template);
                pendingConnection.Bind(ContentControl.ContentProperty, new TemplateBinding(NodifyEditor.PendingConnectionProperty).ProvideValue());
                pendingConnection.Bind(ContentControl.ContentTemplateProperty, new TemplateBinding(NodifyEditor.PendingConnectionTemplateProperty).ProvideValue());

                // Selection rectangle first, then pushed-area rectangle. Both are added after
                // connections and the pending connection, so they draw above them.
                canvas.Children.Add(CreateAreaRectangle(serviceProvider, NodifyEditor.SelectionRectangleStyleProperty, NodifyEditor.SelectedAreaProperty, NodifyEditor.IsSelectingProperty));
                canvas.Children.Add(CreateAreaRectangle(serviceProvider, NodifyEditor.PushedAreaStyleProperty, NodifyEditor.PushedAreaProperty, NodifyEditor.IsPushingItemsProperty));

                var cuttingLine = new CuttingLine();
                canvas.Children.Add(cuttingLine);
                cuttingLine.Bind(StyledElement.ThemeProperty, new TemplateBinding(NodifyEditor.CuttingLineStyleProperty).ProvideValue());
                cuttingLine.Bind(Visual.IsVisibleProperty, new TemplateBinding(NodifyEditor.IsCuttingProperty).ProvideValue());
                cuttingLine.SetValue(Visual.RenderTransformOriginProperty, new RelativePoint(0d, 0d, RelativeUnit.Absolute), BindingPriority.Template);
                // The render transform is the viewport transform passed through the resource keyed
                // UnscaleTransformConverter. The endpoints are each combined with ViewportZoom by
                // ScalePointConverter, so those two converters together decide the on-screen
                // geometry.
                cuttingLine.Bind(Visual.RenderTransformProperty, BindToTemplatedParent(serviceProvider, NodifyEditor.ViewportTransformProperty, converter: (IValueConverter)FindResource(serviceProvider, "UnscaleTransformConverter")));
                cuttingLine.Bind(CuttingLine.StartPointProperty, ScaleByZoom(serviceProvider, "ScalePointConverter", NodifyEditor.CuttingLineStartProperty, null));
                cuttingLine.Bind(CuttingLine.EndPointProperty, ScaleByZoom(serviceProvider, "ScalePointConverter", NodifyEditor.CuttingLineEndProperty, null));

                // Added last, so decorators draw above every other canvas child.
                var decorators = new DecoratorsControl();
                canvas.Children.Add(decorators);
                decorators.Bind(ItemsControl.ItemsSourceProperty, new TemplateBinding(NodifyEditor.DecoratorsProperty).ProvideValue());
                decorators.Bind(ItemsControl.ItemContainerThemeProperty, new TemplateBinding(NodifyEditor.DecoratorContainerStyleProperty).ProvideValue());
                decorators.Bind(ItemsControl.ItemTemplateProperty, new TemplateBinding(NodifyEditor.DecoratorTemplateProperty).ProvideValue());
                decorators.SetValue(InputElement.IsTabStopProperty, false, BindingPriority.Template);
                decorators.SetValue(Visual.ClipToBoundsProperty, false, BindingPriority.Template);
                ITemplate<Panel> decoratorsPanel = new FuncTemplate<Panel>(() => (Panel)BuildDecoratorsPanel(serviceProvider));
                decorators.SetValue(ItemsControl.ItemsPanelProperty, decoratorsPanel, BindingPriority.Template);

                // The whole tree hangs under this Border.
                return border;
            }

            /// <summary>
            /// Places a rectangle from a Rect held in areaProperty and shows it only while
            /// isVisibleProperty is true. Example: with an area of Rect(10, 20, 100, 50),
            /// Canvas.Left is 10 and Canvas.Top is 20, while 100 and 50 are each paired with
            /// ViewportZoom and handed to ScaleDoubleConverter for Width and Height.
            /// </summary>
            private static Rectangle CreateAreaRectangle(IServiceProvider serviceProvider, AvaloniaProperty styleProperty, AvaloniaProperty areaProperty, AvaloniaProperty isVisibleProperty)
            {
                var rectangle = new Rectangle();
                rectangle.Bind(StyledElement.ThemeProperty, new TemplateBinding(styleProperty).ProvideValue());
                rectangle.Bind(Visual.RenderTransformProperty, BindToTemplatedParent(serviceProvider, NodifyEditor.ViewportTransformProperty, converter: (IValueConverter)FindResource(serviceProvider, "UnscaleTransformConverter")));
                rectangle.SetValue(Visual.RenderTransformOriginProperty, new RelativePoint(0d, 0d, RelativeUnit.Absolute), BindingPriority.Template);
                // Top and Left are bound raw, with no zoom input, unlike the width and height
                // below.
                rectangle.Bind(Canvas.TopProperty, BindToTemplatedParent(serviceProvider, areaProperty, RectTopInfo));
                rectangle.Bind(Canvas.LeftProperty, BindToTemplatedParent(serviceProvider, areaProperty, RectLeftInfo));
                rectangle.Bind(Visual.IsVisibleProperty, new TemplateBinding(isVisibleProperty).ProvideValue());
                rectangle.Bind(Layoutable.WidthProperty, ScaleByZoom(serviceProvider, "ScaleDoubleConverter", areaProperty, RectWidthInfo));
                rectangle.Bind(Layoutable.HeightProperty, ScaleByZoom(serviceProvider, "ScaleDoubleConverter", areaProperty, RectHeightInfo));
                return rectangle;
            }

            /// <summary>
            /// The multi-binding's converter receives values in the order the bindings are added:
            /// the source value (or its member) first, then ViewportZoom. Reordering these two adds
            /// would swap the converter's inputs.
            /// </summary>
            private static MultiBinding ScaleByZoom(IServiceProvider serviceProvider, string converterKey, AvaloniaProperty property, IPropertyInfo member)
            {
                var multiBinding = new MultiBinding();
                // The resource must be an IMultiValueConverter; any other type throws
                // InvalidCastException at this cast.
                multiBinding.Converter = (IMultiValueConverter)FindResource(serviceProvider, converterKey);
                multiBinding.Bindings.Add(BindToTemplatedParent(serviceProvider, property, member));
                multiBinding.Bindings.Add(BindToTemplatedParent(serviceProvider, NodifyEditor.ViewportZoomProperty));
                return multiBinding;
            }

            /// <summary>
            /// Builds the path TemplatedParent → Avalonia property → optional CLR member. For
            /// example, areaProperty with RectTopInfo reads the Rect from the editor and then its
            /// Top.
            /// </summary>
            private static CompiledBinding BindToTemplatedParent(IServiceProvider serviceProvider, AvaloniaProperty property, IPropertyInfo member = null, IValueConverter converter = null)
            {
                var pathBuilder = new CompiledBindingPathBuilder().TemplatedParent().Property(property, PropertyInfoAccessorFactory.CreateAvaloniaPropertyAccessor);
                if (member != null)
                {
                    // The member segment reads the stored Rect through the getter lambda in the
                    // ClrPropertyInfo.
                    pathBuilder = pathBuilder.Property(member, PropertyInfoAccessorFactory.CreateInpcPropertyAccessor);
                }

                var extension = new CompiledBindingExtension(pathBuilder.Build());
                // A converter is attached only when one is supplied; otherwise the raw value flows
                // through.
                if (converter != null)
                {
                    extension.Converter = converter;
                }

                // The provider is passed here so the compiled binding resolves its
                // templated-parent context from the same provider as the rest of the template.
                return extension.ProvideValue(serviceProvider);
            }

            /// <summary>
            /// Resolves a resource by key at template build time. Callers cast the result to the
            /// converter type they expect, so a resource of another type throws
            /// InvalidCastException at their cast.
            /// </summary>
            private static object FindResource(IServiceProvider serviceProvider, string key)
            {
                return new StaticResourceExtension(key).ProvideValue(serviceProvider);
            }
        }
    }
}
