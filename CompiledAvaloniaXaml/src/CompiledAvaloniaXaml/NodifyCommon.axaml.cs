/*
 * Builds, in code, the visual trees, data templates and control themes used by a node editor: a
 * canvas for a connection being drawn, a theme for the cutting line, a theme and content for
 * decorator containers, templates for node inputs and outputs, and themes for top and bottom
 * borders. Each Build method takes the service provider, creates controls, binds their visuals to
 * the templated parent through TemplateBinding and sets any fixed values at Template priority. It
 * returns the result as object. The decorator container theme resolves a static resource and a
 * compiled binding through that provider, and its template calls BuildDecoratorContainerContent
 * each time it is applied.
 */
using System;
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings;
using Avalonia.Media.Immutable;
using Avalonia.Styling;
using Nodify;

namespace CompiledAvaloniaXaml
{
    public partial class NodifyEditorTemplates
    {
        private partial class EditorTemplateBuilder
        {
            /// <summary>
            /// Returns a Canvas holding a line between the two anchors and a preview box at the
            /// target anchor. Every TemplateBinding reads a property of the templated parent, so
            /// that parent must expose the PendingConnection and ContentControl properties used
            /// here.
            /// </summary>
            public static object BuildConnectionCanvas(IServiceProvider serviceProvider)
            {
                // A Canvas is needed because the preview border is placed by absolute Canvas.Left
                // and Canvas.Top values rather than by layout.
                var canvas = new Canvas();

                var lineConnection = new LineConnection();
                // The line is added before the border, so the preview box draws over the line
                // where they meet.
                canvas.Children.Add(lineConnection);
                lineConnection.Bind(
                    BaseConnection.SourceProperty,
                    new TemplateBinding(PendingConnection.SourceAnchorProperty));
                lineConnection.Bind(
                    BaseConnection.TargetProperty,
                    new TemplateBinding(PendingConnection.TargetAnchorProperty));
                lineConnection.Bind(
                    Nodify.Compatibility.WpfShape.StrokeProperty,
                    new TemplateBinding(PendingConnection.StrokeProperty));
                lineConnection.Bind(
                    Nodify.Compatibility.WpfShape.StrokeThicknessProperty,
                    new TemplateBinding(PendingConnection.StrokeThicknessProperty));
                lineConnection.Bind(
                    Nodify.Compatibility.WpfShape.StrokeDashArrayProperty,
                    new TemplateBinding(PendingConnection.StrokeDashArrayProperty));
                lineConnection.Bind(
                    BaseConnection.DirectionProperty,
                    new TemplateBinding(PendingConnection.DirectionProperty));
                // Zero spacing, a zero arrow size and no offset modes make the line run straight
                // from anchor to anchor with no gap and no arrowhead. Template priority lets these
                // values win over style setters aimed at LineConnection.
                lineConnection.SetValue(BaseConnection.SpacingProperty, 0d, BindingPriority.Template);
                lineConnection.SetValue(BaseConnection.ArrowSizeProperty, new Size(0d, 0d), BindingPriority.Template);
                lineConnection.SetValue(BaseConnection.SourceOffsetModeProperty, ConnectionOffsetMode.None, BindingPriority.Template);
                lineConnection.SetValue(BaseConnection.TargetOffsetModeProperty, ConnectionOffsetMode.None, BindingPriority.Template);

                var border = new Border();
                canvas.Children.Add(border);
                border.Bind(
                    Border.BackgroundProperty,
                    new TemplateBinding(TemplatedControl.BackgroundProperty));
                // The converters split the target anchor into coordinates. For an anchor of (120,
                // 80), Left is 120 and Top is 80, and the 15 margin below moves the box's visible
                // corner to (135, 95), so it sits clear of the pointer.
                border.Bind(
                    Canvas.LeftProperty,
                    new TemplateBinding(PendingConnection.TargetAnchorProperty)
                    {
                        Converter = new FuncValueConverter<Point, double>(anchor => anchor.X)
                    });
                border.Bind(
                    Canvas.TopProperty,
                    new TemplateBinding(PendingConnection.TargetAnchorProperty)
                    {
                        Converter = new FuncValueConverter<Point, double>(anchor => anchor.Y)
                    });
                // The preview box shows only while EnablePreview is true. The line itself stays
                // visible.
                border.Bind(
                    Visual.IsVisibleProperty,
                    new TemplateBinding(PendingConnection.EnablePreviewProperty));
                border.Bind(
                    Decorator.PaddingProperty,
                    new TemplateBinding(TemplatedControl.PaddingProperty));
                border.Bind(
                    Border.BorderThicknessProperty,
                    new TemplateBinding(TemplatedControl.BorderThicknessProperty));
                border.Bind(
                    Border.BorderBrushProperty,
                    new TemplateBinding(TemplatedControl.BorderBrushProperty));
                border.SetValue(Border.CornerRadiusProperty, new CornerRadius(3d, 3d, 3d, 3d), BindingPriority.Template);
                border.SetValue(Layoutable.MarginProperty, new Thickness(15d, 15d, 15d, 15d), BindingPriority.Template);

                var contentPresenter = new ContentPresenter();
                border.Child = contentPresenter;
                contentPresenter.Bind(
                    ContentPresenter.ContentProperty,
                    new TemplateBinding(ContentControl.ContentProperty));
                contentPresenter.Bind(
                    ContentPresenter.ContentTemplateProperty,
                    new TemplateBinding(ContentControl.ContentTemplateProperty));

                return canvas;
            }

            public static object BuildCuttingLineTheme(IServiceProvider serviceProvider)
            {
                var controlTheme = new ControlTheme()
                {
                    TargetType = typeof(CuttingLine)
                };
                controlTheme.Add(new Setter(Nodify.Compatibility.WpfShape.StrokeThicknessProperty, 3d));
                // Capacity is set to the two entries added next, so the list does not have to
                // grow.
                var dashArray = new AvaloniaList<double>()
                {
                    Capacity = 2
                };
                dashArray.Add(2d);
                dashArray.Add(1d);
                controlTheme.Add(new Setter(Nodify.Compatibility.WpfShape.StrokeDashArrayProperty, dashArray));
                controlTheme.Add(new Setter(Nodify.Compatibility.WpfShape.StrokeProperty, new ImmutableSolidColorBrush(0xFFFF0000u)));
                controlTheme.Add(new Setter(Nodify.Compatibility.WpfShape.FillProperty, new ImmutableSolidColorBrush(0xFFFF0000u)));
                return controlTheme;
            }

            /// <summary>
            /// Returns a theme for DecoratorContainer that keeps it out of tab navigation, ties its
            /// render transform to the editor viewport and supplies its template.
            /// </summary>
            public static object BuildDecoratorContainerTheme(IServiceProvider serviceProvider)
            {
                var controlTheme = new ControlTheme()
                {
                    TargetType = typeof(DecoratorContainer)
                };
                controlTheme.Add(new Setter(KeyboardNavigation.IsTabStopProperty, false));

                // The converter is looked up by key through the provider when the theme is built,
                // not when the theme is applied. The cast fails with an exception if the resource
                // under that key is not an IValueConverter.
                var unscaleConverter = (IValueConverter)new StaticResourceExtension("UnscaleTransformConverter").ProvideValue(serviceProvider);
                // The path goes to the nearest NodifyEditor among the visual ancestors (level 0 is
                // the first match) and reads its ViewportTransform. The converter then turns that
                // value into the container's RenderTransform.
                var viewportTransformBinding = new CompiledBindingExtension(
                    new CompiledBindingPathBuilder()
                        .VisualAncestor(typeof(NodifyEditor), 0)
                        .Property(
                            NodifyEditor.ViewportTransformProperty,
                            PropertyInfoAccessorFactory.CreateAvaloniaPropertyAccessor)
                        .Build())
                {
                    Converter = unscaleConverter
                };
                controlTheme.Add(new Setter(Visual.RenderTransformProperty, viewportTransformBinding.ProvideValue(serviceProvider)));

                // The template ignores its container and name scope. Each time it is applied, it
                // builds a new content tree with the captured provider.
                controlTheme.Add(new Setter(
                    TemplatedControl.TemplateProperty,
                    new FuncControlTemplate<DecoratorContainer>((container, scope) => (Control)BuildDecoratorContainerContent(serviceProvider))));
                return controlTheme;
            }

            /// <summary>
            /// Builds a Border that takes its background, border brush, border thickness and
            /// padding from the templated parent, and puts a ContentPresenter inside it for the
            /// parent's content and content template.
            /// </summary>
            public static object BuildDecoratorContainerContent(IServiceProvider serviceProvider)
            {
                var border = new Border();
                border.Bind(
                    Border.BackgroundProperty,
                    new TemplateBinding(TemplatedControl.BackgroundProperty));
                border.Bind(
                    Border.BorderThicknessProperty,
                    new TemplateBinding(TemplatedControl.BorderThicknessProperty));
                border.Bind(
                    Border.BorderBrushProperty,
                    new TemplateBinding(TemplatedControl.BorderBrushProperty));
                border.Bind(
                    Decorator.PaddingProperty,
                    new TemplateBinding(TemplatedControl.PaddingProperty));
                // The fixed 3-unit corner radius matches the preview box in BuildConnectionCanvas.
                border.SetValue(Border.CornerRadiusProperty, new CornerRadius(3d, 3d, 3d, 3d), BindingPriority.Template);

                var contentPresenter = new ContentPresenter();
                border.Child = contentPresenter;
                contentPresenter.Bind(
                    ContentPresenter.ContentProperty,
                    new TemplateBinding(ContentControl.ContentProperty));
                contentPresenter.Bind(
                    ContentPresenter.ContentTemplateProperty,
                    new TemplateBinding(ContentControl.ContentTemplateProperty));

                return border;
            }

            /// <summary>
            /// Accepts items of any type and ignores the item itself. Each item gets a new
            /// NodeInput from BuildNodeInput.
            /// </summary>
            public static object BuildNodeInputTemplate(IServiceProvider serviceProvider)
            {
                return new FuncDataTemplate<object>((item, scope) => (Control)BuildNodeInput(serviceProvider));
            }

            public static object BuildNodeInput(IServiceProvider serviceProvider)
            {
                return new NodeInput();
            }

            /// <summary>
            /// Works like the input template, but each item gets a new NodeOutput.
            /// </summary>
            public static object BuildNodeOutputTemplate(IServiceProvider serviceProvider)
            {
                return new FuncDataTemplate<object>((item, scope) => (Control)BuildNodeOutput(serviceProvider));
            }

            public static object BuildNodeOutput(IServiceProvider serviceProvider)
            {
                return new NodeOutput();
            }

            /// <summary>
            /// Rounds only the two top corners, so a header border can sit flush on content below
            /// it. The 3-unit radius matches the other borders here.
            /// </summary>
            public static object BuildTopBorderTheme(IServiceProvider serviceProvider)
            {
                var controlTheme = new ControlTheme()
                {
                    TargetType = typeof(Border)
                };
                controlTheme.Add(new Setter(Border.CornerRadiusProperty, new CornerRadius(3d, 3d, 0d, 0d)));
                controlTheme.Add(new Setter(Decorator.PaddingProperty, new Thickness(6d, 4d, 6d, 4d)));
                return controlTheme;
            }

            /// <summary>
            /// The mirror of the top border theme: only the bottom corners are rounded, with the
            /// same 6 by 4 padding.
            /// </summary>
            public static object BuildBottomBorderTheme(IServiceProvider serviceProvider)
            {
                var controlTheme = new ControlTheme()
                {
                    TargetType = typeof(Border)
                };
                controlTheme.Add(new Setter(Border.CornerRadiusProperty, new CornerRadius(0d, 0d, 3d, 3d)));
                controlTheme.Add(new Setter(Decorator.PaddingProperty, new Thickness(6d, 4d, 6d, 4d)));
                return controlTheme;
            }
        }
    }
}
