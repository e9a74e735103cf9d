using Evrizo.Core.Abstractions;
using Evrizo.Core.Serialization;
using Evrizo.Core.Validation;

namespace Evrizo.Mcp;

/// <summary>A flow read for a tool: the document, or why it could not be read.</summary>
public sealed record FlowLoad(FlowDocument? Document, FlowDiagnostic? Diagnostic);

/// <summary>
/// Reads the flow files tools name. A failure is returned as a diagnostic rather than thrown, so
/// a tool can answer with its message.
/// </summary>
public sealed class FlowAccess(PathResolver resolver, GraphSerializer serializer, INodeDefinitionProvider definitions)
{
    /// <summary>Relative paths resolve against the project root.</summary>
    public async Task<FlowLoad> LoadAsync(string path, CancellationToken ct)
    {
        var full = resolver.ResolvePath(path);
        if (!File.Exists(full))
            return Failed($"flow file not found: '{path}'.");

        try
        {
            var text = await File.ReadAllTextAsync(full, ct);
            return new FlowLoad(serializer.Deserialize(text, definitions), null);
        }
        catch (FlowFormatException ex)
        {
            return Failed($"invalid flow '{path}': {ex.Message}");
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return Failed(ex.Message);
        }
    }

    private FlowLoad Failed(string message) =>
        new(null, new FlowDiagnostic(DiagnosticSeverity.Error, DiagnosticCodes.LoadError,
            Detail: McpErrors.Sanitize(message, resolver)));
}
