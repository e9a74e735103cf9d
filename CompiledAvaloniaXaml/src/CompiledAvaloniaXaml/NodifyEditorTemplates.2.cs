/*
 * Builds Avalonia visual trees and themes in code for the node editor: a templated layout for
 * Node, a data template producing connectors, and a control theme plus templates for KnotNode.
 * Each factory takes an IServiceProvider and wraps it with CreateContext, which supplies the name
 * scope and the parent stack that markup extensions read. Template contents are not built here
 * right away. They are passed as function pointers to DeferredTransformationFactoryV3 together
 * with the captured context, so a fresh tree is built each time a template is applied. Most visual
 * properties come from TemplateBinding, so they follow the templated control's own properties.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Markup.Xaml.Templates;
using Avalonia.Markup.Xaml.XamlIl.Runtime;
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
            /// Builds a node's tree each time the template is applied. The outer grid has three
            /// rows (Auto, Star, Auto) for header, body and footer, so the body takes whatever
            /// height is left. PART_Header, PART_Input and PART_Output are registered in the
            /// context's name scope so that Node can find those parts after the template is
            /// applied.
            /// </summary>
            public static object CreateNodeTemplate(IServiceProvider serviceProvider)
            {
                var context = CreateContext(serviceProvider);

                var root = new Border { CornerRadius = new CornerRadius(3, 3, 3, 3) };
                // The root border takes the node's Background, BorderBrush, BorderThickness and
                // Padding, so styling the Node restyles the frame without touching this tree.
                root.Bind(Border.BackgroundProperty, new TemplateBinding(TemplatedControl.BackgroundProperty));
                root.Bind(Border.BorderBrushProperty, new TemplateBinding(TemplatedControl.BorderBrushProperty));
                root.Bind(Border.BorderThicknessProperty, new TemplateBinding(TemplatedControl.BorderThicknessProperty));
                root.Bind(Decorator.PaddingProperty, new TemplateBinding(TemplatedControl.PaddingProperty));

                var layout = new Grid();
                root.Child = layout;
                layout.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
                layout.RowDefinitions.Add(new RowDefinition(GridLength.Star));
                layout.RowDefinitions.Add(new RowDefinition(GridLength.Auto));

                // Header
                var header = new Border();
                layout.Children.Add(header);
                // ObjectConverters.IsNotNull hides the header row while Header is null, so a node
                // with no header collapses to body and footer.
                header.Bind(Visual.IsVisibleProperty, new TemplateBinding(HeaderedContentControl.HeaderProperty) { Converter = ObjectConverters.IsNotNull });
                header.Name = "PART_Header";
                // Name gives the element its name, while Register adds it to the template's name
                // scope, which is where the control looks up template parts.
                context.AvaloniaNameScope.Register("PART_Header", header);
                header.Bind(Border.BackgroundProperty, new TemplateBinding(Node.HeaderBrushProperty));
                // Binding ThemeProperty lets a Node swap the whole ControlTheme of the header
                // border through HeaderContainerStyle. Body and footer use the same pattern.
                header.Bind(StyledElement.ThemeProperty, new TemplateBinding(Node.HeaderContainerStyleProperty));
                Grid.SetColumnSpan(header, 3);

                var headerPresenter = new ContentPresenter();
                header.Child = headerPresenter;
                headerPresenter.Bind(ContentPresenter.ContentProperty, new TemplateBinding(HeaderedContentControl.HeaderProperty));
                headerPresenter.Bind(ContentPresenter.ContentTemplateProperty, new TemplateBinding(HeaderedContentControl.HeaderTemplateProperty));

                // Body
                var body = new Border();
                layout.Children.Add(body);
                body.Bind(StyledElement.ThemeProperty, new TemplateBinding(Node.ContentContainerStyleProperty));
                Grid.SetRow(body, 1);

                var bodyLayout = new Grid();
                body.Child = bodyLayout;
                // Three columns for inputs, content and outputs. The Auto side columns size to
                // their connectors, and the Star middle column takes the rest.
                bodyLayout.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto));
                bodyLayout.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
                bodyLayout.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto));

                var input = new ItemsControl();
                bodyLayout.Children.Add(input);
                input.Name = "PART_Input";
                context.AvaloniaNameScope.Register("PART_Input", input);
                input.Bind(ItemsControl.ItemsSourceProperty, new TemplateBinding(Node.InputProperty));
                // Both connector lists copy the node's own VerticalAlignment, so inputs and
                // outputs line up the same way inside the body.
                input.Bind(Layoutable.VerticalAlignmentProperty, new TemplateBinding(Layoutable.VerticalAlignmentProperty));
                input.Bind(ItemsControl.ItemTemplateProperty, new TemplateBinding(Node.InputConnectorTemplateProperty));
                // Keeps the connector list itself out of keyboard focus. The output list does the
                // same.
                input.Focusable = false;

                var contentHost = new Border();
                bodyLayout.Children.Add(contentHost);
                Grid.SetColumn(contentHost, 1);
                // The 16-unit left and right padding keeps the content clear of the input and
                // output columns on either side.
                contentHost.Padding = new Thickness(16, 0, 16, 0);
                contentHost.Bind(Border.BackgroundProperty, new TemplateBinding(Node.ContentBrushProperty));

                var contentPresenter = new ContentPresenter();
                contentHost.Child = contentPresenter;
                // The presenter uses the node's content alignments rather than its own alignment,
                // as a ContentControl does.
                contentPresenter.Bind(Layoutable.VerticalAlignmentProperty, new TemplateBinding(ContentControl.VerticalContentAlignmentProperty));
                contentPresenter.Bind(Layoutable.HorizontalAlignmentProperty, new TemplateBinding(ContentControl.HorizontalContentAlignmentProperty));
                contentPresenter.Bind(ContentPresenter.ContentProperty, new TemplateBinding(ContentControl.ContentProperty));
                contentPresenter.Bind(ContentPresenter.ContentTemplateProperty, new TemplateBinding(ContentControl.ContentTemplateProperty));

                var output = new ItemsControl();
                bodyLayout.Children.Add(output);
                output.Name = "PART_Output";
                context.AvaloniaNameScope.Register("PART_Output", output);
                output.Bind(ItemsControl.ItemsSourceProperty, new TemplateBinding(Node.OutputProperty));
                output.Bind(ItemsControl.ItemTemplateProperty, new TemplateBinding(Node.OutputConnectorTemplateProperty));
                output.Bind(Layoutable.VerticalAlignmentProperty, new TemplateBinding(Layoutable.VerticalAlignmentProperty));
                Grid.SetColumn(output, 2);
                output.Focusable = false;

                // Footer
                var footer = new Border();
                layout.Children.Add(footer);
                // HasFooter, not a null test on Footer, decides whether the footer row shows.
                footer.Bind(Visual.IsVisibleProperty, new TemplateBinding(Node.HasFooterProperty));
                footer.Bind(Border.BackgroundProperty, new TemplateBinding(Node.FooterBrushProperty));
                footer.Bind(StyledElement.ThemeProperty, new TemplateBinding(Node.FooterContainerStyleProperty));
                Grid.SetRow(footer, 2);
                Grid.SetColumnSpan(footer, 3);

                var footerContent = new ContentControl();
                footer.Child = footerContent;
                footerContent.Bind(ContentControl.ContentProperty, new TemplateBinding(Node.FooterProperty));
                footerContent.Bind(ContentControl.ContentTemplateProperty, new TemplateBinding(Node.FooterTemplateProperty));

                return root;
            }

            /// <summary>
            /// Returns a DataTemplate whose content is a deferred factory pointing at
            /// CreateConnector. Each time the template is instantiated, the factory calls
            /// CreateConnector with the captured context, so each item gets its own Connector
            /// instance.
            /// </summary>
            public static unsafe object CreateConnectorDataTemplate(IServiceProvider serviceProvider)
            {
                var context = CreateContext(serviceProvider);
                return new DataTemplate
                {
                    Content = XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<Control>((nint)(delegate*<IServiceProvider, object>)&CreateConnector, context)
                };
            }

            public static object CreateConnector(IServiceProvider serviceProvider)
            {
                // Built without a context because nothing here needs a name scope or resource
                // lookup.
                var connector = new Connector();
                connector.Focusable = false;
                // The arrow cursor on the connector differs from the SizeAll cursor that the knot
                // theme sets, so pointing at a connector does not show the move cursor.
                connector.Cursor = new Cursor(StandardCursorType.Arrow);
                return connector;
            }

            /// <summary>
            /// Builds the ControlTheme for KnotNode. The theme is pushed as parent first so that
            /// setters and markup extensions resolved inside it see it on the parent stack. Every
            /// PushParent here is matched by a PopParent before the theme is returned.
            /// </summary>
            public static unsafe object CreateKnotTheme(IServiceProvider serviceProvider)
            {
                var context = CreateContext(serviceProvider);
                var theme = new ControlTheme(typeof(KnotNode));
                context.PushParent(theme);
                theme.Add(new Setter(TemplatedControl.BackgroundProperty, new ImmutableSolidColorBrush(0x00FFFFFFu)));
                theme.Add(new Setter(TemplatedControl.ForegroundProperty, new ImmutableSolidColorBrush(0xFF1E90FFu)));
                theme.Add(new Setter(TemplatedControl.BorderBrushProperty, new ImmutableSolidColorBrush(0x00FFFFFFu)));
                theme.Add(new Setter(TemplatedControl.PaddingProperty, new Thickness(15, 5, 15, 5)));
                theme.Add(new Setter(InputElement.CursorProperty, new Cursor(StandardCursorType.SizeAll)));

                // This setter is created empty and pushed as parent before its value is resolved,
                // so the StaticResourceExtension sees the setter and the theme as the current
                // context.
                var contentTemplateSetter = new Setter { Property = ContentControl.ContentTemplateProperty };
                context.PushParent(contentTemplateSetter);
                // Looks up the resource key DefaultConnectorTemplate through the context's
                // providers. If the key cannot be resolved, the failure comes from ProvideValue
                // here, while the theme is being built.
                contentTemplateSetter.Value = new StaticResourceExtension("DefaultConnectorTemplate").ProvideValue(context);
                // Pops the setter before it is added to the theme, so the parent stack is back to
                // the theme alone.
                context.PopParent();
                theme.Add(contentTemplateSetter);

                // The template content is deferred in the same way as the connector template: each
                // KnotNode that applies the theme gets a new tree from CreateKnotContentTemplate.
                theme.Add(new Setter(TemplatedControl.TemplateProperty, new ControlTemplate
                {
                    TargetType = typeof(KnotNode),
                    Content = XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<Control>((nint)(delegate*<IServiceProvider, object>)&CreateKnotContentTemplate, context)
                }));
                // The pop that matches the first push, leaving the context's parent stack as it
                // was on entry.
                context.PopParent();
                return theme;
            }

            /// <summary>
            /// Builds the knot's tree: a rounded border bound to the control's brushes, thickness
            /// and padding around a presenter for Content and ContentTemplate. With the theme's
            /// Padding of 15,5,15,5, the content sits 15 units in from the sides and 5 from the top
            /// and bottom.
            /// </summary>
            public static object CreateKnotContentTemplate(IServiceProvider serviceProvider)
            {
                var root = new Border { CornerRadius = new CornerRadius(3, 3, 3, 3) };
                root.Bind(Border.BackgroundProperty, new TemplateBinding(TemplatedControl.BackgroundProperty));
                root.Bind(Border.BorderBrushProperty, new TemplateBinding(TemplatedControl.BorderBrushProperty));
                root.Bind(Border.BorderThicknessProperty, new TemplateBinding(TemplatedControl.BorderThicknessProperty));
                root.Bind(Decorator.PaddingProperty, new TemplateBinding(TemplatedControl.PaddingProperty));

                var contentPresenter = new ContentPresenter();
                root.Child = contentPresenter;
                contentPresenter.Bind(ContentPresenter.ContentProperty, new TemplateBinding(ContentControl.ContentProperty));
                contentPresenter.Bind(ContentPresenter.ContentTemplateProperty, new TemplateBinding(ContentControl.ContentTemplateProperty));

                return root;
            }

            /// <summary>
            /// Builds a ControlTemplate targeting any TemplatedControl. Like the other factories,
            /// it defers building the content to CreateKnotControlTemplateContent through a
            /// function pointer and the captured context.
            /// </summary>
            public static unsafe object CreateKnotControlTemplate(IServiceProvider serviceProvider)
            {
                var context = CreateContext(serviceProvider);
                return new ControlTemplate
                {
                    TargetType = typeof(TemplatedControl),
                    Content = XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<Control>((nint)(delegate*<IServiceProvider, object>)&CreateKnotControlTemplateContent, context)
                };
            }
        }
    }
}
