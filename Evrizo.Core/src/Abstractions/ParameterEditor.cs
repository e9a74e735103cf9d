namespace Evrizo.Core.Abstractions;

/// <summary>The editor a UI shows for a parameter.</summary>
public enum ParameterEditor
{
    /// <summary>Not specified; the UI picks one from the parameter's kind and choices.</summary>
    Auto,
    Text,
    Multiline,
    Number,
    /// <summary>A number within Min..Max in steps of Step.</summary>
    Slider,
    Bool,
    /// <summary>One of the parameter's choices.</summary>
    Dropdown,
    FilePath,
    Directory,
    /// <summary>A masked literal value.</summary>
    Secret,
    /// <summary>The name of a stored credential.</summary>
    Credential,
    /// <summary>A duration such as <c>500ms</c> or <c>2s</c>.</summary>
    Duration,
    /// <summary>Never shown.</summary>
    Hidden,
    /// <summary>Lines of <c>name:Kind = $.json.path</c>.</summary>
    JsonPathList,
    /// <summary>Lines of typed, optionally optional, variable names.</summary>
    VariableList,
    /// <summary>Lines naming input ports.</summary>
    PortList,
    /// <summary>A value that shapes the node itself, such as its number of inputs.</summary>
    NodeDetail,
}
