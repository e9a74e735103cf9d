/*
 * Builds the editor's control template in code and returns its root. The root is a Border whose
 * Canvas carries the viewport transform and stacks the nodes presenter, connections host, pending
 * connection, selection and pushed-area rectangles, cutting line and decorators. Most values come
 * from the templated NodifyEditor, either through TemplateBinding or through compiled bindings
 * that start at the templated parent. The helpers build those binding paths, attach the
 * "UnscaleTransformConverter" resource, or pair a value with ViewportZoom in a MultiBinding.
 * Converters are looked up by key through the same service provider passed to BuildEditorTemplate,
 * so those keys must resolve from it.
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

namespace CompiledAvaloniaXaml;

public partial class NodifyEditorTemplates
{
    private partial class EditorTemplateBuilder
    {
        /// <summary>
        /// An absolute (0,0) origin makes render transforms act about each element's top-left
        /// corner instead of its centre, which Avalonia uses by default.
        /// </summary>
        private static readonly RelativePoint TopLeftOrigin = new RelativePoint(0d, 0d, RelativeUnit.Absolute);

        /// <summary>
        /// Read-only accessors for single Rect members, with a null setter, that cast the boxed
        /// target back to Rect. They form the last step of the compiled binding paths into
        /// SelectedArea and PushedArea.
        /// </summary>
        private static readonly IPropertyInfo RectX = new ClrPropertyInfo(nameof(Rect.X), target => ((Rect)target).X, null, typeof(double));
        private static readonly IPropertyInfo RectY = new ClrPropertyInfo(nameof(Rect.Y), target => ((Rect)target).Y, null, typeof(double));
        private static readonly IPropertyInfo RectWidth = new ClrPropertyInfo(nameof(Rect.Width), target => ((Rect)target).Width, null, typeof(double));
        private static readonly IPropertyInfo RectHeight = new ClrPropertyInfo(nameof(Rect.Height), target => ((Rect)target).Height, null, typeof(double));

        public static object BuildEditorTemplate(IServiceProvider serviceProvider)
        {
            // The `as` cast yields null when the provider has no name scope. The `?.`
            // registrations below are then skipped, and the PART_ elements cannot be found by
            // name.
            var nameScope = serviceProvider.GetService(typeof(INameScope)) as INameScope;

            var border = new Border();
            border.Bind(Border.BackgroundProperty, new TemplateBinding(TemplatedControl.BackgroundProperty).ProvideValue());
            border.Bind(Border.BorderBrushProperty, new TemplateBinding(TemplatedControl.BorderBrushProperty).ProvideValue());
            border.Bind(Border.BorderThicknessProperty, new TemplateBinding(TemplatedControl.BorderThicknessProperty).ProvideValue());

            var canvas = new Canvas();
            border.Child = canvas;
            // The canvas takes the full viewport transform, so all of its children are laid out in
            // graph coordinates.
            canvas.Bind(Visual.RenderTransformProperty, new TemplateBinding(NodifyEditor.ViewportTransformProperty).ProvideValue());
            canvas.SetValue(Visual.RenderTransformOriginProperty, TopLeftOrigin, BindingPriority.Template);

            // Nodes
            var itemsPresenter = new ItemsPresenter();
            // Children are added in drawing order; each later child in this method renders above
            // the earlier ones, so connections draw over nodes and decorators over everything.
            canvas.Children.Add(itemsPresenter);
            itemsPresenter.Name = "PART_ItemsPresenter";
            // Registering under this exact name lets the editor locate its items presenter in the
            // template's name scope.
            nameScope?.Register("PART_ItemsPresenter", itemsPresenter);
            // The FuncTemplate runs BuildNodesPanel each time a panel is needed, so no panel
            // instance is shared between templated editors.
            itemsPresenter.SetValue(ItemsPresenter.ItemsPanelProperty, new FuncTemplate<Panel>(() => (Panel)BuildNodesPanel(serviceProvider)), BindingPriority.Template);

            // Connections
            var connectionsHost = new ConnectionsMultiSelector();
            canvas.Children.Add(connectionsHost);
            connectionsHost.Name = "PART_ConnectionsHost";
            nameScope?.Register("PART_ConnectionsHost", connectionsHost);
            connectionsHost.Bind(ItemsControl.ItemsSourceProperty, new TemplateBinding(NodifyEditor.ConnectionsProperty).ProvideValue());
            // The selected connection is bound through EditorBinding instead of a TemplateBinding,
            // unlike the neighbouring properties.
            connectionsHost.Bind(SelectingItemsControl.SelectedItemProperty, EditorBinding(NodifyEditor.SelectedConnectionProperty));
            connectionsHost.Bind(ConnectionsMultiSelector.SelectedItemsProperty, new TemplateBinding(NodifyEditor.SelectedConnectionsProperty).ProvideValue());
            connectionsHost.Bind(ConnectionsMultiSelector.CanSelectMultipleItemsProperty, new TemplateBinding(NodifyEditor.CanSelectMultipleConnectionsProperty).ProvideValue());
            connectionsHost.Bind(ItemsControl.ItemTemplateProperty, new TemplateBinding(NodifyEditor.ConnectionTemplateProperty).ProvideValue());
            // Turning off clipping lets connection geometry that extends past the host's own
            // bounds still be drawn.
            connectionsHost.SetValue(Visual.ClipToBoundsProperty, false, BindingPriority.Template);
            connectionsHost.SetValue(InputElement.IsTabStopProperty, false, BindingPriority.Template);
            connectionsHost.SetValue(ItemsControl.ItemsPanelProperty, new FuncTemplate<Panel>(() => (Panel)BuildConnectionsPanel(serviceProvider)), BindingPriority.Template);

            // Pending connection
            var pendingConnection = new ContentControl();
            canvas.Children.Add(pendingConnection);
            pendingConnection.SetValue(Visual.ClipToBoundsProperty, false, BindingPriority.Template);
            // The pending connection is shown as plain content with its own template, outside the
            // connections host.
            pendingConnection.Bind(ContentControl.ContentProperty, new TemplateBinding(NodifyEditor.PendingConnectionProperty).ProvideValue());
            pendingConnection.Bind(ContentControl.ContentTemplateProperty, new TemplateBinding(NodifyEditor.PendingConnectionTemplateProperty).ProvideValue());

            // Selection rectangle
            var selectionRectangle = new Rectangle();
            canvas.Children.Add(selectionRectangle);
            selectionRectangle.Bind(StyledElement.ThemeProperty, new TemplateBinding(NodifyEditor.SelectionRectangleStyleProperty).ProvideValue());
            // The rectangle lives inside the already transformed canvas. Its own transform is the
            // viewport transform passed through the "UnscaleTransformConverter" resource, while
            // its size is combined with zoom below.
            selectionRectangle.Bind(Visual.RenderTransformProperty, UnscaledViewportTransform(serviceProvider));
            selectionRectangle.SetValue(Visual.RenderTransformOriginProperty, TopLeftOrigin, BindingPriority.Template);
            // Position comes from SelectedArea.Y and SelectedArea.X through the Rect member
            // accessors. For example, an area at (40, 25) puts the rectangle at Left 40 and Top 25
            // in canvas coordinates.
            selectionRectangle.Bind(Canvas.TopProperty, EditorBinding(NodifyEditor.SelectedAreaProperty, RectY));
            selectionRectangle.Bind(Canvas.LeftProperty, EditorBinding(NodifyEditor.SelectedAreaProperty, RectX));
            // The rectangle is only visible while IsSelecting is true; its bounds still follow
            // SelectedArea at other times.
            selectionRectangle.Bind(Visual.IsVisibleProperty, new TemplateBinding(NodifyEditor.IsSelectingProperty).ProvideValue());
            // Width and height are each paired with ViewportZoom and handed to the
            // "ScaleDoubleConverter" resource.
            selectionRectangle.Bind(Layoutable.WidthProperty, ScaledByZoom(serviceProvider, "ScaleDoubleConverter", EditorBinding(NodifyEditor.SelectedAreaProperty, RectWidth)));
            selectionRectangle.Bind(Layoutable.HeightProperty, ScaledByZoom(serviceProvider, "ScaleDoubleConverter", EditorBinding(NodifyEditor.SelectedAreaProperty, RectHeight)));

            // Pushed area
            var pushedArea = new Rectangle();
            canvas.Children.Add(pushedArea);
            pushedArea.Bind(StyledElement.ThemeProperty, new TemplateBinding(NodifyEditor.PushedAreaStyleProperty).ProvideValue());
            pushedArea.Bind(Visual.RenderTransformProperty, UnscaledViewportTransform(serviceProvider));
            pushedArea.SetValue(Visual.RenderTransformOriginProperty, TopLeftOrigin, BindingPriority.Template);
            // Mirrors the selection rectangle but follows PushedArea and is visible only while
            // IsPushingItems is true.
            pushedArea.Bind(Canvas.TopProperty, EditorBinding(NodifyEditor.PushedAreaProperty, RectY));
            pushedArea.Bind(Canvas.LeftProperty, EditorBinding(NodifyEditor.PushedAreaProperty, RectX));
            pushedArea.Bind(Visual.IsVisibleProperty, new TemplateBinding(NodifyEditor.IsPushingItemsProperty).ProvideValue());
            pushedArea.Bind(Layoutable.WidthProperty, ScaledByZoom(serviceProvider, "ScaleDoubleConverter", EditorBinding(NodifyEditor.PushedAreaProperty, RectWidth)));
            pushedArea.Bind(Layoutable.HeightProperty, ScaledByZoom(serviceProvider, "ScaleDoubleConverter", EditorBinding(NodifyEditor.PushedAreaProperty, RectHeight)));

            // Cutting line
            var cuttingLine = new CuttingLine();
            canvas.Children.Add(cuttingLine);
            cuttingLine.Bind(StyledElement.ThemeProperty, new TemplateBinding(NodifyEditor.CuttingLineStyleProperty).ProvideValue());
            cuttingLine.Bind(Visual.IsVisibleProperty, new TemplateBinding(NodifyEditor.IsCuttingProperty).ProvideValue());
            cuttingLine.SetValue(Visual.RenderTransformOriginProperty, TopLeftOrigin, BindingPriority.Template);
            cuttingLine.Bind(Visual.RenderTransformProperty, UnscaledViewportTransform(serviceProvider));
            // Start and end points are each combined with ViewportZoom through the
            // "ScalePointConverter" resource.
            cuttingLine.Bind(CuttingLine.StartPointProperty, ScaledByZoom(serviceProvider, "ScalePointConverter", EditorBinding(NodifyEditor.CuttingLineStartProperty)));
            cuttingLine.Bind(CuttingLine.EndPointProperty, ScaledByZoom(serviceProvider, "ScalePointConverter", EditorBinding(NodifyEditor.CuttingLineEndProperty)));

            // Decorators
            var decorators = new DecoratorsControl();
            canvas.Children.Add(decorators);
            decorators.Bind(ItemsControl.ItemsSourceProperty, new TemplateBinding(NodifyEditor.DecoratorsProperty).ProvideValue());
            decorators.Bind(ItemsControl.ItemContainerThemeProperty, new TemplateBinding(NodifyEditor.DecoratorContainerStyleProperty).ProvideValue());
            decorators.Bind(ItemsControl.ItemTemplateProperty, new TemplateBinding(NodifyEditor.DecoratorTemplateProperty).ProvideValue());
            // The decorators layer stays out of keyboard tab order and, like the connections host,
            // does not clip its contents.
            decorators.SetValue(InputElement.IsTabStopProperty, false, BindingPriority.Template);
            decorators.SetValue(Visual.ClipToBoundsProperty, false, BindingPriority.Template);
            decorators.SetValue(ItemsControl.ItemsPanelProperty, new FuncTemplate<Panel>(() => (Panel)BuildDecoratorsPanel(serviceProvider)), BindingPriority.Template);

            // The Border is the template root; it is returned as object to suit the template
            // factory's signature.
            return border;
        }

        /// <summary>
        /// Builds a path that starts at the templated parent and reads editorProperty through an
        /// Avalonia property accessor. For example, EditorBinding(SelectedAreaProperty, RectWidth)
        /// binds to the editor's SelectedArea.Width.
        /// </summary>
        private static CompiledBindingExtension EditorBinding(AvaloniaProperty editorProperty, IPropertyInfo? member = null)
        {
            var path = new CompiledBindingPathBuilder()
                .TemplatedParent()
                .Property(editorProperty, PropertyInfoAccessorFactory.CreateAvaloniaPropertyAccessor);

            // Without a member the binding yields the property value itself, as used for
            // ViewportTransform, ViewportZoom and the cutting line points.
            if (member != null)
            {
                // The Rect step uses the INPC accessor factory because Rect members are plain CLR
                // properties, not Avalonia properties.
                path = path.Property(member, PropertyInfoAccessorFactory.CreateInpcPropertyAccessor);
            }

            return new CompiledBindingExtension(path.Build());
        }

        private static CompiledBindingExtension UnscaledViewportTransform(IServiceProvider serviceProvider)
        {
            // Binds the editor's ViewportTransform and replaces the converter with the
            // "UnscaleTransformConverter" resource; every call returns a new binding object.
            var binding = EditorBinding(NodifyEditor.ViewportTransformProperty);
            binding.Converter = (IValueConverter)StaticResource(serviceProvider, "UnscaleTransformConverter");
            return binding;
        }

        private static MultiBinding ScaledByZoom(IServiceProvider serviceProvider, string converterKey, CompiledBindingExtension value)
        {
            // The multi-value converter receives the values in the order the bindings are added:
            // first the bound value, then the zoom. A converter used here must expect [value,
            // zoom].
            var binding = new MultiBinding
            {
                Converter = (IMultiValueConverter)StaticResource(serviceProvider, converterKey)
            };
            binding.Bindings.Add(value);
            binding.Bindings.Add(EditorBinding(NodifyEditor.ViewportZoomProperty));
            return binding;
        }

        /// <summary>
        /// Resolves the key at build time through the template's service provider. A resource of
        /// the wrong type makes the callers' casts throw InvalidCastException.
        /// </summary>
        private static object StaticResource(IServiceProvider serviceProvider, string key)
            => new StaticResourceExtension(key).ProvideValue(serviceProvider);
    }
}
