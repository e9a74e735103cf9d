using System.Collections.ObjectModel;
using System.Reactive;
using Evrizo.Infrastructure.Local;
using Evrizo.Shared.Ade;
using ReactiveUI;

namespace Evrizo.Ade;

/// <summary>One checkpoint round the host still holds, titled as its record says and grouped by
/// its project; an empty Project means it belongs to no folder.</summary>
public sealed record HostRound(string Project, string Title)
{
    /// <summary>The project it belongs to, "" when it has none.</summary>
    public string Project { get; init; } = Project;

    public string Title { get; init; } = Title;

    /// <summary>Its label in the list, project and title together when it has one.</summary>
    public string Label => Project.Length == 0 ? Title : new DirectoryInfo(Project).Name + " · " + Title;

    /// <summary>Reads one entry, "project / title" or a bare title.</summary>
    internal static HostRound Read(string entry)
    {
        // Ordinal search takes the first " / " only, so a title may itself contain " / ". For
        // example, "C:\work\app / round 2" gives Project "C:\work\app" and Title "round 2"; an
        // entry with no separator becomes a bare title.
        int at = entry.IndexOf(" / ", StringComparison.Ordinal);
        // The 3 skips the " / " separator itself. A separator at the very start gives an empty
        // Project, which is the same as belonging to no folder.
        return at < 0 ? new HostRound(Project: "", Title: entry) : new HostRound(entry[..at], entry[(at + 3)..]);
    }
}

/// <summary>One retention preset, named as its day count says; "0" is kept indefinitely.</summary>
public sealed record RetentionChoice(int Days)
{
    public int Days { get; init; } = Days;

    /// <summary>
    /// A day count of 0 means indefinitely, so it gets its own text instead of "0 days".
    /// </summary>
    public string Label => Days == 0 ? AdeText.Get("KeepIndefinitely") : AdeText.Format("RetentionDays", Days);
}

/// <summary>The settings tab: the session retention preset or indefinitely, the display language,
/// and the platform hooks the operating system can be given so it starts the Ade itself and stops
/// the sessions when it exits.</summary>
public sealed class SettingsViewModel : TabViewModel
{
    private bool autostart;

    private bool stop;

    private AdeLanguage language;

    private RetentionChoice retention;

    /// <summary>The session retention presets a choice is offered from.</summary>
    public RetentionChoice[] RetentionChoices { get; } = SessionRetention.Choices.Select(days => new RetentionChoice(days)).ToArray();

    /// <summary>The session providers' panel, shown behind the ProvidersSection control.</summary>
    public ProviderSettingsViewModel ProviderSettings { get; }

    private string status = "";

    private bool showProviders = true;

    public bool ShowProviders
    {
        get => showProviders;
        set => this.RaiseAndSetIfChanged(ref showProviders, value);
    }

    public string Status
    {
        get => status;
        private set => this.RaiseAndSetIfChanged(ref status, value);
    }

    /// <summary>The rounds the host currently holds, refreshed from its entries.</summary>
    public ObservableCollection<HostRound> Rounds { get; } = [];

    /// <summary>
    /// Entries are parsed before the update, so the collection is only ever given whole HostRound
    /// values.
    /// </summary>
    internal void UpdateRounds(string[] rounds) => CollectionItems.Update(Rounds, rounds.Select(HostRound.Read).ToArray());

    public bool Autostart
    {
        get => autostart;
        set => this.RaiseAndSetIfChanged(ref autostart, value);
    }

    public bool StopOnExit
    {
        get => stop;
        set => this.RaiseAndSetIfChanged(ref stop, value);
    }

    public ReactiveCommand<Unit, Unit> GeneralSection { get; }

    public ReactiveCommand<Unit, Unit> ProvidersSection { get; }

    public IReadOnlyList<AdeLanguage> Languages => AdeLanguage.Supported;

    public AdeLanguage Language
    {
        get => language;
        set => this.RaiseAndSetIfChanged(ref language, value);
    }

    public RetentionChoice Retention
    {
        get => retention;
        set => this.RaiseAndSetIfChanged(ref retention, value);
    }

    /// <summary>Only Linux has a freedesktop restart for an exit-kept sessions choice to reach, so
    /// only there can the choice be offered at all.</summary>
    public bool ShowExit => OperatingSystem.IsLinux();

    public ReactiveCommand<Unit, Unit> Apply { get; }

    public ShellViewModel Shell { get; }

    public SettingsViewModel(ShellViewModel shell, DesktopPolicy policy) : base(new("settings", "settings"), AdeText.Get("Settings"))
    {
        Shell = shell;
        // Only the day count is read from the stored retention, so the initial value is a fresh
        // record. Matching it against RetentionChoices relies on record value equality, not
        // identity.
        retention = new RetentionChoice(SessionRetention.Load(shell.StateRoot).Days);
        var prefs = shell.Workspace;
        // Resolve maps the stored code, which may be unknown or empty, onto a supported language.
        language = AdeLanguage.Resolve(prefs.Language);
        ProviderSettings = new ProviderSettingsViewModel(shell.ProviderCommand, shell.Isolated);
        GeneralSection = ReactiveCommand.Create(() => { ShowProviders = false; });
        ProvidersSection = ReactiveCommand.Create(() => { ShowProviders = true; });
        Autostart = prefs.Autostart;
        StopOnExit = prefs.StopOnExit;
        // The steps run in order, and the first one that throws stops the rest. A policy failure
        // leaves language and retention unsaved, while a retention failure comes after the
        // workspace has already been saved. Either way the message ends up in Status.
        Apply = ReactiveCommand.Create(() =>
        {
            try
            {
                // The operating system hooks go first, so the saved preferences never claim a
                // policy that failed to apply.
                policy.Configure(Autostart, StopOnExit);
                prefs.Language = Language.Code;
                shell.Save();
                new SessionRetention(Retention.Days).Save(shell.StateRoot);
                Status = AdeText.Get("SettingsSaved");
            }
            catch (Exception e)
            {
                Status = e.Message;
            }
        });
    }
}
