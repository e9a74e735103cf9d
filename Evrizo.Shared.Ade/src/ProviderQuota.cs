/*
 * Pairs request and token usage, each given as a used count against a limit.
 */
namespace Evrizo.Shared.Ade;

public sealed record ProviderQuota(
    QuotaLimit Requests,
    QuotaLimit Tokens);

public sealed record QuotaLimit(long Used, long Limit);
