using BrinoRex.AI.Abstractions;

namespace BrinoRex.AI.Runtime.Tools;

/// <summary>A fixed set of tools, found by ordinal name.</summary>
public sealed class BrinoRexToolRegistry(IEnumerable<IBrinoRexTool> tools) : IBrinoRexToolRegistry
{
    private readonly IReadOnlyList<IBrinoRexTool> _tools = tools?.ToArray() ?? throw new ArgumentNullException(nameof(tools));

    public IReadOnlyList<IBrinoRexTool> List() => _tools;

    public IBrinoRexTool? Find(string name)
        => _tools.FirstOrDefault(tool => string.Equals(tool.Name, name, StringComparison.Ordinal));
}
