/*
 * Builds Avalonia ControlTheme objects for Nodify editor controls, each layered on the theme
 * already registered for that control type and overriding brushes with named static resources.
 * Every method takes the service provider supplied by the XAML loader, resolves the base theme
 * through it using the control's Type as the key, then adds setters whose values are fetched
 * through the same provider. No state is shared, and each call returns a new theme. The provider
 * must therefore see the base theme and every brush key when the method runs.
 */
using System;
using Avalonia.Controls.Primitives;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Styling;
using Nodify;
using Nodify.Compatibility;

namespace CompiledAvaloniaXaml
{
    public partial class NodifyEditorTemplates
    {
        private partial class ControlsClosure
        {
            /// <summary>
            /// StateNode gets the three brushes common to most builders here, plus
            /// HighlightBrushProperty, which StateNode itself owns rather than TemplatedControl.
            /// </summary>
            public static object BuildStateNodeTheme(IServiceProvider serviceProvider)
            {
                // The base theme is found by the Type object, not a string key; the cast throws
                // InvalidCastException if that resource exists but is not a ControlTheme.
                var theme = new ControlTheme(typeof(StateNode))
                {
                    BasedOn = (ControlTheme)new StaticResourceExtension(typeof(StateNode)).ProvideValue(serviceProvider)
                };
                // Each brush is resolved here by its string key when the builder runs, and the
                // setter stores whatever ProvideValue returned.
                theme.Setters.Add(new Setter(TemplatedControl.BackgroundProperty, new StaticResourceExtension("StateNode.BackgroundBrush").ProvideValue(serviceProvider)));
                theme.Setters.Add(new Setter(TemplatedControl.ForegroundProperty, new StaticResourceExtension("StateNode.ForegroundBrush").ProvideValue(serviceProvider)));
                theme.Setters.Add(new Setter(TemplatedControl.BorderBrushProperty, new StaticResourceExtension("StateNode.BorderBrush").ProvideValue(serviceProvider)));
                theme.Setters.Add(new Setter(StateNode.HighlightBrushProperty, new StaticResourceExtension("StateNode.HighlightBrush").ProvideValue(serviceProvider)));
                // The result is typed as object, so callers must cast it back to ControlTheme to
                // use it as one.
                return theme;
            }

            /// <summary>
            /// GroupingNode follows the same pattern with four setters, one of them for its own
            /// HeaderBrushProperty.
            /// </summary>
            public static object BuildGroupingNodeTheme(IServiceProvider serviceProvider)
            {
                var theme = new ControlTheme(typeof(GroupingNode))
                {
                    BasedOn = (ControlTheme)new StaticResourceExtension(typeof(GroupingNode)).ProvideValue(serviceProvider)
                };
                theme.Setters.Add(new Setter(TemplatedControl.BackgroundProperty, new StaticResourceExtension("GroupingNode.BackgroundBrush").ProvideValue(serviceProvider)));
                theme.Setters.Add(new Setter(TemplatedControl.ForegroundProperty, new StaticResourceExtension("GroupingNode.ForegroundBrush").ProvideValue(serviceProvider)));
                // Every setter targets a different property, so placing the header brush between
                // the shared ones does not change the result.
                theme.Setters.Add(new Setter(GroupingNode.HeaderBrushProperty, new StaticResourceExtension("GroupingNode.HeaderBrush").ProvideValue(serviceProvider)));
                theme.Setters.Add(new Setter(TemplatedControl.BorderBrushProperty, new StaticResourceExtension("GroupingNode.BorderBrush").ProvideValue(serviceProvider)));
                return theme;
            }

            /// <summary>
            /// KnotNode only overrides the three common brushes: background, foreground and border.
            /// </summary>
            public static object BuildKnotNodeTheme(IServiceProvider serviceProvider)
            {
                var theme = new ControlTheme(typeof(KnotNode))
                {
                    BasedOn = (ControlTheme)new StaticResourceExtension(typeof(KnotNode)).ProvideValue(serviceProvider)
                };
                theme.Setters.Add(new Setter(TemplatedControl.BackgroundProperty, new StaticResourceExtension("KnotNode.BackgroundBrush").ProvideValue(serviceProvider)));
                theme.Setters.Add(new Setter(TemplatedControl.ForegroundProperty, new StaticResourceExtension("KnotNode.ForegroundBrush").ProvideValue(serviceProvider)));
                theme.Setters.Add(new Setter(TemplatedControl.BorderBrushProperty, new StaticResourceExtension("KnotNode.BorderBrush").ProvideValue(serviceProvider)));
                return theme;
            }

            /// <summary>
            /// Connector gets the same three common brushes, each read from a key that starts with
            /// "Connector.".
            /// </summary>
            public static object BuildConnectorTheme(IServiceProvider serviceProvider)
            {
                var theme = new ControlTheme(typeof(Connector))
                {
                    BasedOn = (ControlTheme)new StaticResourceExtension(typeof(Connector)).ProvideValue(serviceProvider)
                };
                theme.Setters.Add(new Setter(TemplatedControl.BackgroundProperty, new StaticResourceExtension("Connector.BackgroundBrush").ProvideValue(serviceProvider)));
                theme.Setters.Add(new Setter(TemplatedControl.ForegroundProperty, new StaticResourceExtension("Connector.ForegroundBrush").ProvideValue(serviceProvider)));
                theme.Setters.Add(new Setter(TemplatedControl.BorderBrushProperty, new StaticResourceExtension("Connector.BorderBrush").ProvideValue(serviceProvider)));
                return theme;
            }

            /// <summary>
            /// NodeInput and the NodeOutput builder below differ only in the control type and the
            /// key prefix they use.
            /// </summary>
            public static object BuildNodeInputTheme(IServiceProvider serviceProvider)
            {
                var theme = new ControlTheme(typeof(NodeInput))
                {
                    BasedOn = (ControlTheme)new StaticResourceExtension(typeof(NodeInput)).ProvideValue(serviceProvider)
                };
                theme.Setters.Add(new Setter(TemplatedControl.BackgroundProperty, new StaticResourceExtension("NodeInput.BackgroundBrush").ProvideValue(serviceProvider)));
                theme.Setters.Add(new Setter(TemplatedControl.ForegroundProperty, new StaticResourceExtension("NodeInput.ForegroundBrush").ProvideValue(serviceProvider)));
                theme.Setters.Add(new Setter(TemplatedControl.BorderBrushProperty, new StaticResourceExtension("NodeInput.BorderBrush").ProvideValue(serviceProvider)));
                return theme;
            }

            /// <summary>
            /// Mirrors the NodeInput builder, using the NodeOutput type and the "NodeOutput." keys.
            /// </summary>
            public static object BuildNodeOutputTheme(IServiceProvider serviceProvider)
            {
                var theme = new ControlTheme(typeof(NodeOutput))
                {
                    BasedOn = (ControlTheme)new StaticResourceExtension(typeof(NodeOutput)).ProvideValue(serviceProvider)
                };
                theme.Setters.Add(new Setter(TemplatedControl.BackgroundProperty, new StaticResourceExtension("NodeOutput.BackgroundBrush").ProvideValue(serviceProvider)));
                theme.Setters.Add(new Setter(TemplatedControl.ForegroundProperty, new StaticResourceExtension("NodeOutput.ForegroundBrush").ProvideValue(serviceProvider)));
                theme.Setters.Add(new Setter(TemplatedControl.BorderBrushProperty, new StaticResourceExtension("NodeOutput.BorderBrush").ProvideValue(serviceProvider)));
                return theme;
            }

            /// <summary>
            /// Connection is styled through WpfShape stroke and fill properties rather than the
            /// TemplatedControl brushes used by the other builders.
            /// </summary>
            public static object BuildConnectionTheme(IServiceProvider serviceProvider)
            {
                var theme = new ControlTheme(typeof(Connection))
                {
                    BasedOn = (ControlTheme)new StaticResourceExtension(typeof(Connection)).ProvideValue(serviceProvider)
                };
                theme.Setters.Add(new Setter(WpfShape.StrokeProperty, new StaticResourceExtension("Connection.StrokeBrush").ProvideValue(serviceProvider)));
                // Fill reads the same "Connection.StrokeBrush" key as Stroke, so both properties
                // resolve to one brush resource and change together if that resource is redefined.
                theme.Setters.Add(new Setter(WpfShape.FillProperty, new StaticResourceExtension("Connection.StrokeBrush").ProvideValue(serviceProvider)));
                return theme;
            }
        }
    }
}
