using System.Text.Json;
using System.Text.Json.Serialization;

namespace BrinoRex.AI.Abstractions;

[JsonPolymorphic(TypeDiscriminatorPropertyName = "type")]
[JsonDerivedType(typeof(BrinoRexAgentMessageCompletedEvent), "message.completed")]
[JsonDerivedType(typeof(BrinoRexAgentToolCallCompletedEvent), "tool.completed")]
[JsonDerivedType(typeof(BrinoRexAgentToolCallFailedEvent), "tool.failed")]
[JsonDerivedType(typeof(BrinoRexAgentTurnCompletedEvent), "turn.completed")]
[JsonDerivedType(typeof(BrinoRexAgentTurnFailedEvent), "turn.failed")]
[JsonDerivedType(typeof(BrinoRexAgentTurnCancelledEvent), "turn.cancelled")]
public abstract record BrinoRexAgentEvent;

public enum BrinoRexAgentRole
{
    System,
    User,
    Assistant,
    Tool,
}

public sealed record BrinoRexAgentMessage(BrinoRexAgentRole Role, string? Content);

public sealed record BrinoRexAgentToolResult(string ToolName, bool Succeeded, string? Content);

public sealed record BrinoRexAgentTurnResult(BrinoRexAgentRunStatus Status);

public sealed record BrinoRexAgentMessageCompletedEvent(BrinoRexAgentMessage Message) : BrinoRexAgentEvent;

public sealed record BrinoRexAgentToolCallCompletedEvent(BrinoRexAgentToolResult Result) : BrinoRexAgentEvent;

public sealed record BrinoRexAgentToolCallFailedEvent(string ToolName, string? Error) : BrinoRexAgentEvent;

public sealed record BrinoRexAgentTurnCompletedEvent(BrinoRexAgentTurnResult Result) : BrinoRexAgentEvent;

public sealed record BrinoRexAgentTurnFailedEvent(string? Error) : BrinoRexAgentEvent;

public sealed record BrinoRexAgentTurnCancelledEvent : BrinoRexAgentEvent;

/// <summary>Each element is one <see cref="BrinoRexAgentEvent"/> serialized with <see cref="BrinoRexRunJournalFormat.Options"/>.</summary>
public interface IRunJournalStore
{
    ValueTask<IReadOnlyList<JsonElement>> ReadEventsAsync(string runId, CancellationToken cancellationToken = default);
}

public static class BrinoRexRunJournalFormat
{
    /// <summary>Web defaults (camelCase) with enums written as strings.</summary>
    public static JsonSerializerOptions Options { get; } = new(JsonSerializerDefaults.Web)
    {
        Converters = { new JsonStringEnumConverter() },
    };

    /// <summary>Null for an entry that is not a known event.</summary>
    public static BrinoRexAgentEvent? Rehydrate(JsonElement entry)
    {
        try
        {
            return entry.Deserialize<BrinoRexAgentEvent>(Options);
        }
        catch (Exception exception) when (exception is JsonException or NotSupportedException)
        {
            return null;
        }
    }
}
