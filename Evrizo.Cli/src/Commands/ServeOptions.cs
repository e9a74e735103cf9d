/*
 * Immutable record holding a file path, output format, Var strings, an optional VarsFile path, and
 * two optional integer limits.
 */
using System.CommandLine;
using System.CommandLine.Parsing;
using System.Reactive;
using System.Text.Json;
using System.Text.Json.Serialization;
using Evrizo.Core.Execution;
using Serilog;

namespace Evrizo.Cli.Commands;

internal sealed record ServeOptions(
    string FilePath,
    OutputFormat Format,
    string[] Var,
    string? VarsFile,
    int? MaxParallel,
    int? StepCap);
