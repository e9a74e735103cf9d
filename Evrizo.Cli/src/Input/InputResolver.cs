using Evrizo.Core.Graph;

namespace Evrizo.Cli.Input;

/// <summary>
/// Resolves stdin / --input / --input-file to the unique <c>input.manual</c> node's
/// <c>value</c> parameter before the graph validates: the value is consumed by the
/// normal pipeline and lands in that node's output like any other.
/// </summary>
internal sealed class InputResolver
{
    /// <summary>The manual input node type id.</summary>
    public const string ManualInputTypeId = "input.manual";
    private const string ValueParameter = "value";

    /// <summary>Maps every input case onto an <see cref="InputOutcome"/>.</summary>
    public InputResolution Resolve(GraphModel graph, string? input, string? inputFile, TextReader? stdin)
    {
        // Both sources given is an input error regardless of the graph — it must be
        // known (and thus loggable) even on the NodeAmbiguous / Skipped short-circuits.
        if (input is not null && inputFile is not null)
        {
            return new InputResolution(InputOutcome.BothSourcesGiven,
                "--input and --input-file cannot be used together.");
        }

        // Resolve the source text (if any) before asking whether the graph takes one, so
        // an unreadable --input-file surfaces as an error rather than being masked.
        string? raw = input;
        // The inline value takes precedence; the file is read only when no inline value was given.
        if (raw is null && inputFile is not null)
        {
            if (!File.Exists(inputFile))
            {
                return new InputResolution(InputOutcome.InputFileNotFound,
                    $"input file not found: {inputFile}");
            }
            raw = File.ReadAllText(inputFile);
        }

        var manualNodes = graph.Nodes.Where(n => n.TypeId == ManualInputTypeId).ToList();

        // Once an explicit source is given, stdin is never read.
        if (raw is null)
        {
            // No explicit source: resolve from stdin — but only where it sensibly can.
            if (manualNodes.Count != 1) return new InputResolution(InputOutcome.Skipped);
            // ReadToEnd blocks until stdin closes, so an interactive terminal with no piped input
            // waits here.
            raw = stdin?.ReadToEnd();
            if (raw is null) return new InputResolution(InputOutcome.Skipped);            // no stdin reader
            // An empty stdin still injects an empty string, which overwrites any value the
            // workflow stored.
            manualNodes[0].SetParameter(ValueParameter, raw);
            return new InputResolution(InputOutcome.Injected);
        }

        // Explicit source: the graph must declare exactly one manual-input node.
        if (manualNodes.Count != 1)
        {
            return new InputResolution(InputOutcome.NodeAmbiguous,
                $"--input requires exactly one '{ManualInputTypeId}' node; found {manualNodes.Count}.");
        }
        manualNodes[0].SetParameter(ValueParameter, raw);
        return new InputResolution(InputOutcome.Injected);
    }
}
