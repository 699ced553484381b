/*
 * Runs as a Windows service that, on start, reads every installation entry from the
 * UpdateInfoConfigSection of its own configuration file, resolves each entry's site identifier
 * from that entry's database, and creates and starts one ValnotraWebUpdate per entry, keeping them
 * in a shared list. A repeating 15-minute timer then calls Start again on updaters whose
 * controller is null (never created, or cleared after a failed start). It re-arms controllers
 * whose last check is missing or over an hour old, and once per calendar day it kills the updater
 * processes by name. The base-class getters for the API URL, update URL and site identifier read
 * only the first configured entry. DoStop halts the timer before stopping each updater.
 */
using MicroIO.Core.Data;
using MicroIO.Core.Types;
using MicroIO.Core.Utils;
using Microsoft.Win32;
using MicroIOAutoUpdatesService.WebService;
using NLog;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Configuration;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Reflection;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using System.ServiceProcess;
using System.Timers;
using VelneLor.Updater.WebComponents;
using Updates.Common;

namespace ElnoVan
{
    /// <summary>
    /// Hosts one ValnotraWebUpdate per configured installation and a 15-minute watchdog that
    /// restarts failed ones and kills updater processes once a day.
    /// </summary>
    public class ElnoVanService : MicroIO.Core.Services.CServiceBase
    {
        /// <summary>
        /// Starts one day in the past so the first watchdog tick always sees a different date and
        /// runs KillUpdater; afterwards it holds the time of the last kill.
        /// </summary>
        System.DateTime LastKillDate = System.DateTime.Now.AddDays(-1);
        public const string ServiceName = "ElnoVan";
        private const SslProtocols _Tls12 = SslProtocols.Tls12;
        private const SecurityProtocolType Tls12 = SecurityProtocolType.Tls12;
        private NLog.Logger Log = NLog.LogManager.GetCurrentClassLogger();

        #region VARS


        /// <summary>
        /// The same list instance is handed to every ValnotraWebUpdate built in DoStart, which
        /// scans it after an update to decide whether any controller is still running.
        /// </summary>
        List<ValnotraWebUpdate> Updaters = new List<ValnotraWebUpdate>();
        /// <summary>
        /// 900000 ms is 15 minutes; AutoReset is set in the constructor so it keeps firing, and it
        /// is only started from the finally block of DoStart.
        /// </summary>
        System.Timers.Timer watchDog = new System.Timers.Timer(900000);
        #endregion

        public ElnoVanService()
        {
            ExistePedido = p =>
            {
                var version = WSHandler.GetVersionToUpdateApplicationAsync(GetEstabelecimento(), UpdateAppID, "ElnoVan", typeof(ElnoVan.Program).Assembly.GetName().Version.ToString());
                if (version == null) return false;
                return p.Build == version.Build && p.Major == version.Major && p.MajorRevision == version.MajorRevision && p.Minor == version.Minor && p.MinorRevision == version.MinorRevision && p.Revision == version.Revision;
            };
            watchDog.Elapsed += WatchDog_Elapsed;
            watchDog.AutoReset = true;
            this.InitializeComponent();
        }
        /// <summary>
        /// Each of the three process names is looked up and killed inside its own Execute.Try call,
        /// and the outer catch swallows anything that still escapes, so this method is not expected
        /// to throw to the watchdog.
        /// </summary>
        public void KillUpdater()
        {
            try
            {
                Process[] ps;
                Log.Debug("Kill updater");
                Execute.Try(() =>
                {
                    ps = Process.GetProcessesByName("Kjs.AppLife.Update.Engine.UI");
                    ps.ToList().ForEach(p => p.Kill());
                });
                Execute.Try(() =>
                {
                    ps = Process.GetProcessesByName("Kjs.AppLife.Update.UpdateLauncher");
                    ps.ToList().ForEach(p => p.Kill());
                });
                Execute.Try(() =>
                {
                    ps = Process.GetProcessesByName("KjsAuSvc");
                    ps.ToList().ForEach(p => p.Kill());
                });
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Idle means no updater has a controller with IsRunning true; an empty list, or one where
        /// every controller is null, also counts as idle.
        /// </summary>
        public bool IsIdle()
        {
            if (Updaters == null) return true;
            if (!Updaters.Any(v => v.Updater != null && v.Updater.IsRunning == true)) return true;
            return false;
        }

        private void WatchDog_Elapsed(object sender, ElapsedEventArgs e)
        {
            // Only the date part is compared, so the kill happens on the first tick after each
            // midnight, and at most once per day while the service runs.
            if (LastKillDate.Date != System.DateTime.Now.Date)
            {
                LastKillDate = System.DateTime.Now;
                KillUpdater();
            }
            if (Updaters != null)
                Updaters.ForEach(p =>
                {
                    // No controller means Start failed or never completed, so the full Start is
                    // repeated. With a controller, a check missing or more than an hour old, e.g.
                    // 61 minutes, only calls RestartUpdateTimer.
                    if (!p.ContainsUpdater)
                    {
                        p.Start();
                    }
                    else if (!p.LastUpdateCheck.HasValue || (DateTime.Now - p.LastUpdateCheck.Value).TotalHours > 1)
                    {
                        p.RestartUpdateTimer();
                    }
                });
        }

	protected override string GetApiUrl()
        {
            // The fixed URL is the fallback used when ApiUrl is not configured.
            return ConfigUtils.GetValue<string>("ApiUrl", "https://updates.vendor.example/api/");
        }
        protected override string GetUpdateUrl()
        {
            ElnoVan.Config.UpdateInfoConfigSection section =
                ConfigurationManager.GetSection("UpdateInfoConfigSection") as ElnoVan.Config.UpdateInfoConfigSection;
            ElnoVan.Config.UpdateInfoConfig appSettings = section.Configs.Cast<ElnoVan.Config.UpdateInfoConfig>().FirstOrDefault();
            string url = ConfigUtils.GetValue<string>("LocalUpdatesServerUrl", "http://localhost:1508/");
            if (!url.EndsWith("/")) url += "/";
            return url + appSettings.UpdateFolder;
        }
        protected override string GetEstabelecimento()
        {
            ElnoVan.Config.UpdateInfoConfigSection section =
                ConfigurationManager.GetSection("UpdateInfoConfigSection") as ElnoVan.Config.UpdateInfoConfigSection;
            ElnoVan.Config.UpdateInfoConfig appSettings = section.Configs.Cast<ElnoVan.Config.UpdateInfoConfig>().FirstOrDefault();
            // The first entry's DataBaseName picks the connection string, and its
            // EstablishmentUpdateUID is only used when the database holds no value.
            return GetOrSaveEstablecimento(MicroIO.Core.Utils.ConfigUtils.getConnectionString(appSettings.DataBaseName), appSettings.EstablishmentUpdateUID);
        }

        /// <summary>
        /// A value already stored in corConfigParam always wins and the argument is ignored. With
        /// none stored, a non-empty argument is inserted and returned, while a null or empty one is
        /// returned without writing. Any exception, such as an unreachable database, returns the
        /// argument unchanged.
        /// </summary>
        private string GetOrSaveEstablecimento(string connectionString, string EstabelecimentoID)
        {
            try
            {
                var helper = new MicroIO.Core.Data.DatabaseHelper(connectionString);

                var value = helper.ExecuteScalar("SELECT Valor FROM corConfigParam where Chave ='EstabelecimentoUID'");

                if (value == null || value == DBNull.Value)
                {
                    if (!string.IsNullOrEmpty(EstabelecimentoID))
                    {
                        // Single quotes are doubled because the value is concatenated into the SQL
                        // text.
                        helper.ExecuteNonQuery(@"INSERT INTO corConfigParam (Chave,Valor) 
                                     VALUES ('EstabelecimentoUID','" + EstabelecimentoID.Replace("'", "''") + @"')");
                    }
                    return EstabelecimentoID;
                }
                else
                {
                    return (string)value;
                }

            }
            catch (Exception)
            {
                return EstabelecimentoID;
            }
        }

        public override void BeforeStart()
        {

            // Replaces the shared CanExecute predicate with one that allows everything before the
            // base start logic runs.
            MicroIO.Core.CommonServices.CanExecute = (p) =>
            {
                return true;
            };

            Log.Trace("BeforeStart,AppDirectoryIs:" + MicroIO.Core.Utils.IOUtils.GetAppDirectory());
            base.BeforeStart();
        }
        public override void DoStart()
        {
            // Set for the whole process before any updater or web service call is made, so every
            // HTTPS request uses TLS 1.2.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            try
            {
                base.DoStart();

                // Opens the executable's configuration file directly and loops over every entry,
                // unlike the getters above, which take only the first.
                System.Configuration.Configuration config = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);
                ElnoVan.Config.UpdateInfoConfigSection section = config.GetSection("UpdateInfoConfigSection") as ElnoVan.Config.UpdateInfoConfigSection;

                // The site identifier is resolved before construction because ValnotraWebUpdate
                // copies it in its constructor.
                foreach (ElnoVan.Config.UpdateInfoConfig infoConfig in section.Configs)
                {
                    infoConfig.EstablishmentUpdateUID = GetOrSaveEstablecimento(MicroIO.Core.Utils.ConfigUtils.getConnectionString(infoConfig.DataBaseName), infoConfig.EstablishmentUpdateUID);
                    ValnotraWebUpdate webUpdate = new ValnotraWebUpdate(infoConfig, Updaters);
                    Updaters.Add(webUpdate);
                    webUpdate.Start();
                }
                Log.Debug("Service start end,updaters: " + Updaters.Count);

            }
            finally
            {
                // In finally so the watchdog runs even if the base start or an updater throws;
                // later ticks then retry any updater already in the list that has no controller.
                watchDog.Start();
            }
        }

        public override void DoStop()
        {

            // Stopped first so no further tick calls Start on updaters while they are being
            // stopped.
            if (watchDog != null) watchDog.Stop();

            base.DoStop();
            if (Updaters != null) Updaters.ForEach(p => p.Stop());

        }
        
        public override string UpdateAppID { get { return "YOUR-UPDATER-APPLICATION-ID"; } }

        public override string FolderName { get { return ServiceName; } }

        public override string Name { get { return ServiceName; } }

        /// <summary> 
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Component Designer generated code

        /// <summary> 
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;


        /// <summary> 
        /// Required method for Designer support - do not modify 
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            // 
            // ElnoVanService
            // 
            this.components = new System.ComponentModel.Container();
        }

        #endregion
    }
}
