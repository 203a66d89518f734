using System.Collections.Concurrent;
using BrinoRex.AI.Abstractions;

namespace BrinoRex.AI.Runtime.Capabilities;

public sealed class InMemoryBrinoRexMcpSessionScopeRegistry : IBrinoRexMcpSessionScopeRegistry
{
    private readonly ConcurrentDictionary<string, BindingState> _bindings = new(StringComparer.Ordinal);

    /// <summary>
    /// Binds a session id to its scope and, optionally, to the tools the session sees.
    /// </summary>
    /// <param name="sessionId">The session id; surrounding white space is ignored.</param>
    /// <param name="scope">The scoped service provider.</param>
    /// <param name="toolSurface">The session's tools; null leaves the server's own tools in use.</param>
    /// <returns>A handle that removes this binding when disposed.</returns>
    public IDisposable Bind(string sessionId, IServiceProvider scope, IBrinoRexToolRegistry? toolSurface = null)
    {
        if (string.IsNullOrWhiteSpace(sessionId))
        {
            throw new ArgumentException("Session id is required.", nameof(sessionId));
        }

        ArgumentNullException.ThrowIfNull(scope);
        // Ids are trimmed here and in both lookups, so " a" and "a" reach the same entry; matching
        // stays ordinal and case-sensitive.
        string normalizedSessionId = sessionId.Trim();
        BindingState state = new(scope, toolSurface);
        // Binding an id again replaces its earlier state; the last bind wins.
        _bindings[normalizedSessionId] = state;
        return new Binding(_bindings, normalizedSessionId, state);
    }

    /// <summary>
    /// Looks up the scope bound to a session.
    /// </summary>
    /// <param name="sessionId">The session id; surrounding white space is ignored.</param>
    /// <param name="scope">The scoped service provider.</param>
    /// <returns><see langword="true"/> when the requested value is available; otherwise, <see langword="false"/>.</returns>
    public bool TryGetScope(string sessionId, out IServiceProvider? scope)
    {
        // A null or blank id returns false instead of throwing, unlike Bind.
        if (!string.IsNullOrWhiteSpace(sessionId)
            && _bindings.TryGetValue(sessionId.Trim(), out BindingState? state))
        {
            scope = state.Scope;
            return true;
        }

        scope = null;
        return false;
    }

    /// <summary>
    /// Looks up the tools bound to a session.
    /// </summary>
    /// <param name="sessionId">The session id; surrounding white space is ignored.</param>
    /// <param name="toolSurface">The session's tools.</param>
    /// <returns><see langword="true"/> when the requested value is available; otherwise, <see langword="false"/>.</returns>
    public bool TryGetToolSurface(string sessionId, out IBrinoRexToolRegistry? toolSurface)
    {
        if (!string.IsNullOrWhiteSpace(sessionId)
            && _bindings.TryGetValue(sessionId.Trim(), out BindingState? state)
            && state.ToolSurface is not null)
        {
            toolSurface = state.ToolSurface;
            return true;
        }

        toolSurface = null;
        return false;
    }

    private sealed record BindingState(IServiceProvider Scope, IBrinoRexToolRegistry? ToolSurface);

    private sealed class Binding : IDisposable
    {
        private readonly ConcurrentDictionary<string, BindingState> _bindings;
        private readonly string _sessionId;
        private readonly BindingState _state;
        private bool _disposed;

        public Binding(ConcurrentDictionary<string, BindingState> bindings, string sessionId, BindingState state)
        {
            _bindings = bindings;
            _sessionId = sessionId;
            _state = state;
        }

        /// <summary>
        /// Removes the binding this handle made.
        /// </summary>
        public void Dispose()
        {
            // A second Dispose does nothing. The flag is not synchronized, but a repeated
            // TryRemove of the same pair removes nothing more.
            if (_disposed)
            {
                return;
            }

            _disposed = true;
            // Removing only the exact key and state pair means an old handle cannot drop a newer
            // binding for the same session. If the id is bound twice, disposing the first handle
            // leaves the second in place.
            _bindings.TryRemove(new KeyValuePair<string, BindingState>(_sessionId, _state));
        }
    }
}
