/*
 * Starts a Python HTTP stub as a child process on port 1508, points it at a data folder under a
 * fresh temp Root, and records every line it writes to standard output so tests can check which
 * requests arrived. ServerCollection makes one instance a shared fixture for every class marked
 * [Collection("Server")]. The constructor writes the seed data, starts the process and blocks
 * until the port accepts connections. Tests then add files under the data folder, build
 * installation folders beside it, and poll with Wait until Received finds the request they expect.
 */
using ElnoVan.Config;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Sockets;
using System.Threading;
using Updates.Common;
using Xunit;

namespace ElnoVan.Tests
{
    /// <summary>
    /// Runs stubs/updates_server.py on the configured port with data written for the tests and
    /// keeps the lines it prints; Root also holds the tests' installations.
    /// </summary>
    public class StubServer : IDisposable
    {
        public const string Establishment = "0f8fad5b-d9cb-469f-a165-70867728950e";
        public const string DesktopAppId = "YOUR-DESKTOP-APPLICATION-ID";
        public static readonly string Output = AppDomain.CurrentDomain.BaseDirectory;
        /// <summary>
        /// Unique per fixture because the GUID is formatted with "N" (32 hex digits, no hyphens);
        /// holds data/ for the script and the tests' installation folders, and is deleted
        /// recursively in Dispose.
        /// </summary>
        public readonly string Root = Path.Combine(Path.GetTempPath(), "elnovan-tests-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// Filled from the process's output callback thread and read from test threads, so each
        /// access locks on the list itself.
        /// </summary>
        private readonly List<string> lines = new List<string>();
        private readonly Process process;

        public StubServer()
        {
            // Written before the process starts so the file exists when the script is given the
            // data folder; single quotes are swapped for double quotes to yield valid JSON. The
            // 'ws-establishment' entry, with two apps, query 11 and task 12, is the data
            // WSHandlerTests reads.
            WriteData("establishments.json", ("{'" + Establishment + "': {'apps': ["
                + "{'ApplicationId': 'YOUR-UPDATER-APPLICATION-ID', 'ApplicationName': 'ElnoVan', 'Version': '2.0.0.0'}]},"
                + "'ws-establishment': {'apps': [{'ApplicationId': 'APP-A', 'ApplicationName': 'App A', 'Version': '2.0.0.0'},"
                + "{'ApplicationId': 'APP-B', 'ApplicationName': 'App B', 'Version': '3.0.0.0'}],"
                + "'queries': [{'Key': 11, 'Value': 'SELECT 1'}], 'tasks': [{'Key': 12, 'Value': 'Reiniciar'}]}}").Replace('\'', '"'));
            // Needs python3 on the PATH; the script is resolved relative to WorkingDirectory, the
            // test output folder.
            process = Process.Start(new ProcessStartInfo("python3", "updates_server.py --port 1508 --data " + Path.Combine(Root, "data"))
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                WorkingDirectory = Output
            });
            // The handler is attached before BeginOutputReadLine so no early line is lost; e.Data
            // is null at end of stream, which Received skips.
            process.OutputDataReceived += (sender, e) => { lock (lines) lines.Add(e.Data); };
            process.BeginOutputReadLine();
            // A successful TCP connect is taken as the server being ready; if none succeeds within
            // Wait's 20 seconds the constructor throws TimeoutException.
            Wait(() =>
            {
                try
                {
                    using (new TcpClient("127.0.0.1", 1508)) return true;
                }
                catch (SocketException)
                {
                    return false;
                }
            });
        }

        /// <summary>
        /// Whether one printed request line holds every part.
        /// </summary>
        public bool Received(params string[] parts)
        {
            // All parts must occur in the same line: Received("A", "B") is false when A and B only
            // appear on different lines.
            lock (lines) return lines.Any(line => line != null && parts.All(line.Contains));
        }

        /// <summary>
        /// Polls every 100 ms against a 20-second deadline; the condition is tested before the
        /// deadline, so a true result on the last check still passes.
        /// </summary>
        public static void Wait(Func<bool> condition)
        {
            DateTime end = DateTime.Now.AddSeconds(20);
            while (!condition())
            {
                if (DateTime.Now > end) throw new TimeoutException();
                Thread.Sleep(100);
            }
        }

        public void WriteData(string path, string content)
        {
            // The path is relative to the data folder and may contain subfolders, which are
            // created; an existing file is overwritten.
            path = Path.Combine(Root, "data", path);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, content);
        }

        /// <summary>
        /// Offers a version of an application in an update folder, with a package of one file.
        /// </summary>
        public void WriteUpdate(string updateFolder, string applicationId, string version, string entryName, string sourceFile)
        {
            WriteData(Path.Combine(updateFolder, applicationId, "version.txt"), version);
            string package = Path.Combine(Root, "data", updateFolder, applicationId, "update.zip");
            // ZipArchiveMode.Create refuses an existing file, so any earlier package is removed
            // first; File.Delete does nothing if none exists.
            File.Delete(package);
            using (ZipArchive archive = ZipFile.Open(package, ZipArchiveMode.Create))
            {
                // entryName sets the file's name inside the archive, so a test can package one
                // file under the name it must replace.
                archive.CreateEntryFromFile(sourceFile, entryName);
            }
        }

        /// <summary>
        /// An installation folder whose SIGECasa.dll is NLog.dll, FileVersion 4.7.15.867.
        /// </summary>
        public string NewInstallation(string name)
        {
            string folder = Path.Combine(Root, name);
            Directory.CreateDirectory(Path.Combine(folder, "bin"));
            // File.Copy throws if the target exists, so each name can be used once per fixture.
            File.Copy(Path.Combine(Output, "NLog.dll"), Path.Combine(folder, "bin", "SIGECasa.dll"));
            return folder;
        }

        public UpdateInfoConfig Installation(string name, string folder, string updateFolder)
        {
            // EstablishmentUpdateUID takes the installation name, which the tests then look for in
            // reported requests such as "EstabelecimentoUID":"newer".
            return new UpdateInfoConfig
            {
                Name = name,
                Folder = folder,
                UpdateFolder = updateFolder,
                ApplicationID = DesktopAppId,
                ApplicationName = "SIGE",
                DataBaseName = "SIGE",
                EstablishmentUpdateUID = name,
                Tipo = UpdateType.SIGE3
            };
        }

        public void Dispose()
        {
            process.Kill();
            Directory.Delete(Root, true);
        }
    }

    [CollectionDefinition("Server")]
    public class ServerCollection : ICollectionFixture<StubServer>
    {
    }
}
