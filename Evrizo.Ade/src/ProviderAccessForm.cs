// Builds a provider's form from its description.
using ReactiveUI;

namespace Evrizo.Ade;

public sealed class ProviderAccessForm : ReactiveObject
{
    private string name;

    private string address;

    private string parameter;

    public ProviderAccessForm(Shared.Ade.ProviderKind kind, Shared.Ade.ProviderConnection? previous, bool isolated = false)
    {
        Kind = kind;
        Connection = previous?.Id;
        Version = previous?.AccessVersion;
        var access = previous?.Access;
        name = access?.Name ?? "";

        StorageHint = isolated
            ? Shared.Ade.AdeText.Get("KeyStorageIsolated")
            : Shared.Ade.AdeText.Get("KeyStorageSystem");
        // Saved access values win over the kind's defaults, and empty strings fill anything still
        // missing.
        address = access?.Address ?? kind.Address ?? "";
        parameter = access?.Parameter ?? kind.ParameterDefault ?? "";
        AllowHttp = access?.AllowHttp ?? false;
        // Environment use is on only when the kind names an environment key; with no saved access
        // it defaults to true, which hides the key field through HasKey.
        UseEnvironment = kind.EnvironmentKey is { } && (access?.UseEnvironment ?? true);
    }

    public Shared.Ade.ProviderKind Kind { get; }

    public string? Connection { get; }

    public long? Version { get; }

    public bool Custom => Kind.Kind == "custom";

    // The base URL is user data only where the Kind says so (`custom`, `local`).
    public bool HasAddress => Custom || Kind.Kind == "local";

    // Cloud providers authenticate with an API key; local ones only name endpoints.
    public bool Local => Kind.Kind == "local";

    public bool Login => Kind.Kind == "login";

    public bool HasParameter => Kind.ParameterLabel is not null;

    /// <summary>
    /// The key field shows only when the environment key is not used, and then only for custom
    /// endpoints or kinds that declare a KeyVariable.
    /// </summary>
    public bool HasKey => !UseEnvironment && (Custom || Kind.KeyVariable is { });

    public string KeyLabel => Custom
        ? Shared.Ade.AdeText.Get("OptionalApiKey")
        : Shared.Ade.AdeText.Get("APIKey");

    public string EnvironmentMessage => Shared.Ade.AdeText.Get("EnvironmentKeyFound") + Kind.EnvironmentKey;

    public bool UseEnvironment { get; private set; }

    public string Name
    {
        get => name;
        // Title is derived from Name for custom kinds, so its change is raised here too.
        set { this.RaiseAndSetIfChanged(ref name, value); this.RaisePropertyChanged(nameof(Title)); }
    }

    public string Title => Custom
        ? string.IsNullOrWhiteSpace(Name) ? Shared.Ade.AdeText.Get("CustomEndpoint") : Name
        : Kind.Preset;

    public string ModelsHint => Login
        ? Shared.Ade.AdeText.Get("ModelsAfterSignIn")
        : Shared.Ade.AdeText.Get("ModelsAfterConnection");

    public string StorageHint { get; }

    public bool AllowHttp { get; set; }

    public string Address
    {
        get => address;
        // WarnHttp reads Address or Parameter depending on HasAddress, so both setters re-raise
        // it.
        set { this.RaiseAndSetIfChanged(ref address, value); this.RaisePropertyChanged(nameof(WarnHttp)); }
    }

    public string Parameter
    {
        get => parameter;
        set { this.RaiseAndSetIfChanged(ref parameter, value); this.RaisePropertyChanged(nameof(WarnHttp)); }
    }

    /// <summary>
    /// A plain-http remote host warns, while http to a loopback host, https URLs and text that is
    /// not an absolute URI do not.
    /// </summary>
    public bool WarnHttp => Uri.TryCreate(HasAddress ? Address : Parameter, UriKind.Absolute, out var address)
        && address.Scheme == Uri.UriSchemeHttp && !address.IsLoopback;

    public string Secret { get; set; } = "";

    /// <summary>
    /// Switches from the environment key to a typed key; HasKey is raised as well, since it depends
    /// on UseEnvironment.
    /// </summary>
    public void OwnKey()
    {
        UseEnvironment = false;
        this.RaisePropertyChanged(nameof(UseEnvironment));
        this.RaisePropertyChanged(nameof(HasKey));
    }

    /// <summary>
    /// The snapshot takes Kind.Preset and the edited fields; Secret, Connection and Version are not
    /// part of it.
    /// </summary>
    public Shared.Ade.ProviderAccess Read() => new(Kind.Preset)
    {
        Name = Name,
        Address = Address,
        Parameter = Parameter,
        AllowHttp = AllowHttp,
        UseEnvironment = UseEnvironment,
    };
}
