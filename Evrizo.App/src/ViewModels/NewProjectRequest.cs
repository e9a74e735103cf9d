/*
 * Immutable record bundling the inputs for creating a project from a template.
 */
using Evrizo.Core.Project;

namespace Evrizo.App.ViewModels;

public sealed record NewProjectRequest(
    string ParentDirectory, string Name, string Description, ProjectTemplate Template, bool SafetyConfirmed);
