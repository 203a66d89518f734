/*
 * Exercises binding a service scope and an optional tool surface to a session id, lookup with
 * padded ids, and removal through the handle that Bind returns.
 */
using BrinoRex.AI.Runtime.Capabilities;
using BrinoRex.AI.Runtime.Tools;

namespace BrinoRex.AI.Runtime.Tests;

public class SessionScopeRegistryTests
{
    [Fact]
    public void Binds_finds_padded_ids_and_an_old_handle_keeps_a_newer_binding()
    {
        var registry = new InMemoryBrinoRexMcpSessionScopeRegistry();
        IServiceProvider first = new NoServices(), second = new NoServices();
        var surface = new BrinoRexToolRegistry([]);

        var oldHandle = registry.Bind("s1", first, surface);
        Assert.True(registry.TryGetScope("  s1 ", out var scope));
        Assert.Same(first, scope);
        Assert.True(registry.TryGetToolSurface("s1", out var tools));
        Assert.Same(surface, tools);

        var newHandle = registry.Bind(" s1", second);
        // Rebinding replaced the entry, so disposing the older handle leaves the newer binding in
        // place, and that binding has no tool surface.
        oldHandle.Dispose();
        Assert.True(registry.TryGetScope("s1", out scope));
        Assert.Same(second, scope);
        Assert.False(registry.TryGetToolSurface("s1", out _));

        newHandle.Dispose();
        Assert.False(registry.TryGetScope("s1", out _));
        // A blank id is rejected.
        Assert.Throws<ArgumentException>(() => registry.Bind(" ", first));
    }
}
