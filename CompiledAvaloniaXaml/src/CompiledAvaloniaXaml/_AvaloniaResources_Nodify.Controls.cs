/*
 * Builds two Avalonia resource dictionaries for the Nodify controls, one tied to the Controls.xaml
 * resource path and one to Styles/Controls.xaml. Each Populate method creates a XAML runtime
 * context with the caller's service provider and makes the target dictionary both its root and its
 * current parent. It then registers entries keyed by control Type or by string, each backed by a
 * static builder that runs only when the resource is first requested. The Create methods allocate
 * an empty dictionary and hand it to the matching Populate method, so callers can either fill an
 * existing dictionary or get a new one.
 */
using System;
using System.Runtime.CompilerServices;
using System.Collections.Concurrent;
using global::Avalonia;
using global::Avalonia.Metadata;
using global::Avalonia.Platform;
using global::Avalonia.Markup.Xaml;
using global::Avalonia.Markup.Xaml.MarkupExtensions;
using global::Avalonia.Markup.Xaml.XamlIl.Runtime;
using global::Avalonia.Controls;
using global::Avalonia.Controls.Primitives;
using global::Avalonia.Styling;
using global::Nodify;

namespace CompiledAvaloniaXaml
{
    public partial class NodifyEditorTemplates
    {
        /// <summary>
        /// Fills rootInstance with 43 deferred entries and adds nothing else. The caller's provider
        /// is stored in the context, and that context is captured by every factory below. Deferred
        /// builders therefore resolve services and relative resources through this same context
        /// later, after this method has returned.
        /// </summary>
        public static unsafe void PopulateStylesDictionary(IServiceProvider prov, global::Avalonia.Controls.ResourceDictionary rootInstance)
        {
            // The document source singleton and the base URI go into the context, and the URI is
            // what relative resource references in the builders are resolved against. Changing the
            // path changes where those references point.
            var context = new XamlIlContext.Context<global::Avalonia.Controls.ResourceDictionary>(prov, new object[] { StylesDocumentSource.Singleton }, "avares://Nodify/Themes/Styles/Controls.xaml");
            // Root and intermediate root are the same object because the dictionary is itself the
            // document root, with no separate object in between.
            context.RootObject = rootInstance;
            context.IntermediateRoot = rootInstance;
            global::Avalonia.Controls.ResourceDictionary dictionary = rootInstance;
            // The dictionary becomes the current parent for the whole registration phase, and
            // PopParent below must balance this push.
            context.PushParent(dictionary);
            // Reserves room for exactly the entries added below, so adding them does not regrow
            // the storage. For example, a dictionary that already holds 5 entries reserves 48. If
            // entries are added or removed, this count should change with them.
            if (dictionary != null)
                dictionary.EnsureCapacity(dictionary.Count + 43);
            // Each entry works the same way. The address of a static builder is taken as a
            // function pointer with signature (IServiceProvider) -> object, converted to nint, and
            // wrapped with the context by the V3 factory. Only the wrapper is stored, and the
            // builder runs when the key is first looked up. A builder whose signature does not
            // match fails to compile, and taking the address is why the method is unsafe.
            dictionary.AddDeferred(typeof(global::Nodify.GroupingNode), XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<object>((nint)(delegate*<IServiceProvider, object>)&EditorTemplateBuilder.BuildGroupingNodeStyle, context));
            dictionary.AddDeferred(typeof(global::Nodify.StateNode), XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<object>((nint)(delegate*<IServiceProvider, object>)&EditorTemplateBuilder.BuildStateNodeStyle, context));
            dictionary.AddDeferred(typeof(global::Nodify.Connector), XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<object>((nint)(delegate*<IServiceProvider, object>)&EditorTemplateBuilder.BuildConnectorStyle, context));
            dictionary.AddDeferred(typeof(global::Nodify.PendingConnection), XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<object>((nint)(delegate*<IServiceProvider, object>)&EditorTemplateBuilder.BuildPendingConnectionStyle, context));
            dictionary.AddDeferred(typeof(global::Nodify.CuttingLine), XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<object>((nint)(delegate*<IServiceProvider, object>)&EditorTemplateBuilder.BuildCuttingLineStyle, context));
            dictionary.AddDeferred(typeof(global::Nodify.DecoratorContainer), XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<object>((nint)(delegate*<IServiceProvider, object>)&EditorTemplateBuilder.BuildDecoratorContainerStyle, context));
            // String keys such as this one are found only by an exact lookup on the same string,
            // unlike the Type keys above, which are found by the control type.
            dictionary.AddDeferred("DefaultInputConnectorTemplate", XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<object>((nint)(delegate*<IServiceProvider, object>)&EditorTemplateBuilder.BuildDefaultInputConnectorTemplate, context));
            dictionary.AddDeferred("DefaultOutputConnectorTemplate", XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<object>((nint)(delegate*<IServiceProvider, object>)&EditorTemplateBuilder.BuildDefaultOutputConnectorTemplate, context));
            dictionary.AddDeferred("DefaultHeaderContainerStyle", XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<object>((nint)(delegate*<IServiceProvider, object>)&EditorTemplateBuilder.BuildDefaultHeaderContainerStyle, context));
            dictionary.AddDeferred("DefaultFooterContainerStyle", XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<object>((nint)(delegate*<IServiceProvider, object>)&EditorTemplateBuilder.BuildDefaultFooterContainerStyle, context));
            // Type and string keys are interleaved, and each key appears once in this method.
            // Lookup is by key, so the order of registration does not decide which entry a lookup
            // returns.
            dictionary.AddDeferred(typeof(global::Nodify.Node), XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<object>((nint)(delegate*<IServiceProvider, object>)&EditorTemplateBuilder.BuildNodeTheme, context));
            dictionary.AddDeferred("DefaultConnectorTemplate", XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<object>((nint)(delegate*<IServiceProvider, object>)&EditorTemplateBuilder.BuildDefaultConnectorTemplate, context));
            dictionary.AddDeferred(typeof(global::Nodify.KnotNode), XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<object>((nint)(delegate*<IServiceProvider, object>)&EditorTemplateBuilder.BuildKnotNodeStyle, context));
            dictionary.AddDeferred("InputConnectorThumbTemplate", XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<object>((nint)(delegate*<IServiceProvider, object>)&EditorTemplateBuilder.BuildInputConnectorThumbTemplate, context));
            dictionary.AddDeferred("InputFadeOpacityMask", XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<object>((nint)(delegate*<IServiceProvider, object>)&EditorTemplateBuilder.BuildInputFadeOpacityMask, context));
            dictionary.AddDeferred("FadeOpacityMaskVertical", XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<object>((nint)(delegate*<IServiceProvider, object>)&EditorTemplateBuilder.BuildFadeOpacityMaskVertical, context));
            dictionary.AddDeferred(typeof(global::Nodify.NodeInput), XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<object>((nint)(delegate*<IServiceProvider, object>)&EditorTemplateBuilder.BuildNodeInputStyle, context));
            dictionary.AddDeferred("OutputConnectorThumbTemplate", XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<object>((nint)(delegate*<IServiceProvider, object>)&EditorTemplateBuilder.BuildOutputConnectorThumbTemplate, context));
            dictionary.AddDeferred("OutputFadeOpacityMask", XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<object>((nint)(delegate*<IServiceProvider, object>)&EditorTemplateBuilder.BuildOutputFadeOpacityMask, context));
            dictionary.AddDeferred("FadeOpacityMaskVerticalNodeOutput", XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<object>((nint)(delegate*<IServiceProvider, object>)&EditorTemplateBuilder.BuildFadeOpacityMaskVerticalNodeOutput, context));
            dictionary.AddDeferred(typeof(global::Nodify.NodeOutput), XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<object>((nint)(delegate*<IServiceProvider, object>)&EditorTemplateBuilder.BuildNodeOutputStyle, context));
            dictionary.AddDeferred(typeof(global::Nodify.BaseConnection), XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<object>((nint)(delegate*<IServiceProvider, object>)&EditorTemplateBuilder.BuildBaseConnectionStyle, context));
            dictionary.AddDeferred(typeof(global::Nodify.Connection), XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<object>((nint)(delegate*<IServiceProvider, object>)&EditorTemplateBuilder.BuildConnectionStyle, context));
            dictionary.AddDeferred(typeof(global::Nodify.LineConnection), XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<object>((nint)(delegate*<IServiceProvider, object>)&EditorTemplateBuilder.BuildLineConnectionStyle, context));
            dictionary.AddDeferred(typeof(global::Nodify.CircuitConnection), XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<object>((nint)(delegate*<IServiceProvider, object>)&EditorTemplateBuilder.BuildCircuitConnectionStyle, context));
            dictionary.AddDeferred(typeof(global::Nodify.StepConnection), XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<object>((nint)(delegate*<IServiceProvider, object>)&EditorTemplateBuilder.BuildStepConnectionStyle, context));
            // The dots in the key belong to the string itself. This entry is looked up as the
            // literal text "ItemContainer.HighlightColor" and is not a property path.
            dictionary.AddDeferred("ItemContainer.HighlightColor", XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<object>((nint)(delegate*<IServiceProvider, object>)&EditorTemplateBuilder.BuildHighlightColor, context));
            dictionary.AddDeferred("ItemContainer.HighlightBrush", XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<object>((nint)(delegate*<IServiceProvider, object>)&EditorTemplateBuilder.BuildHighlightBrush, context));
            dictionary.AddDeferred(typeof(global::Nodify.ItemContainer), XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<object>((nint)(delegate*<IServiceProvider, object>)&EditorTemplateBuilder.BuildItemContainerStyle, context));
            // Converters are registered as deferred entries like every other entry, so each
            // converter instance is created on first lookup rather than while the dictionary is
            // being filled.
            dictionary.AddDeferred("UnscaleTransformConverter", XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<object>((nint)(delegate*<IServiceProvider, object>)&EditorTemplateBuilder.BuildUnscaleTransformConverter, context));
            dictionary.AddDeferred("ScaleDoubleConverter", XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<object>((nint)(delegate*<IServiceProvider, object>)&EditorTemplateBuilder.BuildScaleDoubleConverter, context));
            dictionary.AddDeferred("ScalePointConverter", XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<object>((nint)(delegate*<IServiceProvider, object>)&EditorTemplateBuilder.BuildScalePointConverter, context));
            dictionary.AddDeferred("ConnectionTemplate", XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<object>((nint)(delegate*<IServiceProvider, object>)&EditorTemplateBuilder.BuildConnectionTemplate, context));
            dictionary.AddDeferred("PendingConnectionTemplate", XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<object>((nint)(delegate*<IServiceProvider, object>)&EditorTemplateBuilder.BuildPendingConnectionTemplate, context));
            dictionary.AddDeferred("SelectionRectangleStyle", XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<object>((nint)(delegate*<IServiceProvider, object>)&EditorTemplateBuilder.BuildSelectionRectangleStyle, context));
            dictionary.AddDeferred("PushedAreaStyle", XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<object>((nint)(delegate*<IServiceProvider, object>)&EditorTemplateBuilder.BuildPushedAreaStyle, context));
            // The NodifyEditor Type key is registered after the string-keyed
            // SelectionRectangleStyle and PushedAreaStyle entries. Each of them stays deferred
            // until its own lookup, so this order does not change what a lookup returns.
            dictionary.AddDeferred(typeof(global::Nodify.NodifyEditor), XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<object>((nint)(delegate*<IServiceProvider, object>)&EditorTemplateBuilder.BuildNodifyEditorStyle, context));
            dictionary.AddDeferred("SubtractConverter", XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<object>((nint)(delegate*<IServiceProvider, object>)&EditorTemplateBuilder.BuildSubtractConverter, context));
            dictionary.AddDeferred("MinimapBackground", XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<object>((nint)(delegate*<IServiceProvider, object>)&EditorTemplateBuilder.BuildMinimapBackground, context));
            dictionary.AddDeferred("MinimapItemBackground", XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<object>((nint)(delegate*<IServiceProvider, object>)&EditorTemplateBuilder.BuildMinimapItemBackground, context));
            dictionary.AddDeferred("ViewportRectStyle", XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<object>((nint)(delegate*<IServiceProvider, object>)&EditorTemplateBuilder.BuildViewportRectStyle, context));
            dictionary.AddDeferred(typeof(global::Nodify.Minimap), XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<object>((nint)(delegate*<IServiceProvider, object>)&EditorTemplateBuilder.BuildMinimapStyle, context));
            dictionary.AddDeferred(typeof(global::Nodify.MinimapItem), XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<object>((nint)(delegate*<IServiceProvider, object>)&EditorTemplateBuilder.BuildMinimapItemStyle, context));
            // Balances the PushParent above, once all registrations are done.
            context.PopParent();
            // Marks the name scope complete only after every entry is registered and the parent
            // stack is unwound.
            context.AvaloniaNameScope.Complete();
        }

        /// <summary>
        /// The new dictionary is empty, so the capacity reserved in PopulateStylesDictionary is
        /// exactly 0 + 43 = 43.
        /// </summary>
        public static global::Avalonia.Controls.ResourceDictionary CreateStylesDictionary(IServiceProvider prov)
        {
            var rootInstance = new global::Avalonia.Controls.ResourceDictionary();
            // The caller gets the same instance that was filled, with every entry still deferred.
            PopulateStylesDictionary(prov, rootInstance);
            return rootInstance;
        }

        /// <summary>
        /// Fills rootInstance with one merged dictionary and 21 deferred entries. The steps follow
        /// PopulateStylesDictionary, but the builders come from ControlsClosure and the base URI is
        /// a different path. Several Type keys here, such as NodifyEditor and Node, also appear in
        /// the styles dictionary. Each dictionary holds its own entry for that key.
        /// </summary>
        public static unsafe void PopulateControlsDictionary(IServiceProvider prov, global::Avalonia.Controls.ResourceDictionary rootInstance)
        {
            // The context is tied to the Controls.xaml path and its own document source singleton,
            // so its builders resolve relative references against that path.
            var context = new XamlIlContext.Context<global::Avalonia.Controls.ResourceDictionary>(prov, new object[] { ControlsDocumentSource.Singleton }, "avares://Nodify/Themes/Controls.xaml");
            context.RootObject = rootInstance;
            context.IntermediateRoot = rootInstance;
            global::Avalonia.Controls.ResourceDictionary dictionary = rootInstance;
            // Keeps the dictionary as the current parent while the merged dictionary is created
            // and while the entries are registered, until the PopParent below.
            context.PushParent(dictionary);
            // Reserves only the 21 keyed entries that follow. The merged dictionary goes into
            // MergedDictionaries and not into the keyed entries, so it is not part of the Count.
            // An empty dictionary ends up with a capacity of 21.
            if (dictionary != null)
                dictionary.EnsureCapacity(dictionary.Count + 21);
            // Unlike every other entry, this merged dictionary is built immediately during
            // Populate, through a root service provider made from the same context. It is cast to
            // IResourceProvider before it is added. A lookup checks this dictionary's own keys
            // before its merged dictionaries, so entries below take precedence over any entry with
            // the same key in the merged dictionary.
            dictionary.MergedDictionaries.Add((global::Avalonia.Controls.IResourceProvider)CreateResources(XamlIlRuntimeHelpers.CreateRootServiceProviderV3(context)));
            // The prefixed keys, such as "NodifyEditor.SelectionRectangleStyle", are looked up by
            // their exact strings. They differ from the unprefixed "SelectionRectangleStyle" and
            // "PushedAreaStyle" keys in the styles dictionary, so lookups for one key do not
            // return the other.
            dictionary.AddDeferred("NodifyEditor.SelectionRectangleStyle", XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<object>((nint)(delegate*<IServiceProvider, object>)&ControlsClosure.BuildSelectionRectangleStyle, context));
            dictionary.AddDeferred("NodifyEditor.PushedAreaStyle", XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<object>((nint)(delegate*<IServiceProvider, object>)&ControlsClosure.BuildPushedAreaStyle, context));
            // Type keys from here on each map one Nodify control type to the result of a
            // ControlsClosure builder, which is produced the first time that type's entry is
            // looked up.
            dictionary.AddDeferred(typeof(global::Nodify.NodifyEditor), XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<object>((nint)(delegate*<IServiceProvider, object>)&ControlsClosure.BuildNodifyEditorTheme, context));
            dictionary.AddDeferred(typeof(global::Nodify.ItemContainer), XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<object>((nint)(delegate*<IServiceProvider, object>)&ControlsClosure.BuildItemContainerTheme, context));
            dictionary.AddDeferred(typeof(global::Nodify.DecoratorContainer), XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<object>((nint)(delegate*<IServiceProvider, object>)&ControlsClosure.BuildDecoratorContainerTheme, context));
            dictionary.AddDeferred(typeof(global::Nodify.Node), XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<object>((nint)(delegate*<IServiceProvider, object>)&ControlsClosure.BuildNodeTheme, context));
            dictionary.AddDeferred(typeof(global::Nodify.StateNode), XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<object>((nint)(delegate*<IServiceProvider, object>)&ControlsClosure.BuildStateNodeTheme, context));
            dictionary.AddDeferred(typeof(global::Nodify.GroupingNode), XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<object>((nint)(delegate*<IServiceProvider, object>)&ControlsClosure.BuildGroupingNodeTheme, context));
            dictionary.AddDeferred(typeof(global::Nodify.KnotNode), XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<object>((nint)(delegate*<IServiceProvider, object>)&ControlsClosure.BuildKnotNodeTheme, context));
            dictionary.AddDeferred(typeof(global::Nodify.Connector), XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<object>((nint)(delegate*<IServiceProvider, object>)&ControlsClosure.BuildConnectorTheme, context));
            dictionary.AddDeferred(typeof(global::Nodify.NodeInput), XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<object>((nint)(delegate*<IServiceProvider, object>)&ControlsClosure.BuildNodeInputTheme, context));
            dictionary.AddDeferred(typeof(global::Nodify.NodeOutput), XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<object>((nint)(delegate*<IServiceProvider, object>)&ControlsClosure.BuildNodeOutputTheme, context));
            dictionary.AddDeferred(typeof(global::Nodify.Connection), XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<object>((nint)(delegate*<IServiceProvider, object>)&ControlsClosure.BuildConnectionTheme, context));
            dictionary.AddDeferred(typeof(global::Nodify.LineConnection), XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<object>((nint)(delegate*<IServiceProvider, object>)&ControlsClosure.BuildLineConnectionTheme, context));
            dictionary.AddDeferred(typeof(global::Nodify.CircuitConnection), XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<object>((nint)(delegate*<IServiceProvider, object>)&ControlsClosure.BuildCircuitConnectionTheme, context));
            dictionary.AddDeferred(typeof(global::Nodify.StepConnection), XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<object>((nint)(delegate*<IServiceProvider, object>)&ControlsClosure.BuildStepConnectionTheme, context));
            dictionary.AddDeferred(typeof(global::Nodify.PendingConnection), XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<object>((nint)(delegate*<IServiceProvider, object>)&ControlsClosure.BuildPendingConnectionTheme, context));
            dictionary.AddDeferred(typeof(global::Nodify.CuttingLine), XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<object>((nint)(delegate*<IServiceProvider, object>)&ControlsClosure.BuildCuttingLineTheme, context));
            // A string-keyed entry placed between the Type keys. It is looked up by its exact
            // string, "Minimap.ViewportStyle", and its own deferred builder produces the value.
            dictionary.AddDeferred("Minimap.ViewportStyle", XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<object>((nint)(delegate*<IServiceProvider, object>)&ControlsClosure.BuildMinimapViewportStyle, context));
            dictionary.AddDeferred(typeof(global::Nodify.Minimap), XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<object>((nint)(delegate*<IServiceProvider, object>)&ControlsClosure.BuildMinimapTheme, context));
            dictionary.AddDeferred(typeof(global::Nodify.MinimapItem), XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<object>((nint)(delegate*<IServiceProvider, object>)&ControlsClosure.BuildMinimapItemTheme, context));
            // Balances the PushParent above once the merged dictionary and all 21 entries are in
            // place, before the name scope is completed.
            context.PopParent();
            context.AvaloniaNameScope.Complete();
        }

        /// <summary>
        /// Works like CreateStylesDictionary, but for the controls resources. Calling it creates
        /// the merged dictionary immediately, while the 21 keyed entries stay deferred until their
        /// first lookup.
        /// </summary>
        public static global::Avalonia.Controls.ResourceDictionary CreateControlsDictionary(IServiceProvider prov)
        {
            var rootInstance = new global::Avalonia.Controls.ResourceDictionary();
            // Fills the new instance in place, so the returned dictionary already holds the merged
            // dictionary and all of its deferred entries.
            PopulateControlsDictionary(prov, rootInstance);
            return rootInstance;
        }
    }
}
