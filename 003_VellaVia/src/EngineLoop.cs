using System.Collections.Concurrent;

namespace VellaVia;

/// <summary>
/// The playback engine's own thread: pipe messages and timer callbacks are posted here
/// and run one at a time, each to completion before the next.
/// </summary>
public sealed class EngineLoop : SynchronizationContext
	{
	private readonly BlockingCollection<(SendOrPostCallback Work, object? State)> _queue = new();

	/// <summary>
	/// The queue is unbounded and first in, first out. After Stop, adding throws
	/// InvalidOperationException.
	/// </summary>
	public override void Post(SendOrPostCallback d, object? state)
		=> _queue.Add((d, state));

	/// <summary>Waits until the queued item has run.</summary>
	public override void Send(SendOrPostCallback d, object? state)
		{
		using var done = new ManualResetEventSlim();
		// Setting the event in finally lets Send return even if the work throws. Run logs the
		// exception; the caller never sees it. Send must not be called on the loop thread, because
		// the item would queue behind the wait.
		Post(s => { try { d(s); } finally { done.Set(); } }, state);
		done.Wait();
		}

	/// <summary>Serves the queue on the calling thread until <see cref="Stop"/> finishes it.</summary>
	public void Run()
		{
		// Code run here that captures the current context, such as a silent playback, posts back
		// to this loop.
		SetSynchronizationContext(this);
		foreach (var (work, state) in _queue.GetConsumingEnumerable())
			{
			// A failing item is logged, and the next one still runs.
			try { work(state); }
			catch (Exception ex) { Log.Error("Playback engine: a task failed.", ex); }
			}
		}

	/// <summary>Takes no more work; <see cref="Run"/> returns once the queued work is done.</summary>
	public void Stop() => _queue.CompleteAdding();
	}
