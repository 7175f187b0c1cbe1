/*
 * Posts actions to Avalonia's UI thread, and reports it unavailable with no application or once
 * shutdown starts.
 */
using Avalonia.Threading;

namespace VellaVia.Mac;

/// <summary>The core's way onto Avalonia's UI thread.</summary>
public sealed class AvaloniaDispatcher : IUiDispatcher
{
    /// <summary>
    /// Volatile, so threads calling IsAvailable see the shutdown flag.
    /// </summary>
    private static volatile bool _closing;

    static AvaloniaDispatcher() => Dispatcher.UIThread.ShutdownStarted += (_, _) => _closing = true;

    public bool IsAvailable => Avalonia.Application.Current != null && !_closing;

    public void Post(Action action) => Dispatcher.UIThread.Post(action);
}
