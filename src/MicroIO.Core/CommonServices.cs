using System;

namespace MicroIO.Core
{
    public static class CommonServices
    {
        /// <summary>
        /// Tells whether a command may run; set by the service in BeforeStart.
        /// </summary>
        public static Func<string, bool> CanExecute { get; set; }
    }
}
