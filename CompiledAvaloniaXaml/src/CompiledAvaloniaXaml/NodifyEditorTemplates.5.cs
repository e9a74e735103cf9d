/*
 * Builds the minimap's control template in code: a rounded border holds a uniformly scaled grid,
 * where an items presenter lays out items on a MinimapPanel and a canvas overlays a rectangle
 * marking the viewport. The panel binds to the nearest Minimap ancestor, reading viewport settings
 * and writing its computed extents back. The viewport rectangle binds to the templated parent for
 * its size and position. Helper methods build compiled binding paths that can descend into struct
 * members through the static property descriptors. A control theme supplies each MinimapItem's
 * background and template.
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
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings;
using Avalonia.Media;
using Avalonia.Styling;
using Nodify;

namespace CompiledAvaloniaXaml
{
    public partial class NodifyEditorTemplates
    {
        private partial class MinimapBuilders
        {
            /// <summary>
            /// Read-only descriptors for struct members, used as path steps after an Avalonia
            /// property; each getter unboxes the struct, and the null setter means these steps are
            /// never written.
            /// </summary>
            private static readonly IPropertyInfo SizeWidthInfo = new ClrPropertyInfo("Width", o => ((Size)o).Width, null, typeof(double));
            private static readonly IPropertyInfo SizeHeightInfo = new ClrPropertyInfo("Height", o => ((Size)o).Height, null, typeof(double));
            private static readonly IPropertyInfo PointXInfo = new ClrPropertyInfo("X", o => ((Point)o).X, null, typeof(double));
            private static readonly IPropertyInfo PointYInfo = new ClrPropertyInfo("Y", o => ((Point)o).Y, null, typeof(double));
            private static readonly IPropertyInfo RectPositionInfo = new ClrPropertyInfo("Position", o => ((Rect)o).Position, null, typeof(Point));

            public static object BuildMinimapTemplate(IServiceProvider serviceProvider)
            {
                // The `as` cast yields null when no name scope is available, which is why
                // registration below uses `?.`.
                var nameScope = serviceProvider.GetService(typeof(INameScope)) as INameScope;

                var border = new Border();
                border.Bind(Border.BackgroundProperty, new TemplateBinding(TemplatedControl.BackgroundProperty));
                border.Bind(Border.BorderThicknessProperty, new TemplateBinding(TemplatedControl.BorderThicknessProperty));
                border.Bind(Border.BorderBrushProperty, new TemplateBinding(TemplatedControl.BorderBrushProperty));
                border.SetValue(Border.CornerRadiusProperty, new CornerRadius(3, 3, 3, 3), BindingPriority.Template);

                var viewbox = new Viewbox();
                border.Child = viewbox;
                viewbox.SetValue(Viewbox.StretchProperty, Stretch.Uniform, BindingPriority.Template);
                // The templated control's Padding becomes a margin inside the Viewbox, so the
                // padding is also scaled.
                viewbox.Bind(Layoutable.MarginProperty, new TemplateBinding(TemplatedControl.PaddingProperty));

                var grid = new Grid();
                viewbox.Child = grid;

                var itemsPresenter = new ItemsPresenter();
                grid.Children.Add(itemsPresenter);
                itemsPresenter.Name = "PART_ItemsPresenter";
                nameScope?.Register("PART_ItemsPresenter", itemsPresenter);
                // The panel is produced through a FuncTemplate, so each time the presenter applies
                // it, a new MinimapPanel is built with its own ancestor bindings.
                itemsPresenter.SetValue(ItemsPresenter.ItemsPanelProperty, new FuncTemplate<Panel>(() => (Panel)BuildMinimapPanel(serviceProvider)), BindingPriority.Template);

                // The canvas shares the grid cell with the presenter and is added after it, so the
                // viewport rectangle draws over the items in the same scaled space.
                var canvas = new Canvas();
                grid.Children.Add(canvas);

                var viewport = new Rectangle();
                canvas.Children.Add(viewport);
                viewport.Bind(StyledElement.ThemeProperty, new TemplateBinding(Minimap.ViewportStyleProperty));
                viewport.Bind(Layoutable.WidthProperty, CreateTemplatedParentBinding(Minimap.ViewportSizeProperty, SizeWidthInfo).ProvideValue(serviceProvider));
                viewport.Bind(Layoutable.HeightProperty, CreateTemplatedParentBinding(Minimap.ViewportSizeProperty, SizeHeightInfo).ProvideValue(serviceProvider));
                // Top uses the Y members and Left the X members of both the viewport location and
                // the extent origin.
                viewport.Bind(Canvas.TopProperty, CreateViewportOffsetBinding(serviceProvider, PointYInfo));
                viewport.Bind(Canvas.LeftProperty, CreateViewportOffsetBinding(serviceProvider, PointXInfo));

                return border;
            }

            public static object BuildMinimapPanel(IServiceProvider serviceProvider)
            {
                var panel = new MinimapPanel();
                // These bindings resolve against the first Minimap found walking up the visual
                // tree, not the templated parent.
                panel.Bind(MinimapPanel.ViewportSizeProperty, CreateMinimapBinding(Minimap.ViewportSizeProperty).ProvideValue(serviceProvider));
                panel.Bind(MinimapPanel.ViewportLocationProperty, CreateMinimapBinding(Minimap.ViewportLocationProperty).ProvideValue(serviceProvider));
                panel.Bind(MinimapPanel.ResizeToViewportProperty, CreateMinimapBinding(Minimap.ResizeToViewportProperty).ProvideValue(serviceProvider));

                var extentBinding = CreateMinimapBinding(Minimap.ExtentProperty);
                // OneWayToSource: the panel's computed extent is pushed up to the Minimap, and the
                // Minimap's value never flows down into the panel.
                extentBinding.Mode = BindingMode.OneWayToSource;
                panel.Bind(MinimapPanel.ExtentProperty, extentBinding.ProvideValue(serviceProvider));

                var itemsExtentBinding = CreateMinimapBinding(Minimap.ItemsExtentProperty);
                itemsExtentBinding.Mode = BindingMode.OneWayToSource;
                panel.Bind(MinimapPanel.ItemsExtentProperty, itemsExtentBinding.ProvideValue(serviceProvider));

                return panel;
            }

            public static object BuildMinimapItemTheme(IServiceProvider serviceProvider)
            {
                var theme = new ControlTheme();
                theme.TargetType = typeof(MinimapItem);
                theme.Add(new Setter(TemplatedControl.BackgroundProperty, new StaticResourceExtension("MinimapItemBackground").ProvideValue(serviceProvider)));
                // The template delegate ignores its item and scope arguments and builds a fresh
                // tree on each application.
                theme.Add(new Setter(TemplatedControl.TemplateProperty, new FuncControlTemplate<MinimapItem>((item, scope) => (Control)BuildMinimapItemTemplate(serviceProvider))));
                return theme;
            }

            /// <summary>
            /// Passes two values to the SubtractConverter resource, the viewport location first and
            /// the extent origin second; the same coordinate descriptor picks X or Y from both
            /// points.
            /// </summary>
            private static MultiBinding CreateViewportOffsetBinding(IServiceProvider serviceProvider, IPropertyInfo coordinate)
            {
                var binding = new MultiBinding();
                binding.Converter = (IMultiValueConverter)new StaticResourceExtension("SubtractConverter").ProvideValue(serviceProvider);
                binding.Bindings.Add(CreateTemplatedParentBinding(Minimap.ViewportLocationProperty, coordinate).ProvideValue(serviceProvider));
                binding.Bindings.Add(CreateTemplatedParentBinding(Minimap.ExtentProperty, RectPositionInfo, coordinate).ProvideValue(serviceProvider));
                return binding;
            }

            /// <summary>
            /// The path runs templated parent, then the Avalonia property, then each member in
            /// order. For example, Extent with RectPositionInfo and PointXInfo reads
            /// Extent.Position.X. With no members, the property value itself is bound.
            /// </summary>
            private static CompiledBindingExtension CreateTemplatedParentBinding(AvaloniaProperty source, params IPropertyInfo[] members)
            {
                var builder = new CompiledBindingPathBuilder()
                    .TemplatedParent()
                    .Property(source, PropertyInfoAccessorFactory.CreateAvaloniaPropertyAccessor);
                foreach (var member in members)
                {
                    builder = builder.Property(member, PropertyInfoAccessorFactory.CreateInpcPropertyAccessor);
                }
                return new CompiledBindingExtension(builder.Build());
            }

            /// <summary>
            /// Used from the items panel. The panel is not the template root, so it reaches the
            /// Minimap through ancestor lookup, where level 0 means the nearest match.
            /// </summary>
            private static CompiledBindingExtension CreateMinimapBinding(AvaloniaProperty source)
            {
                return new CompiledBindingExtension(new CompiledBindingPathBuilder()
                    .VisualAncestor(typeof(Minimap), 0)
                    .Property(source, PropertyInfoAccessorFactory.CreateAvaloniaPropertyAccessor)
                    .Build());
            }
        }
    }
}
