// Stand-in for the outside update engine: it extracts a package's files over the target folder
// and reports its progress; it runs none of the package's actions.
using MicroIO.Core.Updates;
using System;
using System.IO;
using System.IO.Compression;

namespace Stubs
{
    /// <summary>
    /// Reports Extracting, then Updating per zip entry with percent done, then Finish; a failure
    /// reports Error with its message and is rethrown.
    /// </summary>
    public static class UpdateEngine
    {
        public static void Apply(string package, string targetFolder, Action<UpdateUIForm.UpdateState, int, string> progress)
        {
            try
            {
                progress(UpdateUIForm.UpdateState.Extracting, 0, package);
                using (ZipArchive archive = ZipFile.OpenRead(package))
                {
                    int done = 0;
                    foreach (ZipArchiveEntry entry in archive.Entries)
                    {
                        string target = Path.Combine(targetFolder, entry.FullName);
                        Directory.CreateDirectory(Path.GetDirectoryName(target));
                        if (entry.Name.Length > 0) entry.ExtractToFile(target, true);
                        done++;
                        progress(UpdateUIForm.UpdateState.Updating, done * 100 / archive.Entries.Count, entry.FullName);
                    }
                }
                progress(UpdateUIForm.UpdateState.Finish, 100, package);
            }
            catch (Exception ex)
            {
                progress(UpdateUIForm.UpdateState.Error, 0, ex.Message);
                throw;
            }
        }
    }
}
