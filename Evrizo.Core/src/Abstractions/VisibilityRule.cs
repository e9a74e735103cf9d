namespace Evrizo.Core.Abstractions;

/// <summary>
/// Shows a parameter only while the parameter <see cref="DependsOn"/> holds one of
/// <see cref="WhenValueIn"/>.
/// </summary>
public sealed record VisibilityRule(string DependsOn, IReadOnlyList<string> WhenValueIn)
{
    public VisibilityRule(string dependsOn, string value)
        : this(dependsOn, [value])
    {
    }
}
