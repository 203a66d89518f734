using System.Text.Json;
using BrinoRex.AI.Abstractions;

namespace BrinoRex.AI.Runtime.Usage;

/// <summary>
/// On-device usage ledger: one JSONL line per run, in a single file next to the run journal
/// (same desktop data directory). Persists across sessions; SaaS host can swap in a server-side
/// ledger via DI, no other code changes.
/// </summary>
public sealed class FileUsageLedger : IBrinoRexUsageLedger
{
    private const string FileName = "usage.jsonl";
    /// <summary>
    /// Copied from the journal options so ledger lines use the same JSON shape as the run journal.
    /// </summary>
    private static readonly JsonSerializerOptions SerializerOptions = new(BrinoRexRunJournalFormat.Options);

    private readonly string _root;
    private readonly string _path;
    private readonly SemaphoreSlim _gate = new(1, 1);
    private readonly IBrinoRexModelCatalog? _catalog;
    private readonly TimeProvider _time;

    public FileUsageLedger(string rootDirectory, IBrinoRexModelCatalog? catalog = null, TimeProvider? timeProvider = null)
    {
        _root = rootDirectory ?? throw new ArgumentNullException(nameof(rootDirectory));
        Directory.CreateDirectory(_root);
        _path = Path.Combine(_root, FileName);
        _catalog = catalog;
        _time = timeProvider ?? TimeProvider.System;
    }

    /// <summary>Fired after every appended record — the renderer's reactivity hook.</summary>
    public event Action? Changed;

    public async ValueTask RecordAsync(BrinoRexAgentRun run, BrinoRexAgentUsage usage, string? providerId = null, string? modelId = null, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(run);
        ArgumentNullException.ThrowIfNull(usage);
        var record = await UsageLedgerCore.CreateRecordAsync(run, usage, providerId, modelId, _catalog, _time, cancellationToken).ConfigureAwait(false);
        var line = JsonSerializer.Serialize(record, SerializerOptions);
        // Serialization happens before taking the gate so the lock covers only the file append;
        // concurrent appends are serialized so lines never interleave.
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // Recreated on every write so a data directory deleted after construction does not
            // make appends fail.
            Directory.CreateDirectory(_root);
            await File.AppendAllTextAsync(_path, line + Environment.NewLine, cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            _gate.Release();
        }
        // Raised outside the gate, so a handler that calls QueryAsync does not deadlock on the
        // non-reentrant semaphore.
        Changed?.Invoke();
    }

    public async ValueTask<IReadOnlyList<BrinoRexUsageAggregate>> QueryAsync(BrinoRexUsageQuery query, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(query);
        // Reads take the same gate as appends, so a query never sees a half-written last line from
        // this instance.
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var records = await LoadAsync(cancellationToken).ConfigureAwait(false);
            return UsageLedgerCore.Aggregate(records, query);
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Unreadable or locked files yield an empty list rather than an error, so a query reports zero
    /// usage instead of throwing.
    /// </summary>
    private async Task<IReadOnlyList<BrinoRexUsageRecord>> LoadAsync(CancellationToken cancellationToken)
    {
        if (!File.Exists(_path)) return [];
        string[] lines;
        try
        {
            lines = await File.ReadAllLinesAsync(_path, cancellationToken).ConfigureAwait(false);
        }
        catch (IOException)
        {
            return [];
        }
        catch (UnauthorizedAccessException)
        {
            return [];
        }
        var records = new List<BrinoRexUsageRecord>(lines.Length);
        foreach (var line in lines)
        {
            if (string.IsNullOrWhiteSpace(line)) continue;
            try
            {
                var record = JsonSerializer.Deserialize<BrinoRexUsageRecord>(line, SerializerOptions);
                // Records lacking a run or app id are dropped along with unparsable lines, so one
                // bad line never hides the rest.
                if (record is { RunId.Length: > 0, AppId.Length: > 0 })
                {
                    records.Add(record);
                }
            }
            catch (JsonException)
            {
                // Skip invalid lines (partial writes, manual edits)
            }
        }
        return records;
    }
}
