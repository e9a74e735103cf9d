using System.Text;
using Evrizo.Cli.IO;
using Evrizo.Cli.Output;
using Evrizo.Core.Serialization;

namespace Evrizo.Cli.Commands;

/// <summary>
/// `evrizo convert`: converts a flow file between JSON and YAML, preserving the
/// document — every node's `contract`/`generated` node-block pins and the whole nodeLibrary survive the
/// round-trip (the graph serializer keeps the bag verbatim). The write goes through a sibling temp file then
/// an atomic move, so a crash can't leave a half-written flow behind. Same-format conversion is a no-op.
/// </summary>
internal sealed class ConvertCommandHandler
{
    /// <summary>
    /// No BOM, so the written file starts directly with the JSON or YAML text.
    /// </summary>
    private static readonly UTF8Encoding Utf8NoBom = new(encoderShouldEmitUTF8Identifier: false);

    private readonly FlowLoader loader;
    private readonly GraphSerializer serializer;

    public ConvertCommandHandler(FlowLoader loader, GraphSerializer serializer)
    {
        this.loader = loader;
        this.serializer = serializer;
    }

    public int Execute(string filePath, FlowFormat target, OutputFormat format, CliIo io)
    {
        // Exit codes: 3 missing file, 2 unparseable content, 0 converted or already in the target
        // format.
        if (!File.Exists(filePath))
        {
            Report(io, format, converted: false, from: null, target, error: $"file not found: {filePath}");
            return ExitCodes.UnknownFile;
        }

        FlowDocument document;
        try
        {
            document = loader.Load(filePath);
        }
        catch (FlowFormatException exception)
        {
            Report(io, format, converted: false, from: null, target, error: exception.Message);
            return ExitCodes.Invalid;
        }

        // The file is left untouched when it already has the target format.
        if (document.Format == target)
        {
            Report(io, format, converted: false, document.Format, target, error: null);
            return ExitCodes.Success;
        }

        var bytes = Utf8NoBom.GetBytes(serializer.Serialize(document with { Format = target }));
        // The temp file sits beside the target so the move stays on one volume; the random suffix
        // keeps concurrent runs apart.
        var temp = filePath + ".tmp-" + Guid.NewGuid().ToString("N");
        try
        {
            File.WriteAllBytes(temp, bytes);
            File.Move(temp, filePath, overwrite: true);
        }
        catch
        {
            // Write or move failures rethrow after removing the temp file, so they surface as
            // exceptions rather than an exit code.
            if (File.Exists(temp))
            {
                try { File.Delete(temp); }
                catch { /* best effort; the original failure is what matters */ }
            }

            throw;
        }

        Report(io, format, converted: true, document.Format, target, error: null);
        return ExitCodes.Success;
    }

    private static void Report(CliIo io, OutputFormat format, bool converted, FlowFormat? from, FlowFormat target, string? error)
    {
        var wire = Wire(target);
        // In JSON mode errors go to stdout inside the result object, not to stderr.
        if (format == OutputFormat.Json)
        {
            io.Out.Write(CliJson.Serialize(new ConvertResultDto(converted, from is { } f ? Wire(f) : null, wire, error)));
            return;
        }

        if (error is not null)
        {
            io.Error.WriteLine("error: " + error);
            return;
        }

        // converted is true only on the call that passes document.Format, so from has a value
        // here.
        io.Out.WriteLine(converted ? $"converted: {Wire(from!.Value)} -> {wire}" : $"already {wire}: no change");
    }

    private static string Wire(FlowFormat format) => format == FlowFormat.Json ? "json" : "yaml";
}
