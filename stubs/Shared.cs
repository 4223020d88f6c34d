// Stand-in for the host program's helpers and log, which are not on these machines.
using System;
using System.IO;
using System.Threading;

namespace Finkit.ManicTime.Shared.Helpers
{
    /// <summary>
    /// File helpers.
    /// </summary>
    public static class IOHelper
    {
        /// <summary>
        /// Runs the action, trying again a few times after a short wait while it throws an IOException.
        /// </summary>
        public static void PerformIOActionWithRetry(Action action)
        {
            for (var attempt = 1; ; attempt++)
            {
                try
                {
                    action();
                    return;
                }
                catch (IOException) when (attempt < 5)
                {
                    Thread.Sleep(100);
                }
            }
        }
    }
}

namespace Finkit.ManicTime.Shared.Logging
{
    /// <summary>
    /// The host's error log.
    /// </summary>
    public static class ApplicationLog
    {
        public static void WriteError(Exception e)
        {
            Console.Error.WriteLine(e);
        }
    }
}
