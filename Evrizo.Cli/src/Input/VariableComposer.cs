using Evrizo.Core.Abstractions;
using Evrizo.Core.Execution;

namespace Evrizo.Cli.Input;

/// <summary>
/// Composes the run's <see cref="IVariableSource"/> from its layers, ordered
/// <b>flow variables ← vars-file ← flags</b> — the last source wins on a name conflict.
/// </summary>
internal static class VariableComposer
{
    /// <summary>
    /// Builds the layered source: lowest = <paramref name="flowVars"/>, middle = the
    /// parsed <paramref name="varsFilePath"/> file (when given — a missing file is a
    /// <see cref="FileNotFoundException"/>), highest = the parsed
    /// <paramref name="varFlags"/> tokens.
    /// </summary>
    public static IVariableSource Compose(
        IReadOnlyDictionary<string, string> flowVars,
        IReadOnlyList<string> varFlags,
        string? varsFilePath)
    {
        var flow = new DictionaryVariableSource(flowVars);
        // When no vars file is given, an empty middle layer keeps the layer structure fixed at
        // three.
        IVariableSource file = DictionaryVariableSource.Empty;
        if (varsFilePath is not null)
        {
            // A missing vars file is an exception here, not a parse error, so callers must handle
            // FileNotFoundException separately from VariableParseException.
            if (!File.Exists(varsFilePath))
            {
                throw new FileNotFoundException("vars file not found", varsFilePath);
            }
            file = new DictionaryVariableSource(
                VariableArguments.ParseFile(File.ReadAllText(varsFilePath)));
        }
        // Flags are parsed after the file, so a malformed vars file is reported before any
        // malformed flag.
        var flags = new DictionaryVariableSource(VariableArguments.ParseFlags(varFlags));

        // Argument order sets precedence; swapping these arguments changes which source wins on a
        // name conflict.
        return new LayeredVariableSource(flow, file, flags);
    }
}
