// Command-line description of one window.
namespace Evrizo.Ade;

// PairedDesktop is not a command-line value.
internal sealed record LaunchOptions(string? Project, bool Background)
{
    /// <summary>
    /// Set after parsing; when present, Program starts that workspace once this window exits.
    /// </summary>
    public string? PairedDesktop { get; set; }
}
