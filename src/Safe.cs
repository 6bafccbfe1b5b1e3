using System;
using System.Threading;
using System.Windows.Forms;

namespace PriteTor
{
    // Run work off the UI thread and route the result or any failure back to
    // the UI thread, so one failed request can never take the window or event
    // loop down.
    internal static class Safe
    {
        /// <summary>
        /// Captured at each call, so a fetch keeps the control it was started with even if Anchor
        /// is replaced later. While it is null, results are silently discarded.
        /// </summary>
        public static Control Anchor;

        public static void Fetch(Func<object> work, Action<object> ok, Action<string> err)
        {
            var caller = Anchor;
            ThreadPool.QueueUserWorkItem(delegate
            {
                try
                {
                    object r = work();
                    // A result that arrives after the control is disposed is dropped; BeginInvoke
                    // on a disposed control would throw on the pool thread and end the process.
                    if (caller == null || caller.IsDisposed) return;
                    caller.BeginInvoke(new Action(delegate
                    {
                        // The callbacks are wrapped so an exception in UI code is swallowed rather
                        // than tearing down the message loop.
                        try { ok(r); } catch { }
                    }));
                }
                catch (ApiException ex)
                {
                    if (caller == null || caller.IsDisposed) return;
                    caller.BeginInvoke(new Action(delegate
                    {
                        try { if (err != null) err(ex.Message); } catch { }
                    }));
                }
                catch (Exception ex)
                {
                    if (caller == null || caller.IsDisposed) return;
                    caller.BeginInvoke(new Action(delegate
                    {
                        try { if (err != null) err(ex.Message); } catch { }
                    }));
                }
            });
        }

        public static void Run(Action work, Action done)
        {
            var caller = Anchor;
            ThreadPool.QueueUserWorkItem(delegate
            {
                // A failure in the work is only logged; done still runs, so callers cannot tell
                // success from failure.
                try { work(); }
                catch (Exception e) { Program.LogLine("background: " + e.Message); }
                if (caller == null || caller.IsDisposed) return;
                caller.BeginInvoke(new Action(delegate
                {
                    try { if (done != null) done(); } catch { }
                }));
            });
        }
    }
}
