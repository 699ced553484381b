using NLog;
using System;

namespace MicroIO.Core.Utils
{
    public static class Execute
    {
        private static Logger Log = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Runs the action; an exception is logged and swallowed.
        /// </summary>
        public static void Try(Action action)
        {
            try
            {
                action();
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Execute.Try");
            }
        }
    }
}
