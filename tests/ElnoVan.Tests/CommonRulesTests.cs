/*
 * Checks two shared helpers: QueryStringBuilder's escaping and its empty output when nothing was
 * added, and ClearOldFiles' age limit, its walk into subfolders, and how it handles a missing
 * folder.
 */
using MicroIO.Core.Utils;
using System;
using System.IO;
using Updates.Common;
using Xunit;

namespace ElnoVan.Tests
{
    public class CommonRulesTests
    {
        [Fact]
        public void QueryStringBuilder_EscapesValues_AndIsEmptyWithoutThem()
        {
            QueryStringBuilder builder = new QueryStringBuilder();
            Assert.Equal("", builder.ToString());

            // "&" and the space are escaped, giving a%26b%20c, so the value cannot split into a
            // second parameter.
            builder.Add("eUid", "a&b c");
            builder.Add("applicationId", "1");
            Assert.Equal("?eUid=a%26b%20c&applicationId=1", builder.ToString());
        }

        [Fact]
        public void ClearOldFiles_DeletesOnlyFilesOlderThanTheDays()
        {
            string folder = Path.Combine(Path.GetTempPath(), "elnovan-logs-" + Guid.NewGuid().ToString("N"));
            string old = Path.Combine(folder, "sub", "old.log");
            string recent = Path.Combine(folder, "recent.log");
            Directory.CreateDirectory(Path.GetDirectoryName(old));
            File.WriteAllText(old, "");
            File.WriteAllText(recent, "");
            // Eight days old against a limit of seven, so only this file, one level down, is past
            // the limit; the recent file stays.
            File.SetLastWriteTime(old, DateTime.Now.AddDays(-8));

            Utils.ClearOldFiles(folder, 7);
            // A folder that does not exist must return without throwing.
            Utils.ClearOldFiles(Path.Combine(folder, "missing"), 7);

            Assert.False(File.Exists(old));
            Assert.True(File.Exists(recent));
            Directory.Delete(folder, true);
        }
    }
}
