using Evrizo.Core.Abstractions;
using Evrizo.Shared.Ade;
using System;
using System.Linq;

namespace Evrizo.Ade.Host;

/// <summary>
/// Resolves credential names through the fallback credential store first and, when that
/// store does not know the name, through the keys of the configured provider connections.
/// Provider connection keys are read via <see cref="IConnectionKeys"/>.
/// </summary>
internal sealed class AdeFlowCredentialStore : ICredentialStore
{
    private readonly ICredentialStore _fallback;
    private readonly ISessionProviders _providers;
    private readonly IConnectionKeys _keys;

    public AdeFlowCredentialStore(
        ICredentialStore fallback, ISessionProviders providers, IConnectionKeys keys)
    {
        _fallback = fallback;
        _providers = providers;
        _keys = keys;
    }

    /// <summary>
    /// Resolve <paramref name="name"/> — first from the fallback store, then from the key of
    /// a provider connection whose preset or name matches it. Rethrows when neither has a value.
    /// </summary>
    public string Resolve(string name)
    {
        try { return _fallback.Resolve(name); }
        catch (CredentialNotFoundException)
        {
            // Only connections holding a key slot are considered, and the first match by preset or
            // by name wins, both compared without case.
            var connection = _providers.State.Connections
                .FirstOrDefault(c => c.KeySlot is not null
                    && (string.Equals(c.Access.Preset, name, StringComparison.OrdinalIgnoreCase)
                        || string.Equals(c.Access.Name, name, StringComparison.OrdinalIgnoreCase)));
            // An empty stored key counts as absent, so the original not-found exception reaches
            // the caller.
            if (connection?.KeySlot is not null)
                if (_keys.Read(connection.KeySlot) is { Length: > 0 } secret)
                    return secret;
            // A bare throw keeps the fallback store's exception and stack trace instead of a new
            // one.
            throw;
        }
    }
}
