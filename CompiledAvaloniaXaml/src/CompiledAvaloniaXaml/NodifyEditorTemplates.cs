/*
 * Builds the node editor's theme brushes and supplies XML namespace information for the same
 * document. Each brush factory takes an IServiceProvider and returns a new SolidColorBrush whose
 * Color is bound to a named dynamic resource, so the brush follows that resource when it changes
 * instead of keeping the colour it had when created. All factories run the same fixed sequence
 * against the context from CreateContext: push the brush as the current parent, mark ColorProperty
 * as the target, resolve the resource extension, clear the target, bind, and pop the parent. The
 * three minimap background factories also set a fixed Opacity after binding.
 * ControlsDocumentSource is exposed through a shared Singleton, and its CreateNamespaceInfo helper
 * pairs a CLR namespace with an assembly name.
 */
namespace CompiledAvaloniaXaml
{
    public partial class NodifyEditorTemplates
    {
        /// <summary>
        /// Holds one static factory per theme brush. Each factory has the shape
        /// Func&lt;IServiceProvider, object&gt;, and each call creates a new brush. The class is
        /// sealed, and the EditorBrowsable attribute keeps it out of IntelliSense listings.
        /// </summary>
        [global::System.ComponentModel.EditorBrowsable(global::System.ComponentModel.EditorBrowsableState.Never)]
        private sealed class BrushFactory
        {
            /// <summary>
            /// Returns a new brush whose Color tracks the "KnotNode.ForegroundColor" resource. The
            /// return type is object, so a caller that needs brush members must cast the result.
            /// </summary>
            public static global::System.Object KnotNodeForegroundBrush(global::System.IServiceProvider prov)
            {
                // This context serves two roles. It is the parent stack that PushParent and
                // PopParent work on, and it is also the service provider that ProvideValue
                // receives below, so both steps see the same state.
                var __xamlIlRootInstanceHint_0 = CreateContext(prov);
                // A fresh instance on every call means two users of this factory never share one
                // brush. Changing Opacity or Color on one returned brush leaves the others
                // untouched.
                var __xamlIlParent_0_0 = new global::Avalonia.Media.SolidColorBrush();
                // The brush is pushed before the resource extension runs, so any lookup made
                // through the context during ProvideValue sees this brush as the object under
                // construction. The matching PopParent comes just before the return.
                __xamlIlRootInstanceHint_0.PushParent(__xamlIlParent_0_0);
                // This is only a second reference to the same brush, not a copy, so the Bind below
                // acts on the object that is returned.
                var __xamlIlPropertyClone_0_1 = __xamlIlParent_0_0;
                // The property captured here is the one the later Bind attaches to. It must be the
                // same property that ProvideTargetProperty names, or the resolved value would be
                // aimed at one property and bound to another.
                var __xamlIlTargetProperty_0_0_0 = global::Avalonia.Media.SolidColorBrush.ColorProperty;
                // The key is matched against resources visible where the brush is used. Nothing
                // here checks that the key exists, so a misspelt key is not reported at this
                // point.
                var __xamlIlMarkupExtentionResult_0_2_0 = new global::Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension("KnotNode.ForegroundColor");
                var __xamlIlServiceProviderResult_0_2_0 = __xamlIlRootInstanceHint_0;
                // The target property is set before ProvideValue so the extension can tell it is
                // producing a value for SolidColorBrush.ColorProperty, which means a Color rather
                // than a brush or a number.
                __xamlIlRootInstanceHint_0.ProvideTargetProperty = global::Avalonia.Media.SolidColorBrush.ColorProperty;
                // The context itself is passed in as the IServiceProvider, which is why the parent
                // push and the target property had to be set first.
                var __xamlIlResult_0_2_0 = __xamlIlMarkupExtentionResult_0_2_0.ProvideValue(__xamlIlServiceProviderResult_0_2_0);
                // Clearing the target straight after resolution stops a later ProvideValue on the
                // same context from seeing a stale ColorProperty target.
                __xamlIlRootInstanceHint_0.ProvideTargetProperty = null;
                // Bind is used instead of assigning Color. A one-time assignment would freeze the
                // colour, whereas the binding keeps Color updated when the
                // "KnotNode.ForegroundColor" resource is replaced, for example when the theme
                // changes.
                __xamlIlPropertyClone_0_1.Bind(__xamlIlTargetProperty_0_0_0, __xamlIlResult_0_2_0);
                // This balances the earlier PushParent, so the parent stack returns to the depth
                // it had when the method started. Remove both calls or neither, never only one.
                __xamlIlRootInstanceHint_0.PopParent();
                // The caller receives the pushed, bound brush itself.
                return __xamlIlParent_0_0;
            }
            /// <summary>
            /// Same sequence as the knot foreground factory, bound to "KnotNode.BorderColor". When
            /// editing any factory, keep the order push, set target, resolve, clear target, bind,
            /// pop.
            /// </summary>
            public static global::System.Object KnotNodeBorderBrush(global::System.IServiceProvider prov)
            {
                var __xamlIlRootInstanceHint_0 = CreateContext(prov);
                var __xamlIlParent_1_0 = new global::Avalonia.Media.SolidColorBrush();
                __xamlIlRootInstanceHint_0.PushParent(__xamlIlParent_1_0);
                var __xamlIlPropertyClone_0_1 = __xamlIlParent_1_0;
                var __xamlIlTargetProperty_0_0_0 = global::Avalonia.Media.SolidColorBrush.ColorProperty;
                var __xamlIlMarkupExtentionResult_0_2_0 = new global::Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension("KnotNode.BorderColor");
                var __xamlIlServiceProviderResult_0_2_0 = __xamlIlRootInstanceHint_0;
                __xamlIlRootInstanceHint_0.ProvideTargetProperty = global::Avalonia.Media.SolidColorBrush.ColorProperty;
                var __xamlIlResult_0_2_0 = __xamlIlMarkupExtentionResult_0_2_0.ProvideValue(__xamlIlServiceProviderResult_0_2_0);
                __xamlIlRootInstanceHint_0.ProvideTargetProperty = null;
                // The border colour is bound, not copied, so the knot border and knot foreground
                // can follow different resources independently.
                __xamlIlPropertyClone_0_1.Bind(__xamlIlTargetProperty_0_0_0, __xamlIlResult_0_2_0);
                __xamlIlRootInstanceHint_0.PopParent();
                return __xamlIlParent_1_0;
            }
            /// <summary>
            /// Brush for the "Connector.BackgroundColor" resource. The three Connector factories
            /// differ only in their key string and in the name of the local holding the brush.
            /// </summary>
            public static global::System.Object ConnectorBackgroundBrush(global::System.IServiceProvider prov)
            {
                var __xamlIlRootInstanceHint_0 = CreateContext(prov);
                var __xamlIlParent_2_0 = new global::Avalonia.Media.SolidColorBrush();
                __xamlIlRootInstanceHint_0.PushParent(__xamlIlParent_2_0);
                var __xamlIlPropertyClone_0_1 = __xamlIlParent_2_0;
                var __xamlIlTargetProperty_0_0_0 = global::Avalonia.Media.SolidColorBrush.ColorProperty;
                // To point this brush at another colour, change only this key. The target property
                // and the Bind call must still name ColorProperty.
                var __xamlIlMarkupExtentionResult_0_2_0 = new global::Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension("Connector.BackgroundColor");
                var __xamlIlServiceProviderResult_0_2_0 = __xamlIlRootInstanceHint_0;
                __xamlIlRootInstanceHint_0.ProvideTargetProperty = global::Avalonia.Media.SolidColorBrush.ColorProperty;
                var __xamlIlResult_0_2_0 = __xamlIlMarkupExtentionResult_0_2_0.ProvideValue(__xamlIlServiceProviderResult_0_2_0);
                __xamlIlRootInstanceHint_0.ProvideTargetProperty = null;
                __xamlIlPropertyClone_0_1.Bind(__xamlIlTargetProperty_0_0_0, __xamlIlResult_0_2_0);
                __xamlIlRootInstanceHint_0.PopParent();
                return __xamlIlParent_2_0;
            }
            /// <summary>
            /// Brush for the "Connector.ForegroundColor" resource, built with the same push,
            /// resolve, bind, pop sequence.
            /// </summary>
            public static global::System.Object ConnectorForegroundBrush(global::System.IServiceProvider prov)
            {
                var __xamlIlRootInstanceHint_0 = CreateContext(prov);
                var __xamlIlParent_3_0 = new global::Avalonia.Media.SolidColorBrush();
                __xamlIlRootInstanceHint_0.PushParent(__xamlIlParent_3_0);
                var __xamlIlPropertyClone_0_1 = __xamlIlParent_3_0;
                var __xamlIlTargetProperty_0_0_0 = global::Avalonia.Media.SolidColorBrush.ColorProperty;
                var __xamlIlMarkupExtentionResult_0_2_0 = new global::Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension("Connector.ForegroundColor");
                var __xamlIlServiceProviderResult_0_2_0 = __xamlIlRootInstanceHint_0;
                __xamlIlRootInstanceHint_0.ProvideTargetProperty = global::Avalonia.Media.SolidColorBrush.ColorProperty;
                var __xamlIlResult_0_2_0 = __xamlIlMarkupExtentionResult_0_2_0.ProvideValue(__xamlIlServiceProviderResult_0_2_0);
                __xamlIlRootInstanceHint_0.ProvideTargetProperty = null;
                __xamlIlPropertyClone_0_1.Bind(__xamlIlTargetProperty_0_0_0, __xamlIlResult_0_2_0);
                __xamlIlRootInstanceHint_0.PopParent();
                return __xamlIlParent_3_0;
            }
            /// <summary>
            /// Brush for the "Connector.BorderColor" resource. Like every factory here, it returns
            /// a brand-new brush on each call.
            /// </summary>
            public static global::System.Object ConnectorBorderBrush(global::System.IServiceProvider prov)
            {
                var __xamlIlRootInstanceHint_0 = CreateContext(prov);
                var __xamlIlParent_4_0 = new global::Avalonia.Media.SolidColorBrush();
                __xamlIlRootInstanceHint_0.PushParent(__xamlIlParent_4_0);
                var __xamlIlPropertyClone_0_1 = __xamlIlParent_4_0;
                var __xamlIlTargetProperty_0_0_0 = global::Avalonia.Media.SolidColorBrush.ColorProperty;
                var __xamlIlMarkupExtentionResult_0_2_0 = new global::Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension("Connector.BorderColor");
                var __xamlIlServiceProviderResult_0_2_0 = __xamlIlRootInstanceHint_0;
                // ProvideTargetProperty is set only for the duration of the one ProvideValue call
                // and is reset to null immediately after it.
                __xamlIlRootInstanceHint_0.ProvideTargetProperty = global::Avalonia.Media.SolidColorBrush.ColorProperty;
                var __xamlIlResult_0_2_0 = __xamlIlMarkupExtentionResult_0_2_0.ProvideValue(__xamlIlServiceProviderResult_0_2_0);
                __xamlIlRootInstanceHint_0.ProvideTargetProperty = null;
                __xamlIlPropertyClone_0_1.Bind(__xamlIlTargetProperty_0_0_0, __xamlIlResult_0_2_0);
                __xamlIlRootInstanceHint_0.PopParent();
                return __xamlIlParent_4_0;
            }
            /// <summary>
            /// Brush for the "NodeInput.BackgroundColor" resource, the first of three NodeInput
            /// factories that differ only in their key.
            /// </summary>
            public static global::System.Object NodeInputBackgroundBrush(global::System.IServiceProvider prov)
            {
                var __xamlIlRootInstanceHint_0 = CreateContext(prov);
                var __xamlIlParent_5_0 = new global::Avalonia.Media.SolidColorBrush();
                __xamlIlRootInstanceHint_0.PushParent(__xamlIlParent_5_0);
                var __xamlIlPropertyClone_0_1 = __xamlIlParent_5_0;
                var __xamlIlTargetProperty_0_0_0 = global::Avalonia.Media.SolidColorBrush.ColorProperty;
                var __xamlIlMarkupExtentionResult_0_2_0 = new global::Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension("NodeInput.BackgroundColor");
                var __xamlIlServiceProviderResult_0_2_0 = __xamlIlRootInstanceHint_0;
                __xamlIlRootInstanceHint_0.ProvideTargetProperty = global::Avalonia.Media.SolidColorBrush.ColorProperty;
                var __xamlIlResult_0_2_0 = __xamlIlMarkupExtentionResult_0_2_0.ProvideValue(__xamlIlServiceProviderResult_0_2_0);
                __xamlIlRootInstanceHint_0.ProvideTargetProperty = null;
                // Because of this binding, the input background updates when its resource changes,
                // without the factory being called again.
                __xamlIlPropertyClone_0_1.Bind(__xamlIlTargetProperty_0_0_0, __xamlIlResult_0_2_0);
                __xamlIlRootInstanceHint_0.PopParent();
                return __xamlIlParent_5_0;
            }
            /// <summary>
            /// Brush for the "NodeInput.ForegroundColor" resource.
            /// </summary>
            public static global::System.Object NodeInputForegroundBrush(global::System.IServiceProvider prov)
            {
                var __xamlIlRootInstanceHint_0 = CreateContext(prov);
                var __xamlIlParent_6_0 = new global::Avalonia.Media.SolidColorBrush();
                __xamlIlRootInstanceHint_0.PushParent(__xamlIlParent_6_0);
                var __xamlIlPropertyClone_0_1 = __xamlIlParent_6_0;
                var __xamlIlTargetProperty_0_0_0 = global::Avalonia.Media.SolidColorBrush.ColorProperty;
                var __xamlIlMarkupExtentionResult_0_2_0 = new global::Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension("NodeInput.ForegroundColor");
                var __xamlIlServiceProviderResult_0_2_0 = __xamlIlRootInstanceHint_0;
                __xamlIlRootInstanceHint_0.ProvideTargetProperty = global::Avalonia.Media.SolidColorBrush.ColorProperty;
                var __xamlIlResult_0_2_0 = __xamlIlMarkupExtentionResult_0_2_0.ProvideValue(__xamlIlServiceProviderResult_0_2_0);
                __xamlIlRootInstanceHint_0.ProvideTargetProperty = null;
                __xamlIlPropertyClone_0_1.Bind(__xamlIlTargetProperty_0_0_0, __xamlIlResult_0_2_0);
                __xamlIlRootInstanceHint_0.PopParent();
                return __xamlIlParent_6_0;
            }
            /// <summary>
            /// Brush for the "NodeInput.BorderColor" resource.
            /// </summary>
            public static global::System.Object NodeInputBorderBrush(global::System.IServiceProvider prov)
            {
                var __xamlIlRootInstanceHint_0 = CreateContext(prov);
                var __xamlIlParent_7_0 = new global::Avalonia.Media.SolidColorBrush();
                __xamlIlRootInstanceHint_0.PushParent(__xamlIlParent_7_0);
                var __xamlIlPropertyClone_0_1 = __xamlIlParent_7_0;
                var __xamlIlTargetProperty_0_0_0 = global::Avalonia.Media.SolidColorBrush.ColorProperty;
                var __xamlIlMarkupExtentionResult_0_2_0 = new global::Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension("NodeInput.BorderColor");
                var __xamlIlServiceProviderResult_0_2_0 = __xamlIlRootInstanceHint_0;
                __xamlIlRootInstanceHint_0.ProvideTargetProperty = global::Avalonia.Media.SolidColorBrush.ColorProperty;
                var __xamlIlResult_0_2_0 = __xamlIlMarkupExtentionResult_0_2_0.ProvideValue(__xamlIlServiceProviderResult_0_2_0);
                __xamlIlRootInstanceHint_0.ProvideTargetProperty = null;
                __xamlIlPropertyClone_0_1.Bind(__xamlIlTargetProperty_0_0_0, __xamlIlResult_0_2_0);
                // Popping here before returning keeps the context's parent stack balanced for
                // whatever the context is used for next.
                __xamlIlRootInstanceHint_0.PopParent();
                return __xamlIlParent_7_0;
            }
            /// <summary>
            /// Brush for the "NodeOutput.BackgroundColor" resource, the first of three NodeOutput
            /// factories that mirror the NodeInput ones but use their own keys.
            /// </summary>
            public static global::System.Object NodeOutputBackgroundBrush(global::System.IServiceProvider prov)
            {
                var __xamlIlRootInstanceHint_0 = CreateContext(prov);
                var __xamlIlParent_8_0 = new global::Avalonia.Media.SolidColorBrush();
                __xamlIlRootInstanceHint_0.PushParent(__xamlIlParent_8_0);
                var __xamlIlPropertyClone_0_1 = __xamlIlParent_8_0;
                var __xamlIlTargetProperty_0_0_0 = global::Avalonia.Media.SolidColorBrush.ColorProperty;
                var __xamlIlMarkupExtentionResult_0_2_0 = new global::Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension("NodeOutput.BackgroundColor");
                var __xamlIlServiceProviderResult_0_2_0 = __xamlIlRootInstanceHint_0;
                __xamlIlRootInstanceHint_0.ProvideTargetProperty = global::Avalonia.Media.SolidColorBrush.ColorProperty;
                var __xamlIlResult_0_2_0 = __xamlIlMarkupExtentionResult_0_2_0.ProvideValue(__xamlIlServiceProviderResult_0_2_0);
                __xamlIlRootInstanceHint_0.ProvideTargetProperty = null;
                __xamlIlPropertyClone_0_1.Bind(__xamlIlTargetProperty_0_0_0, __xamlIlResult_0_2_0);
                __xamlIlRootInstanceHint_0.PopParent();
                return __xamlIlParent_8_0;
            }
            /// <summary>
            /// Brush for the "NodeOutput.ForegroundColor" resource.
            /// </summary>
            public static global::System.Object NodeOutputForegroundBrush(global::System.IServiceProvider prov)
            {
                var __xamlIlRootInstanceHint_0 = CreateContext(prov);
                var __xamlIlParent_9_0 = new global::Avalonia.Media.SolidColorBrush();
                __xamlIlRootInstanceHint_0.PushParent(__xamlIlParent_9_0);
                var __xamlIlPropertyClone_0_1 = __xamlIlParent_9_0;
                var __xamlIlTargetProperty_0_0_0 = global::Avalonia.Media.SolidColorBrush.ColorProperty;
                var __xamlIlMarkupExtentionResult_0_2_0 = new global::Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension("NodeOutput.ForegroundColor");
                var __xamlIlServiceProviderResult_0_2_0 = __xamlIlRootInstanceHint_0;
                __xamlIlRootInstanceHint_0.ProvideTargetProperty = global::Avalonia.Media.SolidColorBrush.ColorProperty;
                var __xamlIlResult_0_2_0 = __xamlIlMarkupExtentionResult_0_2_0.ProvideValue(__xamlIlServiceProviderResult_0_2_0);
                __xamlIlRootInstanceHint_0.ProvideTargetProperty = null;
                __xamlIlPropertyClone_0_1.Bind(__xamlIlTargetProperty_0_0_0, __xamlIlResult_0_2_0);
                __xamlIlRootInstanceHint_0.PopParent();
                return __xamlIlParent_9_0;
            }
            /// <summary>
            /// Brush for the "NodeOutput.BorderColor" resource.
            /// </summary>
            public static global::System.Object NodeOutputBorderBrush(global::System.IServiceProvider prov)
            {
                var __xamlIlRootInstanceHint_0 = CreateContext(prov);
                var __xamlIlParent_10_0 = new global::Avalonia.Media.SolidColorBrush();
                __xamlIlRootInstanceHint_0.PushParent(__xamlIlParent_10_0);
                var __xamlIlPropertyClone_0_1 = __xamlIlParent_10_0;
                var __xamlIlTargetProperty_0_0_0 = global::Avalonia.Media.SolidColorBrush.ColorProperty;
                var __xamlIlMarkupExtentionResult_0_2_0 = new global::Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension("NodeOutput.BorderColor");
                var __xamlIlServiceProviderResult_0_2_0 = __xamlIlRootInstanceHint_0;
                __xamlIlRootInstanceHint_0.ProvideTargetProperty = global::Avalonia.Media.SolidColorBrush.ColorProperty;
                var __xamlIlResult_0_2_0 = __xamlIlMarkupExtentionResult_0_2_0.ProvideValue(__xamlIlServiceProviderResult_0_2_0);
                __xamlIlRootInstanceHint_0.ProvideTargetProperty = null;
                __xamlIlPropertyClone_0_1.Bind(__xamlIlTargetProperty_0_0_0, __xamlIlResult_0_2_0);
                __xamlIlRootInstanceHint_0.PopParent();
                return __xamlIlParent_10_0;
            }
            /// <summary>
            /// Stroke brush for the "Connection.StrokeColor" resource. Each connection style below
            /// has its own stroke factory and key, so their colours can differ.
            /// </summary>
            public static global::System.Object ConnectionStrokeBrush(global::System.IServiceProvider prov)
            {
                var __xamlIlRootInstanceHint_0 = CreateContext(prov);
                var __xamlIlParent_11_0 = new global::Avalonia.Media.SolidColorBrush();
                __xamlIlRootInstanceHint_0.PushParent(__xamlIlParent_11_0);
                var __xamlIlPropertyClone_0_1 = __xamlIlParent_11_0;
                var __xamlIlTargetProperty_0_0_0 = global::Avalonia.Media.SolidColorBrush.ColorProperty;
                // No Opacity is set on this brush, so the stroke's transparency comes entirely
                // from the alpha channel of the resolved colour.
                var __xamlIlMarkupExtentionResult_0_2_0 = new global::Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension("Connection.StrokeColor");
                var __xamlIlServiceProviderResult_0_2_0 = __xamlIlRootInstanceHint_0;
                __xamlIlRootInstanceHint_0.ProvideTargetProperty = global::Avalonia.Media.SolidColorBrush.ColorProperty;
                var __xamlIlResult_0_2_0 = __xamlIlMarkupExtentionResult_0_2_0.ProvideValue(__xamlIlServiceProviderResult_0_2_0);
                __xamlIlRootInstanceHint_0.ProvideTargetProperty = null;
                __xamlIlPropertyClone_0_1.Bind(__xamlIlTargetProperty_0_0_0, __xamlIlResult_0_2_0);
                __xamlIlRootInstanceHint_0.PopParent();
                return __xamlIlParent_11_0;
            }
            /// <summary>
            /// Stroke brush for the "LineConnection.StrokeColor" resource. It is separate from the
            /// general connection stroke, so the two can be themed apart.
            /// </summary>
            public static global::System.Object LineConnectionStrokeBrush(global::System.IServiceProvider prov)
            {
                var __xamlIlRootInstanceHint_0 = CreateContext(prov);
                var __xamlIlParent_12_0 = new global::Avalonia.Media.SolidColorBrush();
                __xamlIlRootInstanceHint_0.PushParent(__xamlIlParent_12_0);
                var __xamlIlPropertyClone_0_1 = __xamlIlParent_12_0;
                var __xamlIlTargetProperty_0_0_0 = global::Avalonia.Media.SolidColorBrush.ColorProperty;
                var __xamlIlMarkupExtentionResult_0_2_0 = new global::Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension("LineConnection.StrokeColor");
                var __xamlIlServiceProviderResult_0_2_0 = __xamlIlRootInstanceHint_0;
                __xamlIlRootInstanceHint_0.ProvideTargetProperty = global::Avalonia.Media.SolidColorBrush.ColorProperty;
                var __xamlIlResult_0_2_0 = __xamlIlMarkupExtentionResult_0_2_0.ProvideValue(__xamlIlServiceProviderResult_0_2_0);
                __xamlIlRootInstanceHint_0.ProvideTargetProperty = null;
                __xamlIlPropertyClone_0_1.Bind(__xamlIlTargetProperty_0_0_0, __xamlIlResult_0_2_0);
                __xamlIlRootInstanceHint_0.PopParent();
                return __xamlIlParent_12_0;
            }
            /// <summary>
            /// Stroke brush for the "CircuitConnection.StrokeColor" resource.
            /// </summary>
            public static global::System.Object CircuitConnectionStrokeBrush(global::System.IServiceProvider prov)
            {
                var __xamlIlRootInstanceHint_0 = CreateContext(prov);
                var __xamlIlParent_13_0 = new global::Avalonia.Media.SolidColorBrush();
                __xamlIlRootInstanceHint_0.PushParent(__xamlIlParent_13_0);
                var __xamlIlPropertyClone_0_1 = __xamlIlParent_13_0;
                var __xamlIlTargetProperty_0_0_0 = global::Avalonia.Media.SolidColorBrush.ColorProperty;
                var __xamlIlMarkupExtentionResult_0_2_0 = new global::Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension("CircuitConnection.StrokeColor");
                var __xamlIlServiceProviderResult_0_2_0 = __xamlIlRootInstanceHint_0;
                __xamlIlRootInstanceHint_0.ProvideTargetProperty = global::Avalonia.Media.SolidColorBrush.ColorProperty;
                var __xamlIlResult_0_2_0 = __xamlIlMarkupExtentionResult_0_2_0.ProvideValue(__xamlIlServiceProviderResult_0_2_0);
                __xamlIlRootInstanceHint_0.ProvideTargetProperty = null;
                __xamlIlPropertyClone_0_1.Bind(__xamlIlTargetProperty_0_0_0, __xamlIlResult_0_2_0);
                __xamlIlRootInstanceHint_0.PopParent();
                return __xamlIlParent_13_0;
            }
            /// <summary>
            /// Stroke brush for the "StepConnection.StrokeColor" resource.
            /// </summary>
            public static global::System.Object StepConnectionStrokeBrush(global::System.IServiceProvider prov)
            {
                var __xamlIlRootInstanceHint_0 = CreateContext(prov);
                var __xamlIlParent_14_0 = new global::Avalonia.Media.SolidColorBrush();
                __xamlIlRootInstanceHint_0.PushParent(__xamlIlParent_14_0);
                var __xamlIlPropertyClone_0_1 = __xamlIlParent_14_0;
                var __xamlIlTargetProperty_0_0_0 = global::Avalonia.Media.SolidColorBrush.ColorProperty;
                var __xamlIlMarkupExtentionResult_0_2_0 = new global::Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension("StepConnection.StrokeColor");
                var __xamlIlServiceProviderResult_0_2_0 = __xamlIlRootInstanceHint_0;
                __xamlIlRootInstanceHint_0.ProvideTargetProperty = global::Avalonia.Media.SolidColorBrush.ColorProperty;
                var __xamlIlResult_0_2_0 = __xamlIlMarkupExtentionResult_0_2_0.ProvideValue(__xamlIlServiceProviderResult_0_2_0);
                __xamlIlRootInstanceHint_0.ProvideTargetProperty = null;
                __xamlIlPropertyClone_0_1.Bind(__xamlIlTargetProperty_0_0_0, __xamlIlResult_0_2_0);
                __xamlIlRootInstanceHint_0.PopParent();
                return __xamlIlParent_14_0;
            }
            /// <summary>
            /// Stroke brush for the "PendingConnection.StrokeColor" resource. The four
            /// PendingConnection factories differ only in their key.
            /// </summary>
            public static global::System.Object PendingConnectionStrokeBrush(global::System.IServiceProvider prov)
            {
                var __xamlIlRootInstanceHint_0 = CreateContext(prov);
                var __xamlIlParent_15_0 = new global::Avalonia.Media.SolidColorBrush();
                __xamlIlRootInstanceHint_0.PushParent(__xamlIlParent_15_0);
                var __xamlIlPropertyClone_0_1 = __xamlIlParent_15_0;
                var __xamlIlTargetProperty_0_0_0 = global::Avalonia.Media.SolidColorBrush.ColorProperty;
                var __xamlIlMarkupExtentionResult_0_2_0 = new global::Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension("PendingConnection.StrokeColor");
                var __xamlIlServiceProviderResult_0_2_0 = __xamlIlRootInstanceHint_0;
                __xamlIlRootInstanceHint_0.ProvideTargetProperty = global::Avalonia.Media.SolidColorBrush.ColorProperty;
                var __xamlIlResult_0_2_0 = __xamlIlMarkupExtentionResult_0_2_0.ProvideValue(__xamlIlServiceProviderResult_0_2_0);
                __xamlIlRootInstanceHint_0.ProvideTargetProperty = null;
                __xamlIlPropertyClone_0_1.Bind(__xamlIlTargetProperty_0_0_0, __xamlIlResult_0_2_0);
                __xamlIlRootInstanceHint_0.PopParent();
                return __xamlIlParent_15_0;
            }
            /// <summary>
            /// Border brush for the "PendingConnection.BorderColor" resource.
            /// </summary>
            public static global::System.Object PendingConnectionBorderBrush(global::System.IServiceProvider prov)
            {
                var __xamlIlRootInstanceHint_0 = CreateContext(prov);
                var __xamlIlParent_16_0 = new global::Avalonia.Media.SolidColorBrush();
                __xamlIlRootInstanceHint_0.PushParent(__xamlIlParent_16_0);
                var __xamlIlPropertyClone_0_1 = __xamlIlParent_16_0;
                var __xamlIlTargetProperty_0_0_0 = global::Avalonia.Media.SolidColorBrush.ColorProperty;
                var __xamlIlMarkupExtentionResult_0_2_0 = new global::Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension("PendingConnection.BorderColor");
                var __xamlIlServiceProviderResult_0_2_0 = __xamlIlRootInstanceHint_0;
                __xamlIlRootInstanceHint_0.ProvideTargetProperty = global::Avalonia.Media.SolidColorBrush.ColorProperty;
                var __xamlIlResult_0_2_0 = __xamlIlMarkupExtentionResult_0_2_0.ProvideValue(__xamlIlServiceProviderResult_0_2_0);
                __xamlIlRootInstanceHint_0.ProvideTargetProperty = null;
                __xamlIlPropertyClone_0_1.Bind(__xamlIlTargetProperty_0_0_0, __xamlIlResult_0_2_0);
                __xamlIlRootInstanceHint_0.PopParent();
                return __xamlIlParent_16_0;
            }
            /// <summary>
            /// Foreground brush for the "PendingConnection.ForegroundColor" resource.
            /// </summary>
            public static global::System.Object PendingConnectionForegroundBrush(global::System.IServiceProvider prov)
            {
                var __xamlIlRootInstanceHint_0 = CreateContext(prov);
                var __xamlIlParent_17_0 = new global::Avalonia.Media.SolidColorBrush();
                __xamlIlRootInstanceHint_0.PushParent(__xamlIlParent_17_0);
                var __xamlIlPropertyClone_0_1 = __xamlIlParent_17_0;
                var __xamlIlTargetProperty_0_0_0 = global::Avalonia.Media.SolidColorBrush.ColorProperty;
                var __xamlIlMarkupExtentionResult_0_2_0 = new global::Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension("PendingConnection.ForegroundColor");
                var __xamlIlServiceProviderResult_0_2_0 = __xamlIlRootInstanceHint_0;
                __xamlIlRootInstanceHint_0.ProvideTargetProperty = global::Avalonia.Media.SolidColorBrush.ColorProperty;
                var __xamlIlResult_0_2_0 = __xamlIlMarkupExtentionResult_0_2_0.ProvideValue(__xamlIlServiceProviderResult_0_2_0);
                __xamlIlRootInstanceHint_0.ProvideTargetProperty = null;
                __xamlIlPropertyClone_0_1.Bind(__xamlIlTargetProperty_0_0_0, __xamlIlResult_0_2_0);
                __xamlIlRootInstanceHint_0.PopParent();
                return __xamlIlParent_17_0;
            }
            /// <summary>
            /// Background brush for the "PendingConnection.BackgroundColor" resource.
            /// </summary>
            public static global::System.Object PendingConnectionBackgroundBrush(global::System.IServiceProvider prov)
            {
                var __xamlIlRootInstanceHint_0 = CreateContext(prov);
                var __xamlIlParent_18_0 = new global::Avalonia.Media.SolidColorBrush();
                __xamlIlRootInstanceHint_0.PushParent(__xamlIlParent_18_0);
                var __xamlIlPropertyClone_0_1 = __xamlIlParent_18_0;
                var __xamlIlTargetProperty_0_0_0 = global::Avalonia.Media.SolidColorBrush.ColorProperty;
                var __xamlIlMarkupExtentionResult_0_2_0 = new global::Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension("PendingConnection.BackgroundColor");
                var __xamlIlServiceProviderResult_0_2_0 = __xamlIlRootInstanceHint_0;
                __xamlIlRootInstanceHint_0.ProvideTargetProperty = global::Avalonia.Media.SolidColorBrush.ColorProperty;
                var __xamlIlResult_0_2_0 = __xamlIlMarkupExtentionResult_0_2_0.ProvideValue(__xamlIlServiceProviderResult_0_2_0);
                __xamlIlRootInstanceHint_0.ProvideTargetProperty = null;
                __xamlIlPropertyClone_0_1.Bind(__xamlIlTargetProperty_0_0_0, __xamlIlResult_0_2_0);
                __xamlIlRootInstanceHint_0.PopParent();
                return __xamlIlParent_18_0;
            }
            /// <summary>
            /// Brush bound to "Minimap.BackgroundColor" that is also drawn at 0.7 opacity. It is
            /// the first of three factories that add a fixed Opacity to the usual binding sequence.
            /// </summary>
            public static global::System.Object MinimapBackgroundBrush(global::System.IServiceProvider prov)
            {
                var __xamlIlRootInstanceHint_0 = CreateContext(prov);
                // The brush passes through two further locals, but all three names refer to this
                // one object. The value returned at the end is therefore the brush that was bound
                // and given its opacity.
                var __dummy_as_propertyclone_0_0_0_0 = new global::Avalonia.Media.SolidColorBrush();
                __xamlIlRootInstanceHint_0.PushParent(__dummy_as_propertyclone_0_0_0_0);
                var __xamlIlParent_18_1 = __dummy_as_propertyclone_0_0_0_0;
                var __xamlIlPropertyClone_0_1 = __xamlIlParent_18_1;
                var __xamlIlTargetProperty_0_0_0 = global::Avalonia.Media.SolidColorBrush.ColorProperty;
                var __xamlIlMarkupExtentionResult_0_2_0 = new global::Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension("Minimap.BackgroundColor");
                var __xamlIlServiceProviderResult_0_2_0 = __xamlIlRootInstanceHint_0;
                __xamlIlRootInstanceHint_0.ProvideTargetProperty = global::Avalonia.Media.SolidColorBrush.ColorProperty;
                var __xamlIlResult_0_2_0 = __xamlIlMarkupExtentionResult_0_2_0.ProvideValue(__xamlIlServiceProviderResult_0_2_0);
                __xamlIlRootInstanceHint_0.ProvideTargetProperty = null;
                // The binding supplies only the Color. The opacity set next is a separate property
                // and does not come from the resource.
                __xamlIlPropertyClone_0_1.Bind(__xamlIlTargetProperty_0_0_0, __xamlIlResult_0_2_0);
                // Opacity multiplies the colour's own alpha. A fully opaque resource colour (alpha
                // 255) therefore renders at about 255 × 0.7 ≈ 179. Because this is a fixed value
                // set after Bind, a later change to the resource replaces the colour but keeps the
                // 0.7.
                __xamlIlPropertyClone_0_1.Opacity = 0.7;
                __xamlIlRootInstanceHint_0.PopParent();
                // This is the same object that was pushed, bound and given its opacity; the
                // aliases did not copy it.
                return __dummy_as_propertyclone_0_0_0_0;
            }
            /// <summary>
            /// Stroke brush for the "Minimap.ViewportStrokeColor" resource. Unlike the minimap
            /// background brushes, it sets no Opacity, so it uses the colour's alpha unchanged.
            /// </summary>
            public static global::System.Object MinimapViewportStrokeBrush(global::System.IServiceProvider prov)
            {
                var __xamlIlRootInstanceHint_0 = CreateContext(prov);
                var __xamlIlParent_19_0 = new global::Avalonia.Media.SolidColorBrush();
                __xamlIlRootInstanceHint_0.PushParent(__xamlIlParent_19_0);
                var __xamlIlPropertyClone_0_1 = __xamlIlParent_19_0;
                var __xamlIlTargetProperty_0_0_0 = global::Avalonia.Media.SolidColorBrush.ColorProperty;
                var __xamlIlMarkupExtentionResult_0_2_0 = new global::Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension("Minimap.ViewportStrokeColor");
                var __xamlIlServiceProviderResult_0_2_0 = __xamlIlRootInstanceHint_0;
                __xamlIlRootInstanceHint_0.ProvideTargetProperty = global::Avalonia.Media.SolidColorBrush.ColorProperty;
                var __xamlIlResult_0_2_0 = __xamlIlMarkupExtentionResult_0_2_0.ProvideValue(__xamlIlServiceProviderResult_0_2_0);
                __xamlIlRootInstanceHint_0.ProvideTargetProperty = null;
                __xamlIlPropertyClone_0_1.Bind(__xamlIlTargetProperty_0_0_0, __xamlIlResult_0_2_0);
                __xamlIlRootInstanceHint_0.PopParent();
                return __xamlIlParent_19_0;
            }
            /// <summary>
            /// Brush bound to "Minimap.ViewportBackgroundColor" at a fixed opacity of 0.2, so the
            /// viewport fill stays faint over the minimap content.
            /// </summary>
            public static global::System.Object MinimapViewportBackgroundBrush(global::System.IServiceProvider prov)
            {
                var __xamlIlRootInstanceHint_0 = CreateContext(prov);
                var __dummy_as_propertyclone_0_0_1_0 = new global::Avalonia.Media.SolidColorBrush();
                __xamlIlRootInstanceHint_0.PushParent(__dummy_as_propertyclone_0_0_1_0);
                var __xamlIlParent_19_1 = __dummy_as_propertyclone_0_0_1_0;
                var __xamlIlPropertyClone_0_1 = __xamlIlParent_19_1;
                var __xamlIlTargetProperty_0_0_0 = global::Avalonia.Media.SolidColorBrush.ColorProperty;
                var __xamlIlMarkupExtentionResult_0_2_0 = new global::Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension("Minimap.ViewportBackgroundColor");
                var __xamlIlServiceProviderResult_0_2_0 = __xamlIlRootInstanceHint_0;
                __xamlIlRootInstanceHint_0.ProvideTargetProperty = global::Avalonia.Media.SolidColorBrush.ColorProperty;
                var __xamlIlResult_0_2_0 = __xamlIlMarkupExtentionResult_0_2_0.ProvideValue(__xamlIlServiceProviderResult_0_2_0);
                __xamlIlRootInstanceHint_0.ProvideTargetProperty = null;
                __xamlIlPropertyClone_0_1.Bind(__xamlIlTargetProperty_0_0_0, __xamlIlResult_0_2_0);
                // Worked example: an opaque resource colour becomes about 255 × 0.2 = 51 in
                // effective alpha. A colour that already has alpha 128 ends up near 128 × 0.2 ≈
                // 26.
                __xamlIlPropertyClone_0_1.Opacity = 0.2;
                __xamlIlRootInstanceHint_0.PopParent();
                return __dummy_as_propertyclone_0_0_1_0;
            }
            /// <summary>
            /// Brush bound to "MinimapItem.BackgroundColor" at a fixed opacity of 0.8, the highest
            /// of the three minimap opacities.
            /// </summary>
            public static global::System.Object MinimapItemBackgroundBrush(global::System.IServiceProvider prov)
            {
                var __xamlIlRootInstanceHint_0 = CreateContext(prov);
                var __dummy_as_propertyclone_0_0_2_0 = new global::Avalonia.Media.SolidColorBrush();
                __xamlIlRootInstanceHint_0.PushParent(__dummy_as_propertyclone_0_0_2_0);
                var __xamlIlParent_19_2 = __dummy_as_propertyclone_0_0_2_0;
                var __xamlIlPropertyClone_0_1 = __xamlIlParent_19_2;
                var __xamlIlTargetProperty_0_0_0 = global::Avalonia.Media.SolidColorBrush.ColorProperty;
                var __xamlIlMarkupExtentionResult_0_2_0 = new global::Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension("MinimapItem.BackgroundColor");
                var __xamlIlServiceProviderResult_0_2_0 = __xamlIlRootInstanceHint_0;
                __xamlIlRootInstanceHint_0.ProvideTargetProperty = global::Avalonia.Media.SolidColorBrush.ColorProperty;
                var __xamlIlResult_0_2_0 = __xamlIlMarkupExtentionResult_0_2_0.ProvideValue(__xamlIlServiceProviderResult_0_2_0);
                __xamlIlRootInstanceHint_0.ProvideTargetProperty = null;
                __xamlIlPropertyClone_0_1.Bind(__xamlIlTargetProperty_0_0_0, __xamlIlResult_0_2_0);
                // With an opaque resource colour this gives an effective alpha of about 255 × 0.8
                // = 204. The value is set after Bind, so a theme change does not reset it.
                __xamlIlPropertyClone_0_1.Opacity = 0.8;
                __xamlIlRootInstanceHint_0.PopParent();
                return __dummy_as_propertyclone_0_0_2_0;
            }
        }

        internal partial class ControlsDocumentSource : global::Avalonia.Markup.Xaml.XamlIl.Runtime.IAvaloniaXamlIlXmlNamespaceInfoProvider
        {
           /// <summary>
           /// One shared instance for the class. The field is static, public and not readonly, so
           /// any code can read it and any code can replace it.
           /// </summary>
           public static global::Avalonia.Markup.Xaml.XamlIl.Runtime.IAvaloniaXamlIlXmlNamespaceInfoProvider Singleton = new ControlsDocumentSource();
           /// <summary>
           /// Keyed by an XML namespace string, where each entry holds a read-only list of CLR
           /// namespace and assembly pairs built with CreateNamespaceInfo.
           /// </summary>
           private global::System.Collections.Generic.IReadOnlyDictionary<string, global::System.Collections.Generic.IReadOnlyList<global::Avalonia.Markup.Xaml.XamlIl.Runtime.AvaloniaXamlIlXmlNamespaceInfo>> _xmlNamespaces;
           /// <summary>
           /// Packs one CLR namespace and assembly name into a new info object. It stores both
           /// strings exactly as given, without checking them, so null or empty arguments are kept
           /// as they are.
           /// </summary>
           private static global::Avalonia.Markup.Xaml.XamlIl.Runtime.AvaloniaXamlIlXmlNamespaceInfo CreateNamespaceInfo(string clrNamespace, string clrAssemblyName)
           {
               // A new object is created on each call, so entries built from the same pair of
               // strings are still separate instances.
               var i = new global::Avalonia.Markup.Xaml.XamlIl.Runtime.AvaloniaXamlIlXmlNamespaceInfo();
               i.ClrNamespace = clrNamespace;
               i.ClrAssemblyName = clrAssemblyName;
               return i;
           }
       }
    }
}
