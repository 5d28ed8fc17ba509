using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

/// <summary>
/// Represents a class for asynchronous analysis execution. It ensures that there won't be multiple analyses of the same file at the same time.
/// </summary>
internal sealed class BackgroundWorkQueue
{
    private readonly HashSet<string> currentKeys = new HashSet<string>(StringComparer.InvariantCultureIgnoreCase);
    /// <summary>
    /// Keys are file names compared without case. Enqueuing the same key again replaces the queued
    /// action, so only the latest work for a file runs.
    /// </summary>
    private readonly Dictionary<string, Action> pending = new Dictionary<string, Action>(StringComparer.InvariantCultureIgnoreCase);
    private readonly AutoResetEvent signal = new AutoResetEvent(false);

    public BackgroundWorkQueue()
    {
        ActivityLog.WriteActivityLog(false, StringTable.GetString(1632534730));
        // Between 1 and 4 workers, leaving one core free. For example, 8 processors give 4 workers
        // and 2 processors give 1.
        int count = Math.Max(Math.Min(4, Environment.ProcessorCount - 1), 1);
        for (var i = 0; i < count; i++)
        {
            // The threads are foreground threads that loop forever and are never stopped, so they
            // can keep the process alive.
            new Thread(ProcessQueue)
            {
                Priority = ThreadPriority.Lowest,
            }.Start();
        }
    }

    public int GetPendingCount()
    {
        return pending.Count;
    }

    public void Enqueue(string key, Action action)
    {
        lock (pending)
        {
            // Work for the file that is running right now is queued too, and no worker takes it
            // before that run is over. This is what keeps the same file from being analysed twice
            // at once.
            pending[key] = action;
            signal.Set();
        }
    }

    public bool Remove(string key)
    {
        lock (pending)
        {
            return pending.Remove(key);
        }
    }

    private void ProcessQueue()
    {
        ActivityLog.WriteActivityLog(false, StringTable.GetString(1632534768));

        while (true)
        {
            // This count is read without the lock only as a quick check. It is checked again under
            // the lock before an item is taken.
            if (pending.Count > 0)
            {
                KeyValuePair<string, Action> pair;
                lock (pending)
                {
                    pair = pending.FirstOrDefault(p => !currentKeys.Contains(p.Key));
                    if (pair.Key != null)
                    {
                        // The key is marked running under the same lock as the removal, so Enqueue
                        // can never see the key as neither pending nor running.
                        currentKeys.Add(pair.Key);
                        pending.Remove(pair.Key);
                    }
                }
                if (pair.Key == null)
                {
                    // Another worker took the last item, or runs the file of each item left and
                    // takes it when done, so this worker waits for new work.
                    signal.WaitOne(30000);
                    continue;
                }

                try
                {
                    // The action runs outside the lock so other workers can take items meanwhile.
                    // An exception is logged and does not end the thread.
                    pair.Value();
                }
                catch (Exception ex)
                {
                    ActivityLog.LogException(ex);
                }

                lock (pending)
                {
                    currentKeys.Remove(pair.Key);

                    if (pending.Count > 0)
                        continue;
                }

                // Reset is left out while work remains. When the queue is empty, the worker waits
                // for up to 30 seconds or until Enqueue signals.
                signal.Reset();
            }
            else
            {
                signal.WaitOne(30000);
            }
        }
    }
}
