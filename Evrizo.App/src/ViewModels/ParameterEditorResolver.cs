using Evrizo.Core.Abstractions;

namespace Evrizo.App.ViewModels;

/// <summary>
/// <para>Resolves a <see cref="ParameterDescriptor" />'s <see cref="ParameterDescriptor.Editor" /> value: an explicit per-parameter editor wins.</para>
/// <para>An unspecified one falls back on the port kind: <see cref="PortKind.Secret" /> → <see cref="ParameterEditor.Secret" />, <see cref="PortKind.Path" /> → <see cref="ParameterEditor.FilePath" />, everything else → <see cref="ParameterEditor.Text" />.</para>
/// </summary>
public static class ParameterEditorResolver
{
    /// <summary>
    /// Auto means unspecified. E.g. Auto on a Path parameter yields FilePath, while an explicit
    /// Text editor on a Secret parameter stays Text.
    /// </summary>
    public static ParameterEditor Resolve(ParameterDescriptor p)
        => p.Editor is not ParameterEditor.Auto
            ? p.Editor
            : p.Kind switch
            {
                PortKind.Secret => ParameterEditor.Secret,
                PortKind.Path => ParameterEditor.FilePath,
                _ => ParameterEditor.Text,
            };
}
