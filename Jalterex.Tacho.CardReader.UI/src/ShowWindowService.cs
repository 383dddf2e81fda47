/*
 * Lets a later instance bring the running one's window to the front through a named, auto-reset,
 * system-wide event. Start runs a background thread that waits on the event and posts DoShowWindow
 * to the UI dispatcher each time the event is set. Signal sets the event from the other process.
 */
namespace Jalterex.Tacho.CardReader.UI
{
    using System;
    using System.Threading;

    public sealed class ShowWindowService
    {
        const string Name = @"Jalterex.Tacho.RemoteSmartCardReader.Monitor.ShowWindow";
        /// <summary>
        /// Opens the existing event if another process already created one with this name, so both
        /// instances share it.
        /// </summary>
        static readonly EventWaitHandle WaitHandle = new EventWaitHandle(false, EventResetMode.AutoReset, Name);

        public void Start()
        {
            var thread = new Thread(Run)
            {
                IsBackground = true,
                Name = "Show Window Thread",
            };
            thread.Start();
        }

        public void Signal()
        {
            WaitHandle.Set();
        }

        static void Run()
        {
            while (true)
            {
                // Auto-reset means each Set wakes this wait once, and the event then resets itself
                // for the next signal.
                if (WaitHandle.WaitOne())
                {
                    System.Windows.Application.Current.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal, (Action) DoShowWindow);
                }
            }
        }

        static void DoShowWindow()
        {
            System.Windows.Application.Current.MainWindow.Show();
            System.Windows.Application.Current.MainWindow.Activate();
        }
    }
}
