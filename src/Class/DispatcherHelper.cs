using System.Windows.Threading;

namespace BootLoadApp.Class
{
    /// <summary>
    /// Runs what is queued on the calling thread's dispatcher, then returns.
    /// </summary>
    public static class DispatcherHelper
    {
        public static void DoEvents()
        {
            DispatcherFrame frame = new DispatcherFrame();
            // The Background callback runs after everything of higher priority and ends the frame.
            Dispatcher.CurrentDispatcher.BeginInvoke(DispatcherPriority.Background,
                new DispatcherOperationCallback(ExitFrame), frame);
            Dispatcher.PushFrame(frame);
        }

        private static object ExitFrame(object frame)
        {
            ((DispatcherFrame)frame).Continue = false;
            return null;
        }
    }

}
