using System.Text;
using BrinoRex.AI.Abstractions;

namespace BrinoRex.AI.Runtime;

/// <summary>
/// Builds bounded actionable experience from a prior journal — outcome, succeeded/failed tools, and
/// the final reply — for the caller to append to a new attempt's instructions.
/// </summary>
/// <remarks>
/// Deliberately not the generic goal/outcome summary and not a transcript replay (which would
/// replay stale context and re-propose completed work).
/// </remarks>
public sealed class DefaultBrinoRexAgentExperienceBuilder(IRunJournalStore journal) : IBrinoRexAgentExperienceBuilder
{
    /// <summary>Maximum length of the experience statement.</summary>
    public const int MaxLength = 1500;

    const int MaxFinalMessageLength = 1000;
    const int MaxToolNames = 12;

    readonly IRunJournalStore _journal = journal ?? throw new ArgumentNullException(nameof(journal));

    /// <inheritdoc/>
    public async ValueTask<string?> BuildExperienceAsync(string priorRunId, CancellationToken cancellationToken = default)
    {
        // A blank run id or an empty journal yields null rather than a header with no content.
        if (string.IsNullOrWhiteSpace(priorRunId))
        {
            return null;
        }

        var events = await _journal.ReadEventsAsync(priorRunId, cancellationToken).ConfigureAwait(false);
        if (events.Count == 0)
        {
            return null;
        }

        string? outcome = null;
        string? finalReply = null;
        var succeeded = new List<string>();
        var failed = new List<string>();

        // Events are read in journal order and later ones overwrite earlier ones, so the last
        // non-blank assistant message becomes the final reply and the last turn event decides the
        // outcome.
        foreach (var entry in events)
        {
            switch (BrinoRexRunJournalFormat.Rehydrate(entry))
            {
                case BrinoRexAgentMessageCompletedEvent msg
                    when !string.IsNullOrWhiteSpace(msg.Message.Content)
                         && msg.Message.Role == BrinoRexAgentRole.Assistant:
                    finalReply = msg.Message.Content;
                    break;
                case BrinoRexAgentToolCallCompletedEvent done:
                    // A tool that both succeeded and failed across calls is listed in both
                    // buckets.
                    AddToolName(done.Result.Succeeded ? succeeded : failed, done.Result.ToolName);
                    break;
                case BrinoRexAgentToolCallFailedEvent fail:
                    AddToolName(failed, fail.ToolName);
                    break;
                case BrinoRexAgentTurnCompletedEvent turn:
                    outcome = turn.Result.Status.ToString();
                    break;
                case BrinoRexAgentTurnFailedEvent:
                    outcome = "Failed";
                    break;
                case BrinoRexAgentTurnCancelledEvent:
                    outcome = "Cancelled";
                    break;
            }
        }

        var builder = new StringBuilder();
        builder.Append("Prior run experience (run ").Append(priorRunId).Append("):");
        if (outcome is not null)
        {
            builder.Append("\nOutcome: ").Append(outcome);
        }
        if (succeeded.Count > 0)
        {
            builder.Append("\nTools succeeded: ").Append(string.Join(", ", succeeded));
        }
        if (failed.Count > 0)
        {
            builder.Append("\nTools failed: ").Append(string.Join(", ", failed));
        }
        if (!string.IsNullOrWhiteSpace(finalReply))
        {
            // The reply is cut to 1,000 characters first, which leaves room for the header and
            // tool lines under the overall cap.
            builder.Append("\nFinal reply: ").Append(Truncate(finalReply.Trim(), MaxFinalMessageLength));
        }

        // Truncate keeps the ellipsis inside the cap: a 1,800-character statement comes back as
        // 1,499 characters plus "…", 1,500 in all.
        return Truncate(builder.ToString(), MaxLength);
    }

    static void AddToolName(List<string> bucket, string? toolName)
    {
        // Each bucket keeps first-seen order, skips exact (case-sensitive) duplicates and stops at
        // twelve distinct names; later names are dropped.
        if (string.IsNullOrWhiteSpace(toolName) || bucket.Count >= MaxToolNames || bucket.Contains(toolName))
        {
            return;
        }

        bucket.Add(toolName);
    }

    static string Truncate(string value, int max) =>
        value.Length <= max ? value : value[..(max - 1)] + "…";
}
