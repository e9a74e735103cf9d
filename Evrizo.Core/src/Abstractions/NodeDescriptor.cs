namespace Evrizo.Core.Abstractions;

/// <summary>A node type's identity and catalogue text.</summary>
public sealed record NodeDescriptor
{
    /// <param name="Type">Stable type key written into flow files, e.g. <c>llm.chat</c>.</param>
    /// <param name="DisplayName">Name shown in palettes and on the canvas.</param>
    /// <param name="Description">One-line summary of what the node does.</param>
    /// <param name="Category">Palette group.</param>
    /// <param name="Icon">Optional glyph name for palettes.</param>
    public NodeDescriptor(string Type, string DisplayName, string Description, string Category, string? Icon = null)
    {
        TypeId = Type;
        this.DisplayName = DisplayName;
        this.Description = Description;
        this.Category = Category;
        this.Icon = Icon;
    }

    public string TypeId { get; init; }
    public string DisplayName { get; init; }
    public string Description { get; init; }
    public string Category { get; init; }
    public string? Icon { get; init; }
}
