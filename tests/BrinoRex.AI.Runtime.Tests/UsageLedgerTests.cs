/*
 * Records four usage entries into the in-memory and file ledgers, then checks the daily rows they
 * roll up, with costs taken from the catalog. The fixed clock puts every record on Today. The file
 * test also checks that a fresh instance reads back identical rows.
 */
using BrinoRex.AI.Abstractions;
using BrinoRex.AI.Runtime.Usage;

namespace BrinoRex.AI.Runtime.Tests;

public class UsageLedgerTests
{
    static readonly DateOnly Today = new(2026, 12, 13);
    static readonly FixedTime Time = new(new DateTimeOffset(2026, 12, 13, 23, 30, 0, TimeSpan.Zero));
    static readonly FakeCatalog Catalog = new(
        new BrinoRexModelCandidate("openai", "big", new() { InputCostPerMTok = 10, OutputCostPerMTok = 20 }),
        new BrinoRexModelCandidate("openai", "half", new() { InputCostPerMTok = 4 }),
        new BrinoRexModelCandidate("local", "llama", new()));

    /// <summary>
    /// Returns how many times Changed fired, which is once per RecordAsync call.
    /// </summary>
    static async Task<int> RecordRunsAsync(IBrinoRexUsageLedger ledger)
    {
        var changed = 0;
        ledger.Changed += () => changed++;
        var run = new BrinoRexAgentRun("r1", "a1", "writer", BrinoRexAgentRunStatus.Completed);
        await ledger.RecordAsync(run, new BrinoRexAgentUsage(1_000_000, 500_000), "openai", "big");
        // No model id is given, so this entry adds tokens but no cost.
        await ledger.RecordAsync(run, new BrinoRexAgentUsage(100, 0), "openai");
        await ledger.RecordAsync(run with { RunId = "r2" }, new BrinoRexAgentUsage(500_000, 7), "openai", "half");
        await ledger.RecordAsync(new BrinoRexAgentRun("r3", "a2", null, BrinoRexAgentRunStatus.Failed), new BrinoRexAgentUsage(5, 5), "local", "llama");
        return changed;
    }

    [Fact]
    public async Task InMemory_ledger_rolls_up_runs_by_app_with_catalog_cost()
    {
        var ledger = new InMemoryUsageLedger(Catalog, Time);

        Assert.Equal(4, await RecordRunsAsync(ledger));

        var a1 = Assert.Single(await ledger.QueryAsync(new() { AppId = "a1" }));
        Assert.Equal(("writer", "openai", Today), (a1.AgentId, a1.ProviderId, a1.Day));
        // r1 and r2 give 1,000,000 + 100 + 500,000 input tokens. They count as two runs, since
        // r1's two entries count once.
        Assert.Equal((1_500_100L, 500_007L, 2), (a1.InputTokens, a1.OutputTokens, a1.Runs));
        // Cost is 1M × 10 + 0.5M × 20 = 20 for big, plus 0.5M × 4 = 2 for half, whose missing
        // output price adds nothing.
        Assert.Equal(22m, a1.CostUsd);
        var a2 = Assert.Single(await ledger.QueryAsync(new() { AppId = "a2" }));
        // A null agent becomes an empty string, and a model with no prices gives a null cost.
        Assert.Equal(("", null, 1), (a2.AgentId, a2.CostUsd, a2.Runs));
        Assert.Empty(await ledger.QueryAsync(new() { From = Today.AddDays(1) }));
        Assert.Equal(2, (await ledger.QueryAsync(new() { From = Today, To = Today })).Count);
    }

    [Fact]
    public async Task File_ledger_gives_the_in_memory_rows_and_keeps_them_for_a_new_instance()
    {
        var folder = Directory.CreateTempSubdirectory("brinorex-usage-").FullName;
        try
        {
            var memory = new InMemoryUsageLedger(Catalog, Time);
            var file = new FileUsageLedger(folder, Catalog, Time);
            await RecordRunsAsync(memory);

            Assert.Equal(4, await RecordRunsAsync(file));

            var expected = await memory.QueryAsync(new());
            Assert.Equal(2, expected.Count);
            Assert.Equal(expected, await file.QueryAsync(new()));
            // Built without a catalog or clock, the new instance still matches, so costs and days
            // come from what the first instance wrote.
            Assert.Equal(expected, await new FileUsageLedger(folder).QueryAsync(new()));
            Assert.Equal(expected.Where(r => r.AppId == "a2"), await file.QueryAsync(new() { AppId = "a2", ProviderId = "local" }));
        }
        finally
        {
            Directory.Delete(folder, recursive: true);
        }
    }
}
