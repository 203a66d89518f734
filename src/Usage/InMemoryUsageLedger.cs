/*
 * Keeps per-process usage totals grouped by app, agent, provider and day, and answers queries from
 * snapshots of those groups. RecordAsync has UsageLedgerCore build a normalized record using the
 * optional catalog and the clock. It then derives a group key and adds the record to that key's
 * bucket, creating the bucket on first use, and raises Changed. QueryAsync filters buckets through
 * UsageLedgerCore.Matches and returns their snapshots sorted by key. Each bucket locks itself, so
 * concurrent records for one key accumulate consistently.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using BrinoRex.AI.Abstractions;

namespace BrinoRex.AI.Runtime.Usage;

/// <summary>In-process rollup ledger. Contents reset when the process exits.</summary>
public sealed class InMemoryUsageLedger : IBrinoRexUsageLedger
{
    private readonly IBrinoRexModelCatalog? _catalog;
    private readonly TimeProvider _time;
    /// <summary>
    /// Ordinal comparison keeps keys that differ only by case in separate buckets.
    /// </summary>
    private readonly ConcurrentDictionary<string, Bucket> _buckets = new(StringComparer.Ordinal);

    public InMemoryUsageLedger(
        IBrinoRexModelCatalog? catalog = null,
        TimeProvider? timeProvider = null)
    {
        _catalog = catalog;
        // Defaults to the system clock, and the clock is passed to record creation, so tests can
        // inject a fixed time.
        _time = timeProvider ?? TimeProvider.System;
    }

    /// <summary>Raised after each recorded usage event.</summary>
    public event Action? Changed;

    /// <inheritdoc />
    public async ValueTask RecordAsync(
        BrinoRexAgentRun run,
        BrinoRexAgentUsage usage,
        string? providerId = null,
        string? modelId = null,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(run);
        ArgumentNullException.ThrowIfNull(usage);
        var record = await UsageLedgerCore.CreateRecordAsync(
            run,
            usage,
            providerId,
            modelId,
            _catalog,
            _time,
            cancellationToken).ConfigureAwait(false);
        var key = UsageLedgerCore.GroupKey(record.AppId, record.AgentId, record.ProviderId, record.Day);
        // Under contention GetOrAdd may run the factory twice, but only one bucket is stored and
        // Add runs on that one, so no record is dropped.
        _buckets.GetOrAdd(key, _ => new Bucket(key, record.AppId, record.AgentId, record.ProviderId, record.Day)).Add(record);
        // Runs synchronously on the recording caller's thread after the totals are updated.
        Changed?.Invoke();
    }

    /// <inheritdoc />
    public ValueTask<IReadOnlyList<BrinoRexUsageAggregate>> QueryAsync(
        BrinoRexUsageQuery query,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(query);
        // Each bucket is snapshotted under its own lock, but buckets are read one by one, so a
        // concurrent record may appear in some rows and not others.
        IReadOnlyList<BrinoRexUsageAggregate> rows = _buckets.Values
            .Where(bucket => UsageLedgerCore.Matches(
                query,
                bucket.AppId,
                bucket.AgentId,
                bucket.ProviderId,
                bucket.Day))
            .Select(bucket => bucket.Snapshot())
            .OrderBy(aggregate => aggregate.Key, StringComparer.Ordinal)
            .ToArray();
        return ValueTask.FromResult(rows);
    }

    private sealed class Bucket
    {
        private readonly string _key;
        private readonly object _gate = new();
        /// <summary>
        /// A run that records several times in one bucket counts once in Runs.
        /// </summary>
        private readonly HashSet<string> _runIds = new(StringComparer.Ordinal);
        private long _inputTokens;
        private long _outputTokens;
        private decimal _costUsd;
        /// <summary>
        /// Separates "no priced record" from a zero total: records with costs null and 0.5 give
        /// 0.5, while only null costs give null.
        /// </summary>
        private bool _hasCost;

        public Bucket(
            string key,
            string appId,
            string agentId,
            string? providerId,
            DateOnly day)
        {
            _key = key;
            AppId = appId;
            AgentId = agentId;
            ProviderId = providerId;
            Day = day;
        }

        public string AppId { get; }

        public string AgentId { get; }

        public string? ProviderId { get; }

        public DateOnly Day { get; }

        public void Add(BrinoRexUsageRecord record)
        {
            lock (_gate)
            {
                _inputTokens += record.InputTokens;
                _outputTokens += record.OutputTokens;
                if (record.CostUsd is { } cost)
                {
                    _costUsd += cost;
                    _hasCost = true;
                }
                _runIds.Add(record.RunId);
            }
        }

        public BrinoRexUsageAggregate Snapshot()
        {
            lock (_gate)
            {
                return new BrinoRexUsageAggregate
                {
                    Key = _key,
                    AppId = AppId,
                    AgentId = AgentId,
                    ProviderId = ProviderId,
                    Day = Day,
                    InputTokens = _inputTokens,
                    OutputTokens = _outputTokens,
                    CostUsd = _hasCost ? _costUsd : null,
                    Runs = _runIds.Count
                };
            }
        }
    }
}
