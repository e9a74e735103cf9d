public partial class NodifyEditorTemplates
{
    /// <summary>
    /// Fills an existing dictionary with the editor palette. It first merges in the dictionary
    /// built by CreateControlsDictionary, then adds forty-six Color values under string keys. The
    /// entries go into the caller's rootInstance instead of a new dictionary, so
    /// CreateNodifyResources and any caller passing its own instance get the same content. Add is
    /// used, so by the IDictionary Add contract a second run on the same dictionary stops at the
    /// first key already present.
    /// </summary>
    public static void PopulateNodifyResources(global::System.IServiceProvider prov, global::Avalonia.Controls.ResourceDictionary rootInstance)
    {
        // Reserves room for exactly the forty-six Add calls below. The merged dictionary sits in
        // MergedDictionaries and is not part of Count. The number is only a sizing hint, so if it
        // falls out of step when keys change, the cost is an extra resize, not wrong content.
        rootInstance.EnsureCapacity(rootInstance.Count + 46);
        // Avalonia checks a dictionary's own entries before its merged dictionaries. A key defined
        // both here and in the controls dictionary therefore resolves to the value added below.
        rootInstance.MergedDictionaries.Add((global::Avalonia.Controls.IResourceProvider)CreateControlsDictionary(prov));
        // Color.FromUInt32 reads its argument as a packed 32-bit ARGB value with alpha in the top
        // byte. Many keys below reuse the same number, for example SelectionRectangleColor,
        // ItemContainer.SelectedColor and every StrokeColor. Color is a struct, so each key holds
        // its own copy, and changing one number affects only that key.
        rootInstance.Add("NodifyEditor.BackgroundColor", global::Avalonia.Media.Color.FromUInt32(4281540949u));
        rootInstance.Add("NodifyEditor.ForegroundColor", global::Avalonia.Media.Color.FromUInt32(4293452275u));
        rootInstance.Add("NodifyEditor.SelectionRectangleColor", global::Avalonia.Media.Color.FromUInt32(4294792728u));
        rootInstance.Add("NodifyEditor.PushedAreaColor", global::Avalonia.Media.Color.FromUInt32(4288365789u));
        rootInstance.Add("NodifyEditor.CuttingLineColor", global::Avalonia.Media.Color.FromUInt32(4294901760u));
        rootInstance.Add("ItemContainer.BorderColor", global::Avalonia.Media.Color.FromUInt32(4284886417u));
        rootInstance.Add("ItemContainer.SelectedColor", global::Avalonia.Media.Color.FromUInt32(4294792728u));
        rootInstance.Add("Node.BackgroundColor", global::Avalonia.Media.Color.FromUInt32(4284886417u));
        rootInstance.Add("Node.ContentColor", global::Avalonia.Media.Color.FromUInt32(4284886417u));
        rootInstance.Add("Node.ForegroundColor", global::Avalonia.Media.Color.FromUInt32(4293452275u));
        rootInstance.Add("Node.HeaderForegroundColor", global::Avalonia.Media.Color.FromUInt32(4293452275u));
        rootInstance.Add("Node.HeaderColor", global::Avalonia.Media.Color.FromUInt32(4282719843u));
        rootInstance.Add("Node.FooterColor", global::Avalonia.Media.Color.FromUInt32(4282719843u));
        rootInstance.Add("Node.BorderColor", global::Avalonia.Media.Color.FromUInt32(16777215u));
        rootInstance.Add("StateNode.BackgroundColor", global::Avalonia.Media.Color.FromUInt32(4282719843u));
        rootInstance.Add("StateNode.ForegroundColor", global::Avalonia.Media.Color.FromUInt32(4293452275u));
        rootInstance.Add("StateNode.BorderColor", global::Avalonia.Media.Color.FromUInt32(4284886417u));
        rootInstance.Add("StateNode.HighlightColor", global::Avalonia.Media.Color.FromUInt32(4292269014u));
        rootInstance.Add("GroupingNode.BackgroundColor", global::Avalonia.Media.Color.FromUInt32(4281081162u));
        rootInstance.Add("GroupingNode.ForegroundColor", global::Avalonia.Media.Color.FromUInt32(4293452275u));
        rootInstance.Add("GroupingNode.HeaderColor", global::Avalonia.Media.Color.FromUInt32(4282719843u));
        rootInstance.Add("GroupingNode.BorderColor", global::Avalonia.Media.Color.FromUInt32(16777215u));
        rootInstance.Add("KnotNode.BackgroundColor", global::Avalonia.Media.Color.FromUInt32(16777215u));
        rootInstance.Add("KnotNode.ForegroundColor", global::Avalonia.Media.Color.FromUInt32(4284886417u));
        rootInstance.Add("KnotNode.BorderColor", global::Avalonia.Media.Color.FromUInt32(16777215u));
        rootInstance.Add("Connector.BackgroundColor", global::Avalonia.Media.Color.FromUInt32(16777215u));
        rootInstance.Add("Connector.ForegroundColor", global::Avalonia.Media.Color.FromUInt32(4293452275u));
        rootInstance.Add("Connector.BorderColor", global::Avalonia.Media.Color.FromUInt32(4294792728u));
        rootInstance.Add("NodeInput.BackgroundColor", global::Avalonia.Media.Color.FromUInt32(4284886417u));
        rootInstance.Add("NodeInput.ForegroundColor", global::Avalonia.Media.Color.FromUInt32(4293452275u));
        rootInstance.Add("NodeInput.BorderColor", global::Avalonia.Media.Color.FromUInt32(4294792728u));
        rootInstance.Add("NodeOutput.BackgroundColor", global::Avalonia.Media.Color.FromUInt32(4284886417u));
        rootInstance.Add("NodeOutput.ForegroundColor", global::Avalonia.Media.Color.FromUInt32(4293452275u));
        rootInstance.Add("NodeOutput.BorderColor", global::Avalonia.Media.Color.FromUInt32(4294792728u));
        rootInstance.Add("Connection.StrokeColor", global::Avalonia.Media.Color.FromUInt32(4294792728u));
        rootInstance.Add("LineConnection.StrokeColor", global::Avalonia.Media.Color.FromUInt32(4294792728u));
        rootInstance.Add("CircuitConnection.StrokeColor", global::Avalonia.Media.Color.FromUInt32(4294792728u));
        rootInstance.Add("StepConnection.StrokeColor", global::Avalonia.Media.Color.FromUInt32(4294792728u));
        rootInstance.Add("PendingConnection.StrokeColor", global::Avalonia.Media.Color.FromUInt32(4294792728u));
        rootInstance.Add("PendingConnection.BorderColor", global::Avalonia.Media.Color.FromUInt32(4282719843u));
        rootInstance.Add("PendingConnection.ForegroundColor", global::Avalonia.Media.Color.FromUInt32(4293452275u));
        rootInstance.Add("PendingConnection.BackgroundColor", global::Avalonia.Media.Color.FromUInt32(4280949575u));
        rootInstance.Add("Minimap.BackgroundColor", global::Avalonia.Media.Color.FromUInt32(4280949575u));
        rootInstance.Add("Minimap.ViewportStrokeColor", global::Avalonia.Media.Color.FromUInt32(4288365789u));
        rootInstance.Add("Minimap.ViewportBackgroundColor", global::Avalonia.Media.Color.FromUInt32(4288365789u));
        rootInstance.Add("MinimapItem.BackgroundColor", global::Avalonia.Media.Color.FromUInt32(4294792728u));
    }
    /// <summary>
    /// Creates a fresh dictionary on every call, so callers such as PopulateNodifyStyles never
    /// share one palette instance. prov is passed through unchanged.
    /// </summary>
    public static global::Avalonia.Controls.ResourceDictionary CreateNodifyResources(global::System.IServiceProvider prov)
    {
        var rootInstance = new global::Avalonia.Controls.ResourceDictionary();
        PopulateNodifyResources(prov, rootInstance);
        return rootInstance;
    }

    /// <summary>
    /// Builds a theme-aware dictionary. Shared resources go in as a merged dictionary, and two
    /// variant dictionaries go into ThemeDictionaries keyed by ThemeVariant.Default and
    /// ThemeVariant.Dark. Theme dictionaries are searched before merged dictionaries, so a variant
    /// entry wins over a shared entry with the same key. A key found only in the shared dictionary
    /// resolves the same under both variants.
    /// </summary>
    public static void PopulateThemeVariants(global::System.IServiceProvider prov, global::Avalonia.Controls.ResourceDictionary rootInstance)
    {
        rootInstance.MergedDictionaries.Add((global::Avalonia.Controls.IResourceProvider)CreateSharedThemeResources(prov));

        // The Key set through the IThemeVariantProvider cast matches the ThemeDictionaries key the
        // dictionary is stored under. ThemeDictionaries is keyed by variant, so adding a second
        // dictionary for the same variant is rejected by Add.
        global::Avalonia.Controls.ResourceDictionary defaultTheme = CreateDefaultThemeResources(prov);
        ((global::Avalonia.Controls.IThemeVariantProvider)defaultTheme).Key = global::Avalonia.Styling.ThemeVariant.Default;
        rootInstance.ThemeDictionaries.Add(global::Avalonia.Styling.ThemeVariant.Default, defaultTheme);

        // The dark dictionary is created separately from the same prov. This method copies nothing
        // between the two variant dictionaries.
        global::Avalonia.Controls.ResourceDictionary darkTheme = CreateDarkThemeResources(prov);
        ((global::Avalonia.Controls.IThemeVariantProvider)darkTheme).Key = global::Avalonia.Styling.ThemeVariant.Dark;
        rootInstance.ThemeDictionaries.Add(global::Avalonia.Styling.ThemeVariant.Dark, darkTheme);
    }
    /// <summary>
    /// Wraps PopulateThemeVariants around a new, empty dictionary and returns it.
    /// </summary>
    public static global::Avalonia.Controls.ResourceDictionary CreateThemeVariants(global::System.IServiceProvider prov)
    {
        var rootInstance = new global::Avalonia.Controls.ResourceDictionary();
        PopulateThemeVariants(prov, rootInstance);
        return rootInstance;
    }

    /// <summary>
    /// Builds the Resources of a Styles object from two merged dictionaries: first the styles
    /// dictionary, then the palette from CreateNodifyResources. Merged dictionaries are searched
    /// from the last added back to the first. A key present in both therefore resolves to the
    /// palette value, and swapping these two lines would reverse that.
    /// </summary>
    public static void PopulateNodifyStyles(global::System.IServiceProvider prov, global::Avalonia.Styling.Styles rootInstance)
    {
        global::Avalonia.Controls.ResourceDictionary resources = new global::Avalonia.Controls.ResourceDictionary();
        resources.MergedDictionaries.Add((global::Avalonia.Controls.IResourceProvider)CreateStylesDictionary(prov));
        resources.MergedDictionaries.Add(CreateNodifyResources(prov));
        // Assigning replaces any Resources object rootInstance already held instead of merging
        // into it. Entries in the previous Resources are no longer reachable through this Styles.
        rootInstance.Resources = resources;
    }
    /// <summary>
    /// Creates an empty Styles and hands it to PopulateNodifyStyles, so each call yields its own
    /// resource tree.
    /// </summary>
    public static global::Avalonia.Styling.Styles CreateNodifyStyles(global::System.IServiceProvider prov)
    {
        var rootInstance = new global::Avalonia.Styling.Styles();
        PopulateNodifyStyles(prov, rootInstance);
        return rootInstance;
    }

    /// <summary>
    /// Registers five factories, each keyed by a connection control type instead of a string.
    /// AddDeferred stores the factory and runs it only on the first lookup of its key, then keeps
    /// the result in its place. The ConnectionClosure builders therefore run only for connection
    /// types that are actually resolved. Avalonia finds a control's default theme by looking up its
    /// type as a resource key, which is how these type-keyed entries are reached.
    /// </summary>
    public static void PopulateConnectionStyles(global::System.IServiceProvider prov, global::Avalonia.Controls.ResourceDictionary rootInstance)
    {
        // Matches the five AddDeferred calls below. As with the palette, a mismatch affects only
        // sizing.
        rootInstance.EnsureCapacity(rootInstance.Count + 5);
        rootInstance.AddDeferred(typeof(global::Nodify.BaseConnection), ConnectionClosure.BuildBaseConnectionStyle);
        rootInstance.AddDeferred(typeof(global::Nodify.Connection), ConnectionClosure.BuildConnectionStyle);
        rootInstance.AddDeferred(typeof(global::Nodify.LineConnection), ConnectionClosure.BuildLineConnectionStyle);
        rootInstance.AddDeferred(typeof(global::Nodify.CircuitConnection), ConnectionClosure.BuildCircuitConnectionStyle);
        rootInstance.AddDeferred(typeof(global::Nodify.StepConnection), ConnectionClosure.BuildStepConnectionStyle);
    }
    /// <summary>
    /// Same new-dictionary wrapper as CreateNodifyResources, applied to the connection entries.
    /// </summary>
    public static global::Avalonia.Controls.ResourceDictionary CreateConnectionStyles(global::System.IServiceProvider prov)
    {
        var rootInstance = new global::Avalonia.Controls.ResourceDictionary();
        PopulateConnectionStyles(prov, rootInstance);
        return rootInstance;
    }

    /// <summary>
    /// Registers a single deferred entry keyed by the Connector type, built by
    /// ConnectorClosure.BuildConnectorStyle on first lookup. With only one entry, no capacity is
    /// reserved.
    /// </summary>
    public static void PopulateConnectorStyle(global::System.IServiceProvider prov, global::Avalonia.Controls.ResourceDictionary rootInstance)
    {
        rootInstance.AddDeferred(typeof(global::Nodify.Connector), ConnectorClosure.BuildConnectorStyle);
    }
    /// <summary>
    /// Returns a new dictionary that holds only the Connector entry.
    /// </summary>
    public static global::Avalonia.Controls.ResourceDictionary CreateConnectorStyle(global::System.IServiceProvider prov)
    {
        var rootInstance = new global::Avalonia.Controls.ResourceDictionary();
        PopulateConnectorStyle(prov, rootInstance);
        return rootInstance;
    }

    /// <summary>
    /// One deferred entry keyed by CuttingLine. Its builder runs only when that type key is first
    /// resolved.
    /// </summary>
    public static void PopulateCuttingLineStyle(global::System.IServiceProvider prov, global::Avalonia.Controls.ResourceDictionary rootInstance)
    {
        rootInstance.AddDeferred(typeof(global::Nodify.CuttingLine), CuttingLineClosure.BuildCuttingLineStyle);
    }
    public static global::Avalonia.Controls.ResourceDictionary CreateCuttingLineStyle(global::System.IServiceProvider prov)
    {
        var rootInstance = new global::Avalonia.Controls.ResourceDictionary();
        PopulateCuttingLineStyle(prov, rootInstance);
        return rootInstance;
    }

    /// <summary>
    /// Same single-entry pattern, keyed by DecoratorContainer.
    /// </summary>
    public static void PopulateDecoratorContainerStyle(global::System.IServiceProvider prov, global::Avalonia.Controls.ResourceDictionary rootInstance)
    {
        rootInstance.AddDeferred(typeof(global::Nodify.DecoratorContainer), DecoratorContainerClosure.BuildDecoratorContainerStyle);
    }
    public static global::Avalonia.Controls.ResourceDictionary CreateDecoratorContainerStyle(global::System.IServiceProvider prov)
    {
        var rootInstance = new global::Avalonia.Controls.ResourceDictionary();
        PopulateDecoratorContainerStyle(prov, rootInstance);
        return rootInstance;
    }

    /// <summary>
    /// Same single-entry pattern, keyed by GroupingNode.
    /// </summary>
    public static void PopulateGroupingNodeStyle(global::System.IServiceProvider prov, global::Avalonia.Controls.ResourceDictionary rootInstance)
    {
        rootInstance.AddDeferred(typeof(global::Nodify.GroupingNode), GroupingNodeClosure.BuildGroupingNodeStyle);
    }
    public static global::Avalonia.Controls.ResourceDictionary CreateGroupingNodeStyle(global::System.IServiceProvider prov)
    {
        var rootInstance = new global::Avalonia.Controls.ResourceDictionary();
        PopulateGroupingNodeStyle(prov, rootInstance);
        return rootInstance;
    }

    /// <summary>
    /// Mixes string and type keys in one dictionary: a highlight color and a highlight brush sit
    /// next to the ItemContainer type entry. All three are deferred, so no ItemContainerClosure
    /// builder runs until its own key is looked up.
    /// </summary>
    public static void PopulateItemContainerStyle(global::System.IServiceProvider prov, global::Avalonia.Controls.ResourceDictionary rootInstance)
    {
        rootInstance.EnsureCapacity(rootInstance.Count + 3);
        // ItemContainer.HighlightColor is not among the palette keys added by
        // PopulateNodifyResources, which define only BorderColor and SelectedColor for
        // ItemContainer. It is available only where this dictionary is in scope.
        rootInstance.AddDeferred("ItemContainer.HighlightColor", ItemContainerClosure.BuildHighlightColor);
        rootInstance.AddDeferred("ItemContainer.HighlightBrush", ItemContainerClosure.BuildHighlightBrush);
        rootInstance.AddDeferred(typeof(global::Nodify.ItemContainer), ItemContainerClosure.BuildItemContainerStyle);
    }
    public static global::Avalonia.Controls.ResourceDictionary CreateItemContainerStyle(global::System.IServiceProvider prov)
    {
        var rootInstance = new global::Avalonia.Controls.ResourceDictionary();
        PopulateItemContainerStyle(prov, rootInstance);
        return rootInstance;
    }

    /// <summary>
    /// Pairs the string key DefaultConnectorTemplate with the KnotNode type entry. Both are
    /// deferred and built by KnotNodeClosure.
    /// </summary>
    public static void PopulateKnotNodeStyle(global::System.IServiceProvider prov, global::Avalonia.Controls.ResourceDictionary rootInstance)
    {
        rootInstance.EnsureCapacity(rootInstance.Count + 2);
        // This string key is not tied to KnotNode. If another merged dictionary in the same tree
        // also defines DefaultConnectorTemplate, merge order decides which value a lookup gets.
        rootInstance.AddDeferred("DefaultConnectorTemplate", KnotNodeClosure.BuildDefaultConnectorTemplate);
        rootInstance.AddDeferred(typeof(global::Nodify.KnotNode), KnotNodeClosure.BuildKnotNodeStyle);
    }
    public static global::Avalonia.Controls.ResourceDictionary CreateKnotNodeStyle(global::System.IServiceProvider prov)
    {
        var rootInstance = new global::Avalonia.Controls.ResourceDictionary();
        PopulateKnotNodeStyle(prov, rootInstance);
        return rootInstance;
    }

    /// <summary>
    /// Registers six deferred entries built by MinimapBuilders. Four use string keys, and the last
    /// two are keyed by the Minimap and MinimapItem types. Each factory runs only when something
    /// resolves its key, so an unused helper key costs nothing beyond its stored factory.
    /// </summary>
    public static void PopulateMinimapStyle(global::System.IServiceProvider prov, global::Avalonia.Controls.ResourceDictionary rootInstance)
    {
        rootInstance.EnsureCapacity(rootInstance.Count + 6);
        // These string keys differ from the palette keys such as Minimap.BackgroundColor, so the
        // two sets can sit in one merged tree without clashing.
        rootInstance.AddDeferred("SubtractConverter", MinimapBuilders.BuildSubtractConverter);
        rootInstance.AddDeferred("MinimapBackground", MinimapBuilders.BuildMinimapBackground);
        rootInstance.AddDeferred("MinimapItemBackground", MinimapBuilders.BuildMinimapItemBackground);
        rootInstance.AddDeferred("ViewportRectStyle", MinimapBuilders.BuildViewportRectStyle);
        rootInstance.AddDeferred(typeof(global::Nodify.Minimap), MinimapBuilders.BuildMinimapStyle);
        rootInstance.AddDeferred(typeof(global::Nodify.MinimapItem), MinimapBuilders.BuildMinimapItemTheme);
    }
    /// <summary>
    /// Returns a new dictionary holding the six minimap entries.
    /// </summary>
    public static global::Avalonia.Controls.ResourceDictionary CreateMinimapStyle(global::System.IServiceProvider prov)
    {
        var rootInstance = new global::Avalonia.Controls.ResourceDictionary();
        PopulateMinimapStyle(prov, rootInstance);
        return rootInstance;
    }
}
