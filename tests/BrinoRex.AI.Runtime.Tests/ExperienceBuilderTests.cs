/*
 * Feeds a fake run journal to the experience builder and checks the summary text it returns. The
 * first test pins the rule for each field, and the second pins the length cap.
 */
using BrinoRex.AI.Abstractions;

namespace BrinoRex.AI.Runtime.Tests;

public class ExperienceBuilderTests
{
    [Fact]
    public async Task Builds_outcome_tools_and_final_reply_from_the_journal()
    {
        var builder = new DefaultBrinoRexAgentExperienceBuilder(new FakeJournal(
            new BrinoRexAgentMessageCompletedEvent(new BrinoRexAgentMessage(BrinoRexAgentRole.Assistant, "first")),
            new BrinoRexAgentToolCallCompletedEvent(new BrinoRexAgentToolResult("search", true, "ok")),
            new BrinoRexAgentToolCallCompletedEvent(new BrinoRexAgentToolResult("shell", false, "exit 1")),
            new BrinoRexAgentToolCallFailedEvent("fetch", "timeout"),
            new BrinoRexAgentMessageCompletedEvent(new BrinoRexAgentMessage(BrinoRexAgentRole.Assistant, " done ")),
            new BrinoRexAgentMessageCompletedEvent(new BrinoRexAgentMessage(BrinoRexAgentRole.User, "ignored")),
            new BrinoRexAgentTurnCompletedEvent(new BrinoRexAgentTurnResult(BrinoRexAgentRunStatus.Completed)),
            new BrinoRexAgentTurnCancelledEvent()));

        var experience = await builder.BuildExperienceAsync("run-1");

        // Outcome is Cancelled because the cancel event is the last turn event. Shell counts as
        // failed because its result is unsuccessful. The final reply is the last assistant
        // message, trimmed, with the user message skipped.
        Assert.Equal(
            "Prior run experience (run run-1):\nOutcome: Cancelled\nTools succeeded: search\nTools failed: shell, fetch\nFinal reply: done",
            experience);
        // A blank run id yields null instead of a summary.
        Assert.Null(await builder.BuildExperienceAsync(" "));
    }

    [Fact]
    public async Task A_long_statement_is_cut_to_MaxLength_with_the_ellipsis()
    {
        // Twelve tool names of 101 or 102 characters, plus a 5000-character reply, push the text
        // past MaxLength, so it must be cut.
        var tools = Enumerable.Range(0, 12).Select(i => new BrinoRexAgentToolCallFailedEvent(new string('t', 100) + i, null));
        var builder = new DefaultBrinoRexAgentExperienceBuilder(new FakeJournal(
            [.. tools, new BrinoRexAgentMessageCompletedEvent(new BrinoRexAgentMessage(BrinoRexAgentRole.Assistant, new string('r', 5000)))]));

        var experience = await builder.BuildExperienceAsync("run-2");

        Assert.Equal(DefaultBrinoRexAgentExperienceBuilder.MaxLength, experience!.Length);
        Assert.EndsWith("…", experience);
    }
}
