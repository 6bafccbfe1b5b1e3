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
                    Post(caller, delegate
                    {
                        // The callbacks are wrapped so an exception in UI code is swallowed rather
                        // than tearing down the message loop.
                        try { ok(r); } catch { }
                    });
                }
                catch (ApiException ex)
                {
                    Post(caller, delegate
                    {
                        try { if (err != null) err(ex.Message); } catch { }
                    });
                }
                catch (Exception ex)
                {
                    Post(caller, delegate
                    {
                        try { if (err != null) err(ex.Message); } catch { }
                    });
                }
            });
        }

        public static void Run(Action work, Action done)
        {
            var caller = Anchor;
            ThreadPool.QueueUserWorkItem(delegate
            {
                // A failure in the work is only logged, and done runs only after the work succeeded.
                try { work(); }
                catch (Exception e) { Program.LogLine("background: " + e.Message); return; }
                Post(caller, delegate
                {
                    try { if (done != null) done(); } catch { }
                });
            });
        }

        // A result that arrives after the control is disposed, or once its handle is gone, is
        // dropped; BeginInvoke would throw on the pool thread and end the process.
        static void Post(Control caller, Action a)
        {
            if (caller == null || caller.IsDisposed) return;
            try { caller.BeginInvoke(a); } catch (InvalidOperationException) { }
        }
    }
}
