/*
 * Builds the Avalonia objects for a node editor. These are a LineConnection element, a
 * DataTemplate that produces PendingConnection elements, two Rectangle control themes, and the
 * NodifyEditor control theme. Each builder takes an IServiceProvider and makes its own context
 * through CreateContext. The element builders set properties between BeginInit and EndInit. Every
 * markup-extension lookup sets ProvideTargetProperty right before ProvideValue and clears it right
 * after. The editor theme fetches four values by string resource key and defers its visual tree to
 * BuildEditorTemplate, so those keys must resolve through the context when the theme is built.
 */
namespace CompiledAvaloniaXaml
{
    using System;
    using System.Linq;
    using System.ComponentModel;
    using Avalonia;
    using Avalonia.Styling;
    using Avalonia.Controls;
    using Avalonia.Controls.Primitives;
    using Avalonia.Layout;
    using Avalonia.Media;
    using Avalonia.Media.Imaging;
    using Avalonia.Media.Immutable;
    using Avalonia.Data;
    using Avalonia.Controls.Templates;
    using Avalonia.Markup.Xaml.Templates;
    public partial class NodifyEditorTemplates
    {
        private partial class EditorTemplateBuilder
        {
            /// <summary>
            /// Returns a new LineConnection whose Theme is bound to a dynamic resource and whose
            /// ArrowEnds is None. The Theme binding is made while the element is still inside its
            /// BeginInit/EndInit bracket.
            /// </summary>
            public static object BuildLineConnection(System.IServiceProvider provider)
            {
                var context = CreateContext(provider);
                // Stores the new element on the context as IntermediateRoot before any property
                // work starts. The returned object is this same instance.
                context.IntermediateRoot = new Nodify.LineConnection();
                object rootInstance = context.IntermediateRoot;
                ((System.ComponentModel.ISupportInitialize)rootInstance).BeginInit();
                Nodify.LineConnection typedRoot = (Nodify.LineConnection)rootInstance;
                // Makes the connection the current parent so the dynamic resource below is
                // provided with this element as its context. The push is paired with the PopParent
                // that runs before EndInit.
                context.PushParent(typedRoot);
                object initTarget = rootInstance;
                Nodify.LineConnection connection = typedRoot;
                Nodify.LineConnection bindTarget = typedRoot;
                Avalonia.StyledProperty<Avalonia.Styling.ControlTheme> themeProperty = Avalonia.StyledElement.ThemeProperty;
                // The resource key is the Type object typeof(LineConnection), not a string, so the
                // lookup finds whatever resource is registered under that type. Because the
                // extension is dynamic, the result is a binding that follows later changes to that
                // resource.
                global::Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension themeResource = new global::Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension((global::System.Object)typeof(Nodify.LineConnection));
                XamlIlContext.Context<Avalonia.Controls.ResourceDictionary> serviceProvider = context;
                // ProvideTargetProperty tells the extension which property it is filling, here
                // ThemeProperty. It is reset to null right after, so a later ProvideValue call on
                // the same shared context does not see a stale target.
                context.ProvideTargetProperty = Avalonia.StyledElement.ThemeProperty;
                Avalonia.Data.BindingBase themeBinding = themeResource.ProvideValue(serviceProvider);
                context.ProvideTargetProperty = null;
                ((Avalonia.AvaloniaObject)bindTarget).Bind((Avalonia.AvaloniaProperty)themeProperty, themeBinding);
                // A locally set value outranks values that come from a control theme, so ArrowEnds
                // stays None whatever the bound theme sets for it.
                connection.ArrowEnds = Nodify.ArrowHeadEnds.None;
                context.PopParent();
                ((System.ComponentModel.ISupportInitialize)initTarget).EndInit();
                return rootInstance;
            }
            /// <summary>
            /// Wraps BuildPendingConnection in a DataTemplate. The content is a deferred factory
            /// built from a function pointer and the captured context, so a PendingConnection is
            /// created when the factory is invoked, not when the template is created.
            /// </summary>
            public static unsafe object BuildPendingConnectionTemplate(System.IServiceProvider provider)
            {
                var context = CreateContext(provider);
                return new Avalonia.Markup.Xaml.Templates.DataTemplate()
                {
                    Content = Avalonia.Markup.Xaml.XamlIl.Runtime.XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<Avalonia.Controls.Control>((nint)(delegate* <System.IServiceProvider, object>)&BuildPendingConnection, context)
                };
            }
            /// <summary>
            /// Unlike BuildLineConnection, this performs no resource lookups, so it neither pushes
            /// a parent nor sets ProvideTargetProperty. It only turns off IsTabStop so keyboard
            /// focus skips the element.
            /// </summary>
            public static object BuildPendingConnection(System.IServiceProvider provider)
            {
                var context = CreateContext(provider);
                context.IntermediateRoot = new Nodify.PendingConnection();
                object rootInstance = context.IntermediateRoot;
                ((System.ComponentModel.ISupportInitialize)rootInstance).BeginInit();
                ((Avalonia.Input.InputElement)rootInstance).IsTabStop = false;
                ((System.ComponentModel.ISupportInitialize)rootInstance).EndInit();
                return rootInstance;
            }
            /// <summary>
            /// Builds an unkeyed ControlTheme for Rectangle with three setters: Stroke,
            /// StrokeThickness of 1.0, and Fill. Stroke and Fill are made from the same packed
            /// color value. The setters are added in that order to the theme returned here.
            /// </summary>
            public static object BuildSelectionRectangleStyle(System.IServiceProvider provider)
            {
                var context = CreateContext(provider);
                Avalonia.Styling.ControlTheme theme = new Avalonia.Styling.ControlTheme();
                Avalonia.Styling.ControlTheme themeInit = theme;
                themeInit.TargetType = typeof(Avalonia.Controls.Shapes.Rectangle);
                Avalonia.Styling.ControlTheme styleTarget = themeInit;
                ((Avalonia.Styling.StyleBase)styleTarget).Add((Avalonia.Styling.SetterBase)new Avalonia.Styling.Setter()
                {
                    // The stroke uses an immutable brush, so it is shared as a fixed value by
                    // every Rectangle the theme applies to.
                    Property = (Avalonia.AvaloniaProperty)Avalonia.Controls.Shapes.Shape.StrokeProperty,
                    Value = (object)new Avalonia.Media.Immutable.ImmutableSolidColorBrush(4280193279u)
                });
                ((Avalonia.Styling.StyleBase)styleTarget).Add((Avalonia.Styling.SetterBase)new Avalonia.Styling.Setter()
                {
                    Property = (Avalonia.AvaloniaProperty)Avalonia.Controls.Shapes.Shape.StrokeThicknessProperty,
                    Value = (object)1.0
                });
                // The fill cannot use the immutable form because it also needs an Opacity. It is
                // therefore a mutable SolidColorBrush, filled in before being assigned as the
                // setter's value.
                Avalonia.Styling.Setter fillSetter = new Avalonia.Styling.Setter();
                Avalonia.Styling.Setter fillSetterInit = fillSetter;
                fillSetterInit.Property = (Avalonia.AvaloniaProperty)Avalonia.Controls.Shapes.Shape.FillProperty;
                Avalonia.Media.SolidColorBrush fillBrush = new Avalonia.Media.SolidColorBrush();
                Avalonia.Media.SolidColorBrush fillBrushInit = fillBrush;
                // Brush opacity multiplies with the color's own alpha, so 0.1 keeps one tenth of
                // the color's alpha for the fill. The stroke stays at the full color.
                fillBrushInit.Opacity = 0.1;
                fillBrushInit.Color = Avalonia.Media.Color.FromUInt32(4280193279u);
                fillSetterInit.Value = (object)fillBrush;
                ((Avalonia.Styling.StyleBase)styleTarget).Add((Avalonia.Styling.SetterBase)fillSetter);
                return theme;
            }
            /// <summary>
            /// Same shape as BuildSelectionRectangleStyle: Rectangle target, immutable Stroke,
            /// StrokeThickness 1.0, and a mutable Fill brush from the same packed color. The color
            /// value differs, and the fill opacity is 0.2 instead of 0.1.
            /// </summary>
            public static object BuildPushedAreaStyle(System.IServiceProvider provider)
            {
                var context = CreateContext(provider);
                Avalonia.Styling.ControlTheme theme = new Avalonia.Styling.ControlTheme();
                Avalonia.Styling.ControlTheme themeInit = theme;
                themeInit.TargetType = typeof(Avalonia.Controls.Shapes.Rectangle);
                Avalonia.Styling.ControlTheme styleTarget = themeInit;
                ((Avalonia.Styling.StyleBase)styleTarget).Add((Avalonia.Styling.SetterBase)new Avalonia.Styling.Setter()
                {
                    Property = (Avalonia.AvaloniaProperty)Avalonia.Controls.Shapes.Shape.StrokeProperty,
                    Value = (object)new Avalonia.Media.Immutable.ImmutableSolidColorBrush(4285822076u)
                });
                ((Avalonia.Styling.StyleBase)styleTarget).Add((Avalonia.Styling.SetterBase)new Avalonia.Styling.Setter()
                {
                    Property = (Avalonia.AvaloniaProperty)Avalonia.Controls.Shapes.Shape.StrokeThicknessProperty,
                    Value = (object)1.0
                });
                Avalonia.Styling.Setter fillSetter = new Avalonia.Styling.Setter();
                Avalonia.Styling.Setter fillSetterInit = fillSetter;
                fillSetterInit.Property = (Avalonia.AvaloniaProperty)Avalonia.Controls.Shapes.Shape.FillProperty;
                Avalonia.Media.SolidColorBrush fillBrush = new Avalonia.Media.SolidColorBrush();
                Avalonia.Media.SolidColorBrush fillBrushInit = fillBrush;
                // 0.2 makes this fill twice as opaque, relative to its color's alpha, as the
                // selection rectangle's 0.1.
                fillBrushInit.Opacity = 0.2;
                fillBrushInit.Color = Avalonia.Media.Color.FromUInt32(4285822076u);
                fillSetterInit.Value = (object)fillBrush;
                ((Avalonia.Styling.StyleBase)styleTarget).Add((Avalonia.Styling.SetterBase)fillSetter);
                return theme;
            }
            /// <summary>
            /// Builds the NodifyEditor control theme. It holds plain setters, four setters whose
            /// values come from static resources, a Template setter, and two nested styles that set
            /// the ZIndex of the connections host inside the template. The theme is pushed as
            /// parent for the whole build so nested lookups and the template see it.
            /// </summary>
            public static unsafe object BuildEditorTheme(System.IServiceProvider provider)
            {
                var context = CreateContext(provider);
                Avalonia.Styling.ControlTheme theme = new Avalonia.Styling.ControlTheme();
                Avalonia.Styling.ControlTheme themeInit = theme;
                // Paired with the PopParent just before the return. Each PushParent below is
                // popped before the next one starts, except the template, which nests inside its
                // setter.
                context.PushParent(themeInit);
                themeInit.TargetType = typeof(Nodify.NodifyEditor);
                Avalonia.Styling.ControlTheme styleTarget = themeInit;
                ((Avalonia.Styling.StyleBase)themeInit).Add((Avalonia.Styling.SetterBase)new Avalonia.Styling.Setter()
                {
                    // Rendering is clipped to the editor's bounds, so children placed outside them
                    // are not drawn over neighboring controls.
                    Property = (Avalonia.AvaloniaProperty)Avalonia.Visual.ClipToBoundsProperty,
                    Value = (object)true
                });
                ((Avalonia.Styling.StyleBase)styleTarget).Add((Avalonia.Styling.SetterBase)new Avalonia.Styling.Setter()
                {
                    Property = (Avalonia.AvaloniaProperty)Avalonia.Controls.Primitives.TemplatedControl.ForegroundProperty,
                    Value = (object)new Avalonia.Media.Immutable.ImmutableSolidColorBrush(4294967295u)
                });
                ((Avalonia.Styling.StyleBase)styleTarget).Add((Avalonia.Styling.SetterBase)new Avalonia.Styling.Setter()
                {
                    Property = (Avalonia.AvaloniaProperty)Avalonia.Controls.Primitives.TemplatedControl.BackgroundProperty,
                    Value = (object)new Avalonia.Media.Immutable.ImmutableSolidColorBrush(4280163870u)
                });
                ((Avalonia.Styling.StyleBase)styleTarget).Add((Avalonia.Styling.SetterBase)new Avalonia.Styling.Setter()
                {
                    Property = (Avalonia.AvaloniaProperty)Avalonia.Input.InputElement.IsTabStopProperty,
                    Value = (object)false
                });
                ((Avalonia.Styling.StyleBase)styleTarget).Add((Avalonia.Styling.SetterBase)new Avalonia.Styling.Setter()
                {
                    Property = (Avalonia.AvaloniaProperty)Nodify.NodifyEditor.EnableRealtimeSelectionProperty,
                    Value = (object)true
                });
                ((Avalonia.Styling.StyleBase)styleTarget).Add((Avalonia.Styling.SetterBase)new Avalonia.Styling.Setter()
                {
                    Property = (Avalonia.AvaloniaProperty)Nodify.NodifyEditor.DisplayConnectionsOnTopProperty,
                    Value = (object)false
                });
                // styleTarget, selectionTarget and the other *Target locals all refer to the same
                // theme instance. Every setter and nested style below therefore ends up in one
                // ControlTheme.
                Avalonia.Styling.ControlTheme selectionTarget = styleTarget;
                // All four resource setters follow one order. Push the setter as parent, assign
                // Property, create a StaticResourceExtension with a string key, set
                // ProvideTargetProperty to the Setter.Value property info, call ProvideValue,
                // clear the target, assign Value, pop, then add the setter. Property is set before
                // ProvideValue so the setter is complete when it is exposed as parent.
                Avalonia.Styling.Setter selectionSetter = new Avalonia.Styling.Setter();
                Avalonia.Styling.Setter setter = selectionSetter;
                context.PushParent(setter);
                setter.Property = (Avalonia.AvaloniaProperty)Nodify.NodifyEditor.SelectionRectangleStyleProperty;
                Avalonia.Styling.Setter selectionValueTarget = setter;
                // The string key must match a resource reachable from the context at build time.
                // This setter's value is whatever object is stored under
                // "SelectionRectangleStyle".
                global::Avalonia.Markup.Xaml.MarkupExtensions.StaticResourceExtension selectionResource = new global::Avalonia.Markup.Xaml.MarkupExtensions.StaticResourceExtension((global::System.Object)"SelectionRectangleStyle");
                XamlIlContext.Context<Avalonia.Controls.ResourceDictionary> selectionProvider = context;
                // Setter.Value is a plain CLR property rather than an AvaloniaProperty. The target
                // is therefore described by the property info from XamlIlHelpers, not by a styled
                // property.
                context.ProvideTargetProperty = XamlIlHelpers.SetterValuePropertyInfo();
                object selectionValue = selectionResource.ProvideValue(selectionProvider);
                context.ProvideTargetProperty = null;
                selectionValueTarget.Value = selectionValue;
                context.PopParent();
                ((Avalonia.Styling.StyleBase)selectionTarget).Add((Avalonia.Styling.SetterBase)selectionSetter);
                Avalonia.Styling.ControlTheme pushedTarget = styleTarget;
                Avalonia.Styling.Setter pushedSetter = new Avalonia.Styling.Setter();
                setter = pushedSetter;
                context.PushParent(setter);
                // Same lookup pattern, this time filling PushedAreaStyleProperty from the
                // "PushedAreaStyle" key.
                setter.Property = (Avalonia.AvaloniaProperty)Nodify.NodifyEditor.PushedAreaStyleProperty;
                Avalonia.Styling.Setter pushedValueTarget = setter;
                global::Avalonia.Markup.Xaml.MarkupExtensions.StaticResourceExtension pushedResource = new global::Avalonia.Markup.Xaml.MarkupExtensions.StaticResourceExtension((global::System.Object)"PushedAreaStyle");
                XamlIlContext.Context<Avalonia.Controls.ResourceDictionary> pushedProvider = context;
                context.ProvideTargetProperty = XamlIlHelpers.SetterValuePropertyInfo();
                object pushedValue = pushedResource.ProvideValue(pushedProvider);
                context.ProvideTargetProperty = null;
                pushedValueTarget.Value = pushedValue;
                context.PopParent();
                ((Avalonia.Styling.StyleBase)pushedTarget).Add((Avalonia.Styling.SetterBase)pushedSetter);
                Avalonia.Styling.ControlTheme connectionTarget = styleTarget;
                Avalonia.Styling.Setter connectionSetter = new Avalonia.Styling.Setter();
                setter = connectionSetter;
                context.PushParent(setter);
                // Same pattern, with ConnectionTemplateProperty taking the object stored under
                // "ConnectionTemplate".
                setter.Property = (Avalonia.AvaloniaProperty)Nodify.NodifyEditor.ConnectionTemplateProperty;
                Avalonia.Styling.Setter connectionValueTarget = setter;
                global::Avalonia.Markup.Xaml.MarkupExtensions.StaticResourceExtension connectionResource = new global::Avalonia.Markup.Xaml.MarkupExtensions.StaticResourceExtension((global::System.Object)"ConnectionTemplate");
                XamlIlContext.Context<Avalonia.Controls.ResourceDictionary> connectionProvider = context;
                context.ProvideTargetProperty = XamlIlHelpers.SetterValuePropertyInfo();
                object connectionValue = connectionResource.ProvideValue(connectionProvider);
                context.ProvideTargetProperty = null;
                connectionValueTarget.Value = connectionValue;
                context.PopParent();
                ((Avalonia.Styling.StyleBase)connectionTarget).Add((Avalonia.Styling.SetterBase)connectionSetter);
                Avalonia.Styling.ControlTheme pendingTarget = styleTarget;
                Avalonia.Styling.Setter pendingSetter = new Avalonia.Styling.Setter();
                setter = pendingSetter;
                context.PushParent(setter);
                // Same pattern, with PendingConnectionTemplateProperty taking the object stored
                // under "PendingConnectionTemplate". That is the key under which a
                // pending-connection template would have to be registered.
                setter.Property = (Avalonia.AvaloniaProperty)Nodify.NodifyEditor.PendingConnectionTemplateProperty;
                Avalonia.Styling.Setter pendingValueTarget = setter;
                global::Avalonia.Markup.Xaml.MarkupExtensions.StaticResourceExtension pendingResource = new global::Avalonia.Markup.Xaml.MarkupExtensions.StaticResourceExtension((global::System.Object)"PendingConnectionTemplate");
                XamlIlContext.Context<Avalonia.Controls.ResourceDictionary> pendingProvider = context;
                context.ProvideTargetProperty = XamlIlHelpers.SetterValuePropertyInfo();
                object pendingValue = pendingResource.ProvideValue(pendingProvider);
                context.ProvideTargetProperty = null;
                pendingValueTarget.Value = pendingValue;
                context.PopParent();
                ((Avalonia.Styling.StyleBase)pendingTarget).Add((Avalonia.Styling.SetterBase)pendingSetter);
                Avalonia.Styling.ControlTheme templateTarget = styleTarget;
                Avalonia.Styling.Setter templateSetter = new Avalonia.Styling.Setter();
                setter = templateSetter;
                context.PushParent(setter);
                // The Template setter holds a ControlTemplate whose TargetType is NodifyEditor.
                // Its Content is a deferred factory pointing at BuildEditorTemplate, so that
                // visual tree is built when the factory is invoked rather than while this theme is
                // built.
                setter.Property = (Avalonia.AvaloniaProperty)Avalonia.Controls.Primitives.TemplatedControl.TemplateProperty;
                Avalonia.Styling.Setter templateValueTarget = setter;
                Avalonia.Markup.Xaml.Templates.ControlTemplate controlTemplate = new Avalonia.Markup.Xaml.Templates.ControlTemplate();
                Avalonia.Markup.Xaml.Templates.ControlTemplate controlTemplateInit = controlTemplate;
                // Parents nest here as theme, then setter, then template while the deferred
                // factory is created with the context. They are popped in reverse order: template
                // first, then setter.
                context.PushParent(controlTemplateInit);
                controlTemplateInit.TargetType = typeof(Nodify.NodifyEditor);
                controlTemplateInit.Content = Avalonia.Markup.Xaml.XamlIl.Runtime.XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<Avalonia.Controls.Control>((nint)(delegate* <System.IServiceProvider, object>)&BuildEditorTemplate, context);
                context.PopParent();
                templateValueTarget.Value = (object)controlTemplate;
                context.PopParent();
                ((Avalonia.Styling.StyleBase)templateTarget).Add((Avalonia.Styling.SetterBase)templateSetter);
                Avalonia.Styling.ControlTheme hostStyleTarget = styleTarget;
                // The selector starts from the styled editor (Nesting), steps into its template,
                // and matches a ConnectionsMultiSelector named PART_ConnectionsHost. The style
                // applies only when the template contains a control of that type with that exact
                // name.
                Avalonia.Styling.Style hostStyle = new Avalonia.Styling.Style()
                {
                    Selector = Avalonia.Styling.Selectors.Name(Avalonia.Styling.Selectors.OfType(Avalonia.Styling.Selectors.Template(Avalonia.Styling.Selectors.Nesting(null)), typeof(Nodify.ConnectionsMultiSelector)), "PART_ConnectionsHost")
                };
                Avalonia.Styling.Style hostStyleInit = hostStyle;
                ((Avalonia.Styling.StyleBase)hostStyleInit).Add((Avalonia.Styling.SetterBase)new Avalonia.Styling.Setter()
                {
                    // ZIndex -1 puts the connections host below template siblings left at the
                    // default ZIndex of 0, so connections draw beneath them.
                    Property = (Avalonia.AvaloniaProperty)Avalonia.Visual.ZIndexProperty,
                    Value = (object)-1
                });
                ((Avalonia.Styling.StyleBase)hostStyleTarget).Add((Avalonia.Styling.IStyle)hostStyle);
                // This variant has the same selector but only matches when the editor has the
                // ":connections-on-top" pseudo-class. It then sets ZIndex 0, which puts the host
                // on the same level as its siblings.
                Avalonia.Styling.Style topHostStyle = new Avalonia.Styling.Style()
                {
                    Selector = Avalonia.Styling.Selectors.Name(Avalonia.Styling.Selectors.OfType(Avalonia.Styling.Selectors.Template(Avalonia.Styling.Selectors.Class(Avalonia.Styling.Selectors.Nesting(null), ":connections-on-top")), typeof(Nodify.ConnectionsMultiSelector)), "PART_ConnectionsHost")
                };
                Avalonia.Styling.Style topHostStyleInit = topHostStyle;
                ((Avalonia.Styling.StyleBase)topHostStyleInit).Add((Avalonia.Styling.SetterBase)new Avalonia.Styling.Setter()
                {
                    // This style is added after the -1 style, so when both match, the later one
                    // wins and the host gets 0.
                    Property = (Avalonia.AvaloniaProperty)Avalonia.Visual.ZIndexProperty,
                    Value = (object)0
                });
                ((Avalonia.Styling.StyleBase)selectionTarget).Add((Avalonia.Styling.IStyle)topHostStyle);
                // Closes the theme push made at the start, leaving the context's parent stack as
                // it was before this method ran.
                context.PopParent();
                return theme;
            }
        }
    }
}
