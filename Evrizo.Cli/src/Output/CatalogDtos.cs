using System.Collections.Generic;

namespace Evrizo.Cli.Output;

/// <summary>
/// Wire DTOs for the <c>node catalog</c> / <c>node manifest</c> commands' <c>--json</c>
/// output. Each mirrors the corresponding <c>App.Contracts.Api.NodeSchemaDto</c>
/// etc. property-for-property so the parity test can prove the CLI's vocabulary matches the
/// desktop's <c>GET /v1/nodes</c> shape — bounded local duplication (~30 lines), named so a
/// change to either surface is an obvious hand-edit of both, exactly like
/// <c>Evrizo.App.Contracts.Api</c>'s DTO mirroring rule.
/// </summary>
internal sealed record PortSchemaDto(string Name, string Kind, bool Required, bool AcceptsBackEdge);

/// <summary>
/// WhenValueIn lists the values of the DependsOn parameter for which the owning parameter is shown.
/// </summary>
internal sealed record VisibilityRuleDto(string DependsOn, IReadOnlyList<string> WhenValueIn);

internal sealed record ParameterSchemaDto(
    string Name,
    string Kind,
    bool Required,
    string? Default,
    string Editor)
{
    /// <summary>
    /// These optional members are init-only and nullable, so a schema that lacks them leaves them
    /// null rather than zero or empty.
    /// </summary>
    public string? Label { get; init; }

    public string? Description { get; init; }

    public IReadOnlyList<string>? Choices { get; init; }

    public double? Min { get; init; }

    public double? Max { get; init; }

    public double? Step { get; init; }

    public bool? Hidden { get; set; }

    public VisibilityRuleDto? VisibleWhen { get; set; }
}

/// <summary>
/// Inputs, Outputs and Parameters are required, so every node schema must set all three lists, even
/// when a list is empty.
/// </summary>
internal sealed record NodeSchemaDto(
    string TypeId,
    string DisplayName,
    string Description,
    string Category)
{
    public required IReadOnlyList<PortSchemaDto> Inputs { get; init; }

    public required IReadOnlyList<PortSchemaDto> Outputs { get; init; }

    public required IReadOnlyList<ParameterSchemaDto> Parameters { get; init; }
}

/// <summary>
/// Flow variables carry only name, kind and whether they are required, with none of the parameter
/// metadata.
/// </summary>
internal sealed record FlowVarDto(string Name, string Kind, bool Required);
