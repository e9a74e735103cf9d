using System.ComponentModel;
using Evrizo.Ade.Sessions;
using Evrizo.Shared.Ade;

namespace Evrizo.Ade.Host;

public sealed partial class ConnectionDirectory
{
    /// <summary>
    /// The model edits of a connection: mark or unmark a model, add or remove one by hand, set its
    /// context size, or make it the default. Runs under <see cref="sync"/>.
    /// </summary>
    private void ChangeModel(ProviderConnection connection, AdeCommand command)
    {
        var id = command.Text?.Trim();
        if (string.IsNullOrEmpty(id)) throw new ArgumentException(AdeText.Format("RequiredField", AdeText.Get("Model")));
        var models = connection.Models.ToList();
        var index = models.FindIndex(m => m.Id == id);
        if (command.Action == "provider-add-model")
        {
            // A model typed by hand is meant to be used, so it is marked; one already listed is
            // only marked.
            if (index < 0) models.Add(new ProviderModel(id, Marked: true, Manual: true));
            else models[index] = models[index] with { Marked = true };
            Commit(connection, connection with { Models = models.ToArray() });
            return;
        }
        if (index < 0) throw new ArgumentException(UnavailableModelException.Unavailable);
        var model = models[index];
        switch (command.Action)
        {
            case "provider-mark":
                models[index] = model with { Marked = command.Marked };
                break;
            case "provider-remove-model":
                models.RemoveAt(index);
                break;
            case "provider-context":
                if (command.Context is < 1) throw new ArgumentException(AdeText.Get("ContextSizeMustBeAPositive"));
                models[index] = model with { Context = command.Context };
                break;
            case "provider-default":
                // Only a marked model is offered, so the default marks its model first; the
                // current default's effort is kept when the model has that level.
                if (!model.Marked)
                {
                    models[index] = model = model with { Marked = true };
                    Commit(connection, connection = connection with { Models = models.ToArray() });
                }
                SetDefault(connection.Choice(model, state.Default?.Effort));
                return;
        }
        Commit(connection, connection with { Models = models.ToArray() });
    }

    /// <summary>
    /// Looks for a local server that answers or a sign-in that is active; a kind found is returned
    /// with <see cref="ProviderKind.Found"/> set. A probe that fails leaves the kind as it was.
    /// </summary>
    private async Task<ProviderKind> DiscoverAsync(ProviderKind kind, CancellationToken ct)
    {
        kind = Describe(kind);
        using var bounded = CancellationTokenSource.CreateLinkedTokenSource(ct);
        bounded.CancelAfter(TimeSpan.FromSeconds(5));
        try
        {
            if (kind.Kind == "login")
                return await agent.AccountAsync("status", bounded.Token)
                    ? kind with { Found = AdeText.Get("SignedInToChatGPT") } : kind;
            var access = new ProviderAccess(kind.Preset) { Name = kind.Preset, Address = kind.Address, AllowHttp = true };
            var listing = await agent.ListAsync(new AgentRun(access), bounded.Token);
            return listing.Status == "ok" ? kind with { Found = AdeText.Get("ServerIsResponding") } : kind;
        }
        catch (Exception e) when (e is IOException or Win32Exception
            || e is OperationCanceledException && !ct.IsCancellationRequested)
        {
            return kind;
        }
    }
}
