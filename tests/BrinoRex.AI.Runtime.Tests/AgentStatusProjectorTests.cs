using BrinoRex.AI.Abstractions;
using BrinoRex.AI.Runtime.Agents;

namespace BrinoRex.AI.Runtime.Tests;

public class AgentStatusProjectorTests
{
    [Fact]
    public async Task Snapshot_projects_idle_running_blocked_and_unrostered_agents()
    {
        var projector = new AgentStatusProjector(
            new FakeDirectory("idle", "busy", "waiting"),
            new FakeOrchestrator(
                new BrinoRexAgentRun("r0", "app", "idle", BrinoRexAgentRunStatus.Completed),
                new BrinoRexAgentRun("r1", "app", "busy", BrinoRexAgentRunStatus.Running),
                new BrinoRexAgentRun("r2", "app", "waiting", BrinoRexAgentRunStatus.Running),
                new BrinoRexAgentRun("r3", "app", "waiting", BrinoRexAgentRunStatus.Created),
                new BrinoRexAgentRun("r4", "app", "stray", BrinoRexAgentRunStatus.Created)),
            new FakeApprovals("r3", "r0"));

        var snapshot = await projector.SnapshotAsync();

        Assert.Equal(["idle", "busy", "waiting", "stray"], snapshot.Select(s => s.AgentId));
        Assert.Equal(
            [BrinoRexAgentActivityState.Idle, BrinoRexAgentActivityState.Running, BrinoRexAgentActivityState.Blocked, BrinoRexAgentActivityState.Running],
            snapshot.Select(s => s.State));
        Assert.Equal(["r1"], snapshot[1].ActiveRunIds);
        Assert.Equal(["r2", "r3"], snapshot[2].ActiveRunIds);
    }
}
