/*
 * Runs map jobs on one background thread and passes results back to whoever calls Drain. Loop
 * takes posted jobs first, and when none are queued it asks NextTile for one. When that yields
 * nothing, it waits on _gate for up to 250 ms or until Post, Nudge or Dispose pulses it. Return
 * queues actions that Drain later runs, at most max per call, on the calling thread, and any
 * failure is caught and reported through _error.
 */
using System;
using System.Collections.Generic;
using System.Threading;

namespace PeldeBex.Cartographer.Map;

internal sealed class Worker : IDisposable
{
    private readonly Thread _thread;
    private volatile bool _stop;

    private readonly object _gate = new object();
    private readonly Queue<Action> _jobs = new Queue<Action>();
    private readonly Queue<Action> _done = new Queue<Action>();
    private readonly Action<string> _error;

    public Func<Action> NextTile;

    public Worker(Action<string> error)
    {
        var seen = new HashSet<string>();
        // Reports each kind of failure once, where the kind is the text before the first colon.
        // For example, every "A map job failed: …" after the first is dropped whatever exception
        // follows.
        _error = msg =>
        {
            int colon = msg.IndexOf(':');
            string kind = colon > 0 ? msg.Substring(0, colon) : msg;
            bool first;
            lock (seen) first = seen.Add(kind);
            if (first) error(msg + " (further failures of this kind are not logged)");
        };
        _thread = new Thread(Loop) { IsBackground = true, Name = "Cartographer", Priority = ThreadPriority.BelowNormal };
        _thread.Start();
    }

    public int Pending { get { lock (_gate) return _jobs.Count; } }

    public bool Busy { get; private set; }

    public void Post(Action job)
    {
        lock (_gate) { _jobs.Enqueue(job); Monitor.Pulse(_gate); }
    }

    public void Nudge() { lock (_gate) Monitor.Pulse(_gate); }

    public void Return(Action onMain)
    {
        lock (_gate) _done.Enqueue(onMain);
    }

    public void Drain(int max)
    {
        for (int i = 0; i < max; i++)
        {
            Action a;
            lock (_gate)
            {
                if (_done.Count == 0) return;
                a = _done.Dequeue();
            }
            try { a(); }
            catch (Exception e) { _error("A map result failed on the main thread: " + e); }
        }
    }

    private void Loop()
    {
        while (!_stop)
        {
            Action job = null;
            lock (_gate)
            {
                if (_jobs.Count > 0) job = _jobs.Dequeue();
            }
            if (job == null)
            {
                try { job = NextTile?.Invoke(); }
                catch (Exception e) { _error("Choosing the next tile failed: " + e); }
            }
            if (job == null)
            {
                // The queue is re-checked under the lock, so a job posted since the earlier check
                // is run instead of waited past.
                lock (_gate) if (_jobs.Count == 0 && !_stop) Monitor.Wait(_gate, 250);
                continue;
            }
            Busy = true;
            try { job(); }
            catch (Exception e) { _error("A map job failed: " + e); }
            Busy = false;
        }
    }

    public void Dispose()
    {
        // Dispose does not join the thread. The loop ends after its current job, and the
        // background flag keeps the thread from holding the process open.
        _stop = true;
        lock (_gate) Monitor.PulseAll(_gate);
    }
}
