/*
 * Turns the flow's input port descriptors into editable rows for a run dialog, then gathers the
 * chosen values into a dictionary keyed by name. A row starts included only if its port is
 * required. GetValues keeps required rows plus the optional rows the user included, and parses
 * Json-kind values into JSON nodes, falling back to the raw string when parsing fails.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Text.Json.Nodes;
using Evrizo.Core.Abstractions;
using ReactiveUI;

namespace Evrizo.App.ViewModels;

/// <summary>Editable flow-input rows for a run: a required input's value, or an optional one included explicitly.</summary>
public sealed class FlowRunInputRow : ReactiveObject
{
    private bool _include;
    private string _value;

    public FlowRunInputRow(PortDescriptor artifact)
    {
        Name = artifact.Name;
        Kind = artifact.Kind;
        IsOptional = !artifact.Required;
        // Required inputs start included, and GetValues keeps them whatever Include holds.
        _include = artifact.Required;
        _value = "";
    }

    public string Name { get; }

    public PortKind Kind { get; }

    public bool IsOptional { get; }

    public bool Include
    {
        get => _include;
        set => this.RaiseAndSetIfChanged(ref _include, value);
    }

    public string Value
    {
        get => _value;
        set => this.RaiseAndSetIfChanged(ref _value, value);
    }
}

/// <summary>Launch dialog model for flow inputs. Optional inputs are omitted unless explicitly included.</summary>
public sealed class FlowRunInputsViewModel : ReactiveObject
{
    public FlowRunInputsViewModel(IReadOnlyList<PortDescriptor> artifacts)
    {
        foreach (var artifact in artifacts)
        {
            Rows.Add(new FlowRunInputRow(artifact));
        }
    }

    public ObservableCollection<FlowRunInputRow> Rows { get; } = [];

    /// <summary>
    /// Keys are compared ordinally, and ToDictionary throws if two kept rows share a name.
    /// </summary>
    public IReadOnlyDictionary<string, object?> GetValues() =>
        Rows
            .Where(row => !row.IsOptional || row.Include)
            .ToDictionary(row => row.Name, Parse, StringComparer.Ordinal);

    private static object? Parse(FlowRunInputRow row)
    {
        if (row.Kind != PortKind.Json)
        {
            return row.Value;
        }

        try
        {
            return JsonNode.Parse(row.Value);
        }
        catch (System.Text.Json.JsonException)
        {
            // Malformed JSON such as "{a" is passed on as the text itself, so the launch does not
            // fail.
            return row.Value;
        }
    }
}
