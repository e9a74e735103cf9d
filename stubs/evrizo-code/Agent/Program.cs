// Stands in for the ADE's agent program evrizo-code, which is not available here. It keeps the
// program's command line and its stdio protocol; a reply is computed from the prompt, not asked of
// a model:
//   evrizo-code models [provider options]     prints the preset's model listing as JSON (a local or
//                                              custom server's once its address answers at all)
//   evrizo-code login [--active] | logout      the sign-in of login presets, kept as a file
//   evrizo-code acp [provider options] [--model M] [--effort E] [--context N] [--log-level L]
//               [--ade-sessions DIR]          session mode: JSON-RPC 2.0 on stdin/stdout (AcpAgent)
// Provider options: --provider P, --base-url URL, --allow-http, --api-key-env VAR (the variable
// holding the key; else the preset's own). The preset's parameter comes from its variable.
// Data (sessions, sign-in) lives in EVRIZO_CODE_DATA_DIR, else <local application data>/evrizo/code.
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;
using Evrizo.Code;
using EvrizoCode;

var values = new Dictionary<string, string>();
var switches = new HashSet<string>();
for (var i = 1; i < args.Length; i++)
{
    if (args[i] is "--allow-http" or "--active") switches.Add(args[i]);
    else if (args[i] is "--provider" or "--base-url" or "--api-key-env" or "--model" or "--effort" or "--context"
             or "--log-level" or "--ade-sessions" && i + 1 < args.Length) values[args[i]] = args[++i];
    else return Refuse($"Unrecognized command or argument '{args[i]}'.");
}
var data = Environment.GetEnvironmentVariable("EVRIZO_CODE_DATA_DIR") is { Length: > 0 } configured
    ? configured
    : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "evrizo", "code");
var signIn = Path.Combine(data, "login.json");

switch (args.FirstOrDefault())
{
    case "login" when switches.Contains("--active"):
        var active = File.Exists(signIn);
        Console.WriteLine(active ? "true" : "false");
        return active ? 0 : 1;
    case "login":
        Directory.CreateDirectory(data);
        File.WriteAllText(signIn, new JsonObject { ["signedIn"] = DateTimeOffset.UtcNow }.ToJsonString());
        return 0;
    case "logout":
        File.Delete(signIn);
        return 0;
    case "models" or "acp":
        break;
    default:
        return Refuse($"Unrecognized command or argument '{args.FirstOrDefault()}'.");
}

var provider = values.GetValueOrDefault("--provider") ?? "";
var preset = ProviderPreset.All.FirstOrDefault(p => p.Name == provider);
if (preset is null && provider != "custom") return Refuse($"Unknown provider '{provider}'.");
string? Variable(string? name) => name is null ? null : Environment.GetEnvironmentVariable(name) is { Length: > 0 } value ? value : null;
var parameter = Variable(preset?.ParameterVariable) ?? Variable(preset?.AlternateParameterVariable);
if (preset?.ParameterVariable is { } needed && parameter is null) return Refuse($"Set {needed}.");
var address = values.GetValueOrDefault("--base-url") ?? (preset?.ParameterIsAddress == true ? parameter : preset?.BaseUrl);
// A login preset's service is reached through its sign-in, so it needs no address.
if (address is null && preset?.UsesLogin != true) return Refuse("Give the API address with --base-url.");
if (address is not null)
{
    Uri endpoint;
    try { endpoint = ModelEndpoint.Root(address, allowHttp: true); }
    catch (ArgumentException ex) { return Refuse(ex.Message); }
    if (ModelEndpoint.NeedsConsent(endpoint) && !switches.Contains("--allow-http"))
        return Refuse($"Plain http to {endpoint.Host} needs --allow-http.");
}

// What the provider would refuse: a key preset without a key, a login preset signed out.
var key = values.TryGetValue("--api-key-env", out var keyVariable)
    ? Variable(keyVariable)
    : Variable(preset?.ApiKeyVariable) ?? Variable(preset?.AlternateKeyVariable);
var denied = preset is null ? null
    : preset.UsesLogin && !File.Exists(signIn) ? "Sign in with 'evrizo-code login' first."
    : preset.ApiKeyVariable is not null && key is null ? $"The provider {preset.Name} needs an API key."
    : null;

if (args[0] == "models")
{
    // A local or custom server is asked first; one that doesn't answer has nothing to list. A
    // custom endpoint's models can't be listed without its server; a refused access lists none.
    var (status, models) = (preset is null || preset.Local) && !await AnswersAsync(address!) ? ("unreachable", Array.Empty<string>())
        : preset is null ? ("no-list", [])
        : denied is not null ? ("key-rejected", [])
        : ("ok", preset.Models.ToArray());
    Console.WriteLine(new JsonObject
    {
        ["status"] = status,
        ["models"] = new JsonArray(models.Select(m => (JsonNode)m).ToArray()),
    }.ToJsonString());
    return status == "ok" ? 0 : 1;
}

var context = 128_000;
if (values.TryGetValue("--context", out var size) && !int.TryParse(size, NumberStyles.None, CultureInfo.InvariantCulture, out context))
    return Refuse($"'{size}' is not a context size.");
var settings = new Settings(values.GetValueOrDefault("--model") ?? "", context, denied, data,
    values.GetValueOrDefault("--ade-sessions"), values.GetValueOrDefault("--log-level") ?? "Information");
await new AcpAgent(settings).RunAsync();
return 0;

// Any HTTP reply within a short time counts as a server at the address.
static async Task<bool> AnswersAsync(string address)
{
    using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(3) };
    try
    {
        (await http.GetAsync(ModelEndpoint.Root(address, allowHttp: true))).Dispose();
        return true;
    }
    catch (Exception e) when (e is HttpRequestException or TaskCanceledException) { return false; }
}

static int Refuse(string message)
{
    Console.Error.WriteLine(message);
    return 2;
}
