using System;

namespace MicroIO.Core.Utils
{
    public static class IOUtils
    {
        /// <summary>
        /// The program's base folder, the one NLog's ${basedir} also uses.
        /// </summary>
        public static string GetAppDirectory()
        {
            return AppDomain.CurrentDomain.BaseDirectory;
        }
    }
}
