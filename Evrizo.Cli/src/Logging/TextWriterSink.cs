/*
 * Writes each Serilog event to a TextWriter as one line: the level name, ": ", then the message.
 * The message is rebuilt token by token.
 */
using System.Globalization;
using System.IO;
using Serilog.Core;
using Serilog.Events;
using Serilog.Parsing;

namespace Evrizo.Cli.Logging;

/// <summary>A Serilog sink that writes "LEVEL: message" lines to a TextWriter.</summary>
internal sealed class TextWriterSink : ILogEventSink
{
    private readonly TextWriter output;

    public TextWriterSink(TextWriter writer) => output = writer;

    public void Emit(LogEvent logEvent)
    {
        // The level is written by its enum name, such as "Information".
        output.Write(logEvent.Level);
        output.Write(": ");
        RenderLiteral(logEvent, output);
        output.WriteLine();
    }

    private static void RenderLiteral(LogEvent logEvent, TextWriter output)
    {
        foreach (var token in logEvent.MessageTemplate.Tokens)
        {
            if (token is TextToken text)
            {
                output.Write(text.Text);
                continue;
            }

            if (token is PropertyToken property
                && logEvent.Properties.TryGetValue(property.PropertyName, out var value)
                && value is ScalarValue scalar)
            {
                // A scalar property is written through ToString, so a string shows without the
                // quotes that Serilog's own rendering adds.
                output.Write(scalar.Value?.ToString());
                continue;
            }

            // A property that is missing or not scalar falls back to Serilog's rendering, using
            // invariant culture.
            token.Render(logEvent.Properties, output, CultureInfo.InvariantCulture);
        }
    }
}
