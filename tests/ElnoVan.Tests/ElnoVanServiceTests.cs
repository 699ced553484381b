/*
 * Exercises ElnoVanService against a StubServer fixture shared through the "Server" collection,
 * using the real configuration file and the SIGE database. The tests edit the saved configuration
 * and the corConfigParam table and undo both in finally blocks, so a failure leaves the next test
 * with the shipped state. Private members of the service and the controller are reached by
 * reflection to read its updaters and watchdog timer, to age an installation's last check, and to
 * fire the watchdog handler directly.
 */
using ElnoVan.Config;
using MicroIO.Core.Data;
using MicroIO.Core.Updates;
using MicroIO.Core.Utils;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.ServiceProcess;
using System.Threading;
using VelneLor.Updater.WebComponents;
using Xunit;

namespace ElnoVan.Tests
{
    [Collection("Server")]
    public class ElnoVanServiceTests
    {
        /// <summary>
        /// The application id the service's own update is published under on the stub server; the
        /// tests write updates and expect requests under it.
        /// </summary>
        private const string ServiceAppId = "YOUR-UPDATER-APPLICATION-ID";
        private readonly StubServer server;

        public ElnoVanServiceTests(StubServer server)
        {
            this.server = server;
        }

        /// <summary>
        /// Reads a private instance field by name; a wrong name makes GetField return null and the
        /// test fail with a NullReferenceException.
        /// </summary>
        private static T Field<T>(ElnoVanService service, string name)
        {
            return (T)typeof(ElnoVanService).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(service);
        }

        [Fact]
        public void DoStart_ResolvesEachEstablishment_AndDoStopStopsAll()
        {
            DatabaseHelper database = new DatabaseHelper(ConfigUtils.getConnectionString("SIGE"));
            Action clearEstablishment = () => database.ExecuteNonQuery("DELETE FROM corConfigParam WHERE Chave = 'EstabelecimentoUID'");
            // Clears any site id left in the database so the one asserted below can only come from
            // the configuration.
            clearEstablishment();
            Configuration config = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);
            // Keeps the shipped configuration text so the finally block can restore it exactly,
            // whatever Save writes.
            string shipped = File.ReadAllText(config.FilePath);
            UpdateInfoConfigSection section = (UpdateInfoConfigSection)config.GetSection("UpdateInfoConfigSection");
            // Single requires exactly one shipped installation; it is replaced by the two below.
            section.Configs.Remove(section.Configs.Cast<UpdateInfoConfig>().Single());
            // GetEstabelecimento resolves the first installation as read at start, so the first keeps that id.
            UpdateInfoConfig first = server.Installation("configured", server.NewInstallation("configured"), "upd-service");
            first.EstablishmentUpdateUID = StubServer.Establishment;
            section.Configs.Add(first);
            section.Configs.Add(server.Installation("other", server.NewInstallation("other"), "upd-service"));
            // Saved before the service is built so that ElnoVanService reads both new
            // installations.
            config.Save();
            try
            {
                ElnoVanService service = new ElnoVanService();
                service.DoStart();
                List<ValnotraWebUpdate> updaters = Field<List<ValnotraWebUpdate>>(service, "Updaters");

                // The first installation's site id is expected to end up stored in corConfigParam.
                Assert.Equal(StubServer.Establishment, database.ExecuteScalar("SELECT Valor FROM corConfigParam WHERE Chave = 'EstabelecimentoUID'"));
                // Both updaters are expected to carry that same site id, including the second,
                // which configured none.
                Assert.Equal(new[] { StubServer.Establishment, StubServer.Establishment }, updaters.Select(p => p.EstablishmentUpdateUID));
                Assert.True(Field<System.Timers.Timer>(service, "watchDog").Enabled);
                Assert.All(updaters, p => Assert.True(p.TimerIsRunning));

                service.DoStop();
                Assert.False(Field<System.Timers.Timer>(service, "watchDog").Enabled);
                Assert.All(updaters, p => Assert.False(p.TimerIsRunning));
            }
            finally
            {
                // Restored from the saved text rather than by removing entries, so the file is
                // back byte for byte.
                File.WriteAllText(config.FilePath, shipped);
                clearEstablishment();
            }
        }

        [Fact]
        public void DoStart_AppliesOnlyTheServiceVersionOrderedForIt()
        {
            DatabaseHelper database = new DatabaseHelper(ConfigUtils.getConnectionString("SIGE"));
            string applied = Path.Combine(StubServer.Output, "self-update.txt");
            string source = Path.Combine(server.Root, "self-update.txt");
            // The package carries this file; it shows up in the output only if the update is
            // applied.
            File.WriteAllText(source, "2.0.0.0");
            try
            {
                server.WriteUpdate("updates", ServiceAppId, "3.0.0.0", "self-update.txt", source);
                RunService(() => server.Received("GetVersionToUpdateByApplication", "applicationId=" + ServiceAppId));
                // Waits to give a wrongly accepted update time to write the file before asserting
                // it is absent.
                Thread.Sleep(500);
                Assert.False(File.Exists(applied));

                server.WriteUpdate("updates", ServiceAppId, "2.0.0.0", "self-update.txt", source);
                RunService(() => File.Exists(applied) && server.Received("POST /api/WSMain/MarkAsUpdated", ServiceAppId, "\"VersionMajor\":2"));

                // The site id in the database, not the configured one, asks for the service's version.
                database.ExecuteNonQuery("UPDATE corConfigParam SET Valor = 'ws-establishment' WHERE Chave = 'EstabelecimentoUID'");
                // After the site id changes in the database, the version request is expected to
                // carry it as eUid.
                RunService(() => server.Received("GetVersionToUpdateByApplication", "eUid=ws-establishment&applicationId=" + ServiceAppId));
            }
            finally
            {
                database.ExecuteNonQuery("DELETE FROM corConfigParam WHERE Chave = 'EstabelecimentoUID'");
                File.Delete(applied);
                Directory.Delete(Path.Combine(server.Root, "data", "updates"), true);
            }
        }

        /// <summary>
        /// Starts a fresh service, waits for the condition, and always stops it, so no timer
        /// outlives the run.
        /// </summary>
        private static void RunService(Func<bool> until)
        {
            ElnoVanService service = new ElnoVanService();
            service.DoStart();
            try
            {
                StubServer.Wait(until);
            }
            finally
            {
                service.DoStop();
            }
        }

        [Fact]
        public void WatchDog_RestartsFailedAndStaleInstallations()
        {
            // A shared list the three updaters are built with.
            List<ValnotraWebUpdate> list = new List<ValnotraWebUpdate>();
            string missingFile = Path.Combine(server.NewInstallation("missing"), "bin", "SIGECasa.dll");
            // Moving the dll away and, below, replacing it with an empty file leaves these
            // installations without a usable version, so after Start they are expected to hold no
            // updater.
            File.Move(missingFile, missingFile + ".old");
            ValnotraWebUpdate missing = new ValnotraWebUpdate(server.Installation("missing", Path.Combine(server.Root, "missing"), "upd-watch"), list);
            missing.Start();
            string unversionedFile = Path.Combine(server.NewInstallation("unversioned"), "bin", "SIGECasa.dll");
            File.Move(unversionedFile, unversionedFile + ".old");
            File.WriteAllText(unversionedFile, "");
            ValnotraWebUpdate unversioned = new ValnotraWebUpdate(server.Installation("unversioned", Path.Combine(server.Root, "unversioned"), "upd-watch"), list);
            unversioned.Start();
            ValnotraWebUpdate stale = new ValnotraWebUpdate(server.Installation("stale", server.NewInstallation("stale"), "upd-watch"), list);
            stale.Start();
            // Waits for a first check so the stale installation has a real updater whose check
            // time can be changed.
            StubServer.Wait(() => stale.LastUpdateCheck > DateTime.MinValue);
            stale.Stop();
            // The setter is private, so reflection moves the last check two hours back to make the
            // installation look stale.
            typeof(UpdateServicesUpdateController).GetProperty("LastUpdateCheck").SetValue(stale.Updater, DateTime.Now.AddHours(-2));
            Assert.False(missing.ContainsUpdater);
            Assert.False(unversioned.ContainsUpdater);
            // The files are put back so the watchdog can start the two failed installations this
            // time.
            File.Move(missingFile + ".old", missingFile);
            File.Delete(unversionedFile);
            File.Move(unversionedFile + ".old", unversionedFile);
            ElnoVanService service = new ElnoVanService();
            Field<List<ValnotraWebUpdate>>(service, "Updaters").AddRange(new[] { missing, unversioned, stale });

            // Calls the private timer handler directly with null sender and arguments instead of
            // waiting for the timer.
            typeof(ElnoVanService).GetMethod("WatchDog_Elapsed", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(service, new object[] { null, null });

            // All three must be running again: the two that failed and the stale one that was
            // stopped.
            Assert.All(new[] { missing, unversioned, stale }, p => Assert.True(p.TimerIsRunning));
            Array.ForEach(new[] { missing, unversioned, stale }, p => p.Stop());
        }

        [Fact]
        public void KillUpdater_EndsTheEnginesProcesses()
        {
            ElnoVanService service = new ElnoVanService();
            // A new service that has not started is expected to report idle.
            Assert.True(service.IsIdle());

            Process process = StartEngineProcess();
            // The instance KillUpdater and the static one on the controller are each expected to
            // end the engine process within five seconds.
            service.KillUpdater();
            Assert.True(process.WaitForExit(5000));

            process = StartEngineProcess();
            UpdateServicesUpdateController.KillUpdater();
            Assert.True(process.WaitForExit(5000));
        }

        private Process StartEngineProcess()
        {
            string engine = Path.Combine(server.Root, "KjsAuSvc");
            if (!File.Exists(engine)) File.Copy("/bin/sleep", engine);
            // A long sleep renamed KjsAuSvc, one of the names KillUpdater looks for, stands in for
            // an engine process.
            Process process = Process.Start(new ProcessStartInfo(engine, "60") { UseShellExecute = false });
            // Gives the process time to appear before KillUpdater looks it up by name.
            Thread.Sleep(200);
            return process;
        }

        [Fact]
        public void Installer_InstallsTheServiceUnderItsName()
        {
            ServiceInstaller installer = new ElnoVanInstaller().Installers.OfType<ServiceInstaller>().Single();

            Assert.Equal(ElnoVanService.ServiceName, installer.ServiceName);
            // The installer is expected to use the service's name, this display name, and
            // automatic start.
            Assert.Equal("InovarSIGE Updater", installer.DisplayName);
            Assert.Equal(ServiceStartMode.Automatic, installer.StartType);
        }
    }
}
