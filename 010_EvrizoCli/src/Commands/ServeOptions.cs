using System.CommandLine;
using System.CommandLine.Parsing;
using System.Reactive;
using System.Text.Json;
using System.Text.Json.Serialization;
using Autofac;
using Evrizo.Core.Composition;
using Evrizo.Core.Discovery;
using Evrizo.Core.Execution;
using Evrizo.Core.Expressions;
using Evrizo.Core.Model;
using Evrizo.Core.Contracts;
using Evrizo.Infrastructure.Execution;
using Evrizo.Infrastructure.Persistence;
using Evrizo.Nodes.Composition;
using Serilog;

namespace Evrizo.Cli.Commands;

/// <summary>
/// Record equality compares the Var array by reference, not by its contents; MaxParallel and
/// StepCap may be null.
/// </summary>
internal sealed record ServeOptions(
    string FilePath,
    OutputFormat Format,
    string[] Var,
    string VarsFile,
    int? MaxParallel,
    int? StepCap);
