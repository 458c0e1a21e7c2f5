using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Windows;

namespace ValraRel
{
    /// <summary>
    /// The stage simulator where commands are checked: when Debug is on, each message waits in a
    /// dialog box until OK is clicked.
    /// </summary>
    public static class DebugStepper
    {
        private static readonly object sm_Lock = new object();
        private static readonly List<Thread> sm_IgnoredThreads = new List<Thread>();

        /// <summary>
        /// Gets or sets whether the messages are shown.
        /// </summary>
        public static bool Debug { get; set; }

        /// <summary>
        /// The messages of <paramref name="thread"/> are not shown.
        /// </summary>
        public static void IgnoreThread(Thread thread)
        {
            lock (sm_Lock)
            {
                sm_IgnoredThreads.Add(thread);
            }
        }

        /// <summary>
        /// Shows <paramref name="text"/> and waits for OK, when Debug is on and the calling thread
        /// is not ignored.
        /// </summary>
        public static void ShowMessage(string text)
        {
            if (!Debug)
            {
                return;
            }
            lock (sm_Lock)
            {
                if (sm_IgnoredThreads.Contains(Thread.CurrentThread))
                {
                    return;
                }
            }
            showMessageBox(text);
        }

        /// <summary>
        /// Kept apart, so that ShowMessage runs where WPF is absent while Debug is off.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void showMessageBox(string text)
        {
            MessageBox.Show(text, Properties.Resources.Debug, MessageBoxButton.OK);
        }
    }
}
