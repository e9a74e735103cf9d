using Serilog;

namespace Evrizo.Cli;

/// <summary>
/// A command's streams: results go to <paramref name="Out"/>, errors and diagnostics to
/// <paramref name="Error"/>, progress to <paramref name="Log"/>. <paramref name="Stdin"/> is null
/// when standard input is a terminal, so nothing waits on a reader that no one feeds.
/// </summary>
internal sealed record CliIo(TextWriter Out, TextWriter Error, TextReader? Stdin, ILogger Log);
