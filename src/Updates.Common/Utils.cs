using System;
using System.IO;

namespace Updates.Common
{
    public static class Utils
    {
        /// <summary>
        /// The common application data folder's Updates/Logs.
        /// </summary>
        public static string LogsPath
        {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Updates", "Logs"); }
        }

        /// <summary>
        /// Deletes the files in the folder and below last written more than that many days ago;
        /// a missing folder is left alone.
        /// </summary>
        public static void ClearOldFiles(string folder, int days)
        {
            if (!Directory.Exists(folder)) return;
            DateTime limit = DateTime.Now.AddDays(-days);
            foreach (string file in Directory.GetFiles(folder, "*", SearchOption.AllDirectories))
            {
                if (File.GetLastWriteTime(file) < limit) File.Delete(file);
            }
        }
    }
}
