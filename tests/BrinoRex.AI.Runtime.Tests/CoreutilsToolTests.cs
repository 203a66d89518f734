using System.Text.Json.Nodes;
using BrinoRex.AI.Runtime.Tools;
using BrinoRex.Stubs;

namespace BrinoRex.AI.Runtime.Tests;

public class CoreutilsToolTests
{
    static readonly BrinoRexCoreutilsTool Tool = new(new ShellCoreutilsRunner());

    [Fact]
    public async Task Runs_a_pipe_over_request_files_and_stdin()
    {
        var result = await Tool.InvokeAsync(new JsonObject
        {
            ["command"] = "sort a.txt | head -n 1; tr a-z A-Z",
            ["files"] = new JsonObject { ["a.txt"] = "b\na\n" },
            ["stdin"] = "hi",
        });

        Assert.Equal(("coreutils-run", true, "a\nHI"), (result.ToolName, result.Succeeded, result.Content));
    }

    [Fact]
    public async Task A_failing_command_returns_stdout_then_stderr_cut_to_the_limit()
    {
        var full = await Tool.InvokeAsync(new JsonObject { ["command"] = "echo out; echo err >&2; exit 3" });
        var cut = await Tool.InvokeAsync(new JsonObject { ["command"] = "echo out; echo err >&2", ["maxOutputChars"] = 5 });

        Assert.Equal((false, "out\nerr\n"), (full.Succeeded, full.Content));
        Assert.Equal((true, "out\ne"), (cut.Succeeded, cut.Content));
    }

    [Fact]
    public async Task Blank_commands_too_long_inputs_and_slow_runs_fail()
    {
        var tool = new BrinoRexCoreutilsTool(new ShellCoreutilsRunner(), new() { MaxInputChars = 10, Timeout = TimeSpan.FromMilliseconds(300) });

        var blank = await tool.InvokeAsync(new JsonObject { ["command"] = " " });
        var tooLong = await tool.InvokeAsync(new JsonObject { ["command"] = "cat x", ["files"] = new JsonObject { ["x"] = "123456" } });
        var slow = await tool.InvokeAsync(new JsonObject { ["command"] = "sleep 30" });

        Assert.Equal((false, "A command is required."), (blank.Succeeded, blank.Content));
        Assert.False(tooLong.Succeeded);
        Assert.Contains("limit of 10 characters", tooLong.Content);
        Assert.False(slow.Succeeded);
        Assert.Contains("timed out", slow.Content);
    }
}
