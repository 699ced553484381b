/*
 * Exercises ValnotraWebUpdate against the shared stub server. Each test builds an installation,
 * offers update data under its own folder name, starts the updater, and waits for the expected
 * request lines before stopping and checking files, versions and reports. Names and update folders
 * differ per test because Received searches every line printed since the server started, so reused
 * names would match other tests' requests.
 */
using ElnoVan.Config;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using VelneLor.Updater.WebComponents;
using Xunit;

namespace ElnoVan.Tests
{
    [Collection("Server")]
    public class ValnotraWebUpdateTests
    {
        private readonly StubServer server;
        /// <summary>
        /// Passed to each ValnotraWebUpdate created here; xUnit builds a new class instance per
        /// test, so the list is fresh for each test.
        /// </summary>
        private readonly List<ValnotraWebUpdate> updaters = new List<ValnotraWebUpdate>();

        public ValnotraWebUpdateTests(StubServer server)
        {
            this.server = server;
        }

        [Fact]
        public void Check_AppliesTheNewerVersion_AndReportsIt()
        {
            string folder = server.NewInstallation("newer");
            // Newtonsoft.Json.dll is packaged under the name SIGECasa.dll and offered as
            // 13.0.3.27908, the FileVersion the assertion below reads back from the replaced file.
            server.WriteUpdate("upd-newer", StubServer.DesktopAppId, "13.0.3.27908", "SIGECasa.dll", Path.Combine(StubServer.Output, "Newtonsoft.Json.dll"));
            ValnotraWebUpdate update = new ValnotraWebUpdate(server.Installation("newer", folder, "upd-newer"), updaters);

            update.Start();
            // Stopping only after MarkAsUpdated is seen ensures the file and version checks run
            // after the update has been reported.
            StubServer.Wait(() => server.Received("POST /api/WSMain/MarkAsUpdated", "\"EstabelecimentoUID\":\"newer\""));
            update.Stop();

            Assert.Equal("13.0.3.27908", FileVersionInfo.GetVersionInfo(Path.Combine(folder, "bin", "SIGECasa.dll")).FileVersion);
            Assert.Equal(new Version(13, 0, 3, 27908), update.Updater.Version);
            // The fragment requires the four version fields to appear together and in this order
            // in the request body.
            Assert.True(server.Received("MarkAsUpdated", "\"EstabelecimentoUID\":\"newer\"", "\"VersionMajor\":13,\"VersionMinor\":0,\"VersionBuild\":3,\"VersionRevision\":27908"));
            Assert.True(server.Received("POST /api/WSMain/UpdateLog?estabelecimentoUID=newer", "SIGECasa.dll"));
        }

        [Fact]
        public void Check_WithNothingNewerOrNoLocation_RaisesNoUpdateEnd()
        {
            string folder = server.NewInstallation("current");
            // Offers exactly the version the installed SIGECasa.dll already has, so nothing is
            // newer.
            server.WriteData("upd-current/" + StubServer.DesktopAppId + "/version.txt", "4.7.15.867");
            ValnotraWebUpdate current = new ValnotraWebUpdate(server.Installation("current", folder, "upd-current"), updaters);
            // No data is ever written under upd-missing, so this updater's check finds nothing to
            // fetch.
            ValnotraWebUpdate unreachable = new ValnotraWebUpdate(server.Installation("unreachable", folder, "upd-missing"), updaters);
            int ends = 0;

            current.Start();
            current.Updater.UpdateEnd += (ok, message, version, detail) => ends++;
            unreachable.Start();
            unreachable.Updater.UpdateEnd += (ok, message, version, detail) => ends++;
            // After both folders have been requested, the extra second lets any UpdateEnd raised
            // after the check be counted before stopping.
            StubServer.Wait(() => server.Received("GET /upd-current/") && server.Received("GET /upd-missing/"));
            Thread.Sleep(1000);
            current.Stop();
            unreachable.Stop();

            Assert.Equal(0, ends);
            // A LastUpdateCheck within the last minute shows the check ran even though nothing was
            // applied.
            Assert.True(current.LastUpdateCheck > DateTime.Now.AddMinutes(-1));
            Assert.Equal(new Version(4, 7, 15, 867), current.Updater.Version);
            Assert.False(server.Received("upd-current/" + StubServer.DesktopAppId + "/update.zip"));
        }

        [Fact]
        public void Start_WithoutFolder_FetchesUpdateInfoIntoTheConfigFile()
        {
            string folder = server.NewInstallation("fetched");
            // Served JSON that supplies the application ID, update folder and the installation
            // folder built above.
            server.WriteData("info/SIGE.json", ("{'ApplicationID': '" + StubServer.DesktopAppId + "', 'ApplicationName': 'SIGE',"
                + "'UpdateFolder': 'upd-fetched', 'Folder': '" + folder + "'}").Replace('\'', '"'));
            // A copy in Root is used so saving the fetched settings never alters the config file
            // in the output folder.
            string configFile = Path.Combine(server.Root, "ElnoVan.exe.config");
            File.Copy(Path.Combine(StubServer.Output, "ElnoVan.exe.config"), configFile);
            UpdateInfoConfig config = server.Installation("SIGE", "", "");
            // Blank ID and folder with a Url set is the case where the settings must be fetched.
            config.ApplicationID = "";
            config.Url = "http://localhost:1508/info/SIGE.json";
            ValnotraWebUpdate update = new ValnotraWebUpdate(config, updaters) { mainConfigFile = configFile };

            update.Start();
            update.Stop();

            // Single() fails unless the saved section holds exactly one configuration.
            UpdateInfoConfig saved = ((UpdateInfoConfigSection)update.OpenConfigFile().GetSection("UpdateInfoConfigSection")).Configs.Cast<UpdateInfoConfig>().Single();
            Assert.Equal(folder, saved.Folder);
            Assert.Equal("upd-fetched", saved.UpdateFolder);
            Assert.Equal(StubServer.DesktopAppId, saved.ApplicationID);
            Assert.True(update.ContainsUpdater);
        }

        [Fact]
        public void Start_WithoutUrlAndFolder_StartsNoUpdater()
        {
            // Neither a Url nor a folder is given, so there is nothing to fetch and nothing
            // installed to check.
            ValnotraWebUpdate update = new ValnotraWebUpdate(server.Installation("nowhere", "", "upd-nowhere"), updaters);

            update.Start();

            Assert.False(update.ContainsUpdater);
        }
    }
}
