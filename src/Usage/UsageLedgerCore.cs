using System.Globalization;
using BrinoRex.AI.Abstractions;

namespace BrinoRex.AI.Runtime.Usage;

/// <summary>Record building, grouping and filtering shared by the usage ledgers.</summary>
internal static class UsageLedgerCore
{
    private const decimal TokensPerMillion = 1_000_000m;

    public static async ValueTask<BrinoRexUsageRecord> CreateRecordAsync(
        BrinoRexAgentRun run,
        BrinoRexAgentUsage usage,
        string? providerId,
        string? modelId,
        IBrinoRexModelCatalog? catalog,
        TimeProvider time,
        CancellationToken cancellationToken)
    {
        decimal? cost = null;
        if (catalog is not null && providerId is not null && modelId is not null)
        {
            var models = await catalog.ListAsync(cancellationToken).ConfigureAwait(false);
            var descriptor = models.FirstOrDefault(c =>
                string.Equals(c.ProviderId, providerId, StringComparison.Ordinal)
                && string.Equals(c.ModelId, modelId, StringComparison.Ordinal))?.Descriptor;
            // A missing price side counts as 0; a model with no price at all has no cost.
            if (descriptor is not null && (descriptor.InputCostPerMTok is not null || descriptor.OutputCostPerMTok is not null))
            {
                cost = (usage.InputTokens * (descriptor.InputCostPerMTok ?? 0m)
                        + usage.OutputTokens * (descriptor.OutputCostPerMTok ?? 0m)) / TokensPerMillion;
            }
        }

        return new BrinoRexUsageRecord
        {
            RunId = run.RunId,
            AppId = run.AppId,
            AgentId = run.AgentId ?? "",
            ProviderId = providerId,
            ModelId = modelId,
            Day = DateOnly.FromDateTime(time.GetUtcNow().UtcDateTime),
            InputTokens = usage.InputTokens,
            OutputTokens = usage.OutputTokens,
            CostUsd = cost,
        };
    }

    public static string GroupKey(string appId, string agentId, string? providerId, DateOnly day)
        => string.Join('|', appId, agentId, providerId ?? "", day.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));

    public static bool Matches(BrinoRexUsageQuery query, string appId, string agentId, string? providerId, DateOnly day)
        => (query.AppId is null || string.Equals(query.AppId, appId, StringComparison.Ordinal))
           && (query.AgentId is null || string.Equals(query.AgentId, agentId, StringComparison.Ordinal))
           && (query.ProviderId is null || string.Equals(query.ProviderId, providerId, StringComparison.Ordinal))
           && (query.From is null || day >= query.From)
           && (query.To is null || day <= query.To);

    public static IReadOnlyList<BrinoRexUsageAggregate> Aggregate(IEnumerable<BrinoRexUsageRecord> records, BrinoRexUsageQuery query)
        => records
            .Where(record => Matches(query, record.AppId, record.AgentId, record.ProviderId, record.Day))
            .GroupBy(record => GroupKey(record.AppId, record.AgentId, record.ProviderId, record.Day), StringComparer.Ordinal)
            .Select(group =>
            {
                var first = group.First();
                var costs = group.Where(record => record.CostUsd is not null).ToList();
                return new BrinoRexUsageAggregate
                {
                    Key = group.Key,
                    AppId = first.AppId,
                    AgentId = first.AgentId,
                    ProviderId = first.ProviderId,
                    Day = first.Day,
                    InputTokens = group.Sum(record => record.InputTokens),
                    OutputTokens = group.Sum(record => record.OutputTokens),
                    // Null when no record had a cost, as in the in-memory ledger.
                    CostUsd = costs.Count > 0 ? costs.Sum(record => record.CostUsd!.Value) : null,
                    Runs = group.Select(record => record.RunId).Distinct(StringComparer.Ordinal).Count(),
                };
            })
            .OrderBy(aggregate => aggregate.Key, StringComparer.Ordinal)
            .ToArray();
}
