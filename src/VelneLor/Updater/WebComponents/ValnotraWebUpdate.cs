/*
 * Manages automatic updates for one installed application described by an UpdateInfoConfig entry.
 * Start first fills in missing application details by downloading them from the entry's Url and
 * saving them back to the service's configuration file. It then builds an
 * UpdateServicesUpdateController for the local updates server, passes it the backup path, site
 * identifier and connection string, sets its current version from a product DLL in the install's
 * bin folder, and starts it. Controller events drive the rest: before each check old logs are
 * pruned and the version is reported, and progress lines are posted to the API. After each update
 * the version is re-read, success is reported, and updater processes are killed once no controller
 * in the shared list is running.
 */
using MicroIO.Core.Types;
using MicroIO.Core.Updates;
using MicroIO.Core.Utils;
using Microsoft.Win32;
using Newtonsoft.Json;
using NLog;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Formatting;
using System.Reflection;
using System.Timers;
using ElnoVan.Config;
using Updates.Common;

namespace VelneLor.Updater.WebComponents
{
    /// <summary>
    /// Dispose does the same as Stop: it stops the controller and keeps the reference.
    /// </summary>
    public class ValnotraWebUpdate : IDisposable
    {
        private static Logger Log = LogManager.GetCurrentClassLogger();

        #region Properties
        /// <summary>
        /// Null until Start succeeds, and set back to null by any failure in Start; the watchdog
        /// reads this through ContainsUpdater to decide whether to call Start again.
        /// </summary>
        public UpdateServicesUpdateController Updater;
        public bool ContainsUpdater { get { return Updater != null; } }
        public DateTime? LastUpdateCheck { get { return Updater == null ? null : (DateTime?)Updater.LastUpdateCheck; } }

        /// <summary>
        /// Restarts the update timer if its already running
        /// </summary>
        public void RestartUpdateTimer()
        {
            // TimerEnabled is not checked: any existing controller gets Start, and with no
            // controller nothing happens.
            if (ContainsUpdater) Updater.Start();
        }

        /// <summary>
        /// Whether a update timing is currently running or not
        /// </summary>
        public bool TimerIsRunning { get { return Updater != null && Updater.TimerEnabled; } }
        #endregion

        #region Fields
        /// <summary>
        /// Always points at ElnoVan.exe.config next to the running assembly, so OpenConfigFile
        /// edits the service's own configuration file.
        /// </summary>
        public string mainConfigFile = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "ElnoVan.exe.config");
        /// <summary>
        /// The same object held in the service's configuration section; Start changes its fields
        /// and writes it into a newly opened copy of that section.
        /// </summary>
        private UpdateInfoConfig Config = null;
        private bool ServerStarted = false;

        #endregion
        #region Ctor
        /// <summary>
        /// Url, DBName, Name, EstablishmentUpdateUID, BackupLocation and FolderName are copied once
        /// here, so later changes on the entry do not reach them. Start still reads Folder,
        /// UpdateFolder, ApplicationID and Tipo straight from Config. The list is the service's
        /// shared list and is only used to test whether any controller is running.
        /// </summary>
        public ValnotraWebUpdate(UpdateInfoConfig config, List<ValnotraWebUpdate> updates)
        {
            Config = config;

            Url = config.Url;
            DBName = config.DataBaseName;
            Name = config.Name;
            EstablishmentUpdateUID = config.EstablishmentUpdateUID;
            BackupLocation = config.BackupLocation;
            FolderName = config.Folder;
            Updates = updates;
        }

        private string BackupLocation;
        List<ValnotraWebUpdate> Updates;
        #endregion
        #region Public Properties

        public string EstablishmentUpdateUID { get; set; }

        public bool BetaUpdates { get; set; }


        /// <summary>
        /// UpdateUrl provided by the main program.
        /// </summary>
        public string Url { get; private set; }

        /// <summary>
        /// Name provided by the main program.
        /// </summary>
        public string DBName { get; private set; }

        /// <summary>
        /// Name provided by the main program.
        /// </summary>
        public string Name { get; private set; }

        /// <summary>
        /// Instal Folder
        /// </summary>
        public string FolderName { get; set; }
        #endregion
        #region Logs

        private void LogInfo(string format, params object[] args)
        {
            // Each helper prefixes the message with this updater's Name and a pipe, so Name 'A'
            // gives 'ValnotraWebUpdate(A)|Update Start'.
            Log.Info(string.Join("|", "ValnotraWebUpdate(" + Name + ")", string.Format(format, args)));
        }
        private void LogDebug(string format, params object[] args)
        {
            Log.Debug(string.Join("|", "ValnotraWebUpdate(" + Name + ")", string.Format(format, args)));
        }
        private void LogError(string format, params object[] args)
        {
            Log.Error(string.Join("|", "ValnotraWebUpdate(" + Name + ")", string.Format(format, args)));
        }
        private void LogTrace(string format, params object[] args)
        {
            Log.Trace(string.Join("|", "ValnotraWebUpdate(" + Name + ")", string.Format(format, args)));
        }

        private void LogErrorException(Exception ex, string format, params object[] args)
        {
            Log.Error(string.Join("|", "ValnotraWebUpdate(" + Name + ")", string.Format(format, args)), ex);
        }
        #endregion

        #region Private methods
        /// <summary>
        /// Maps a progress state to the Portuguese label used in log lines; a state not listed
        /// gives an empty string.
        /// </summary>
        public string Translate(UpdateUIForm.UpdateState state)
        {
            switch (state)
            {
                case UpdateUIForm.UpdateState.Extracting:
                    return "Extrair";
                case UpdateUIForm.UpdateState.Updating:
                    return "Atualizar";
                case UpdateUIForm.UpdateState.Paused:
                    return "Em pausa";
                case UpdateUIForm.UpdateState.UpdatingSQL:
                    return "Atualizar a base de dados";
                case UpdateUIForm.UpdateState.Finish:
                    return "Update Terminado";
                case UpdateUIForm.UpdateState.Error:
                    return "Erro ao atualizar";
            }
            return "";
        }
        private void StartServer()
        {
            if (ServerStarted) return;
            ServerStarted = true;
        }
        /// <summary>
        /// Handles the controller's NewLine event by building '&lt;label&gt;
        /// &lt;percent&gt;%:&lt;description&gt;', e.g. 'Atualizar 40%:copy', then logging it and
        /// posting it to the API; any exception is logged rather than passed back to the
        /// controller.
        /// </summary>
        private void NewLine(UpdateUIForm.UpdateState status, int percentage, string description)
        {
            try
            {

                string str = Translate(status);
                Log.Debug(str + " " + percentage.ToString() + "%:" + description);
                SendLog(str + " " + percentage.ToString() + "%:" + description);
            }
            catch (Exception ex)
            {
                Log.Error("NewLine:", ex);
            }
        }
        /// <summary>
        /// Posts the line as JSON to WSMain/UpdateLog, with the site identifier in the query
        /// string, and blocks on each .Result. A failed status code, a Result with Ok false, or any
        /// exception is only logged.
        /// </summary>
        private void SendLog(string line)
        {
            try
            {
                string url = ConfigUtils.GetValue<string>("ApiUrl", "https://updates.vendor.example/api/");
                using (HttpClient client = new HttpClient())
                {

                    client.BaseAddress = new Uri(url);
                    HttpResponseMessage response = client.PostAsJsonAsync("WSMain/UpdateLog?estabelecimentoUID=" + Config.EstablishmentUpdateUID, line).Result;
                    response.EnsureSuccessStatusCode();
                    var msg = response.Content.ReadAsAsync<Result>().Result;
                    if (!msg.Ok)
                        Log.Error("SendLog {0}", msg.Message);
                }
            }
            catch (Exception e)
            {
                Log.Error("SendLog", e);
            }
        }


        #endregion
        #region Public methods
        /// <summary>
        /// Start can run many times: the watchdog calls it again whenever Updater is null, and each
        /// call builds a new controller from the current Config.
        /// </summary>
        public void Start()
        {
            try
            {
                StartServer();

                // A missing or non-existent install folder triggers a download of UpdateInfo JSON
                // from Url, and the result is saved into the config file. Otherwise the config
                // file is only opened and the result is discarded.
                if (String.IsNullOrEmpty(Config.Folder) || !Directory.Exists(Config.Folder))
                {
                    using (HttpClient client = new HttpClient())
                    {
                        // Returns early only when both Url and Folder are empty. Every other case
                        // goes on to the request, and any failure there reaches the outer catch,
                        // which clears Updater.
                        if (String.IsNullOrEmpty(Url) && string.IsNullOrEmpty(Config.Folder))
                        {
                            LogError("StartUpdater -> AppBaseUrl config not valid.");
                            return;
                        }


                        LogTrace("UpdateInfo url:{0}", Url);
                        string resultString = client.GetAsync(Url).Result.Content.ReadAsStringAsync().Result;
                        LogTrace("UpdateInfo:{0}", resultString);
                        UpdateInfo info = JsonConvert.DeserializeObject<UpdateInfo>(resultString);

                        System.Configuration.Configuration config = OpenConfigFile();

                        // The downloaded values overwrite the entry in memory, so the rest of
                        // Start, including the bin path below, uses the new Folder.
                        Config.ApplicationID = info.ApplicationID;
                        Config.ApplicationName = info.ApplicationName;
                        Config.UpdateFolder = info.UpdateFolder;
                        Config.Folder = info.Folder;

                        UpdateInfoConfigSection section = config.GetSection("UpdateInfoConfigSection") as UpdateInfoConfigSection;
                        // Remove and Add put the updated entry into the section before the full
                        // file is saved. On a later start with that folder present, the download
                        // branch is skipped.
                        section.Configs.Remove(Config);
                        section.Configs.Add(Config);
                        config.Save(ConfigurationSaveMode.Full);
                    }
                }
                else
                {

                    OpenConfigFile();
                }


                // Built the same way as the service's GetUpdateUrl, but from this entry's
                // UpdateFolder instead of the first entry's.
                string url = ConfigUtils.GetValue<string>("LocalUpdatesServerUrl", "http://localhost:1508/");
                if (!url.EndsWith("/")) url += "/";
                url += Config.UpdateFolder;

                string path = "";
                // Picks the controller's path argument by ApplicationID; an ID not listed leaves
                // it empty.
                switch (Config.ApplicationID)
                {
                    case "YOUR-PORTAL-APPLICATION-ID":
                        path = "VelneLorPortal";
                        break;
                    case "YOUR-WEBSERVICE-APPLICATION-ID":
                        path = "SIGE3WebService";
                        break;
                    case "YOUR-DESKTOP-APPLICATION-ID":
                        path = "VelneLor";
                        break;
                }

                Updater = new UpdateServicesUpdateController(Config.ApplicationID, Config.ApplicationName, true, url, path);
                // The backup file name is the time this Start ran, in yyyyMMddhhmmss format,
                // computed once per controller.
                if (string.IsNullOrEmpty(BackupLocation))
                    Updater.SharedProperties.Add("BackupDevice", "");
                else
                    Updater.SharedProperties.Add("BackupDevice", Path.Combine(BackupLocation, DateTime.Now.ToString("yyyyMMddhhmmss") + ".bak"));
                Updater.SharedProperties.Add("EstablishmentUpdateUID", EstablishmentUpdateUID);
                Updater.SharedProperties.Add("ConString", ConfigUtils.getConnectionString(DBName));

                if (!Config.Folder.EndsWith("\\")) Config.Folder += "\\";
                // The controller looks for the host assembly in the install's bin folder; Folder
                // 'C:\App\' gives 'C:\App\bin'.
                Updater.OverrideAssemblyLocation(Path.Combine(Config.Folder, "bin"));

                LogDebug("AssemblyLocation Is:{0}", this.Updater.HostAssemblyLocation);

                // Turned off so the version comes from the product DLL set below;
                // Updater_UpdateEnd checks this flag before re-reading that DLL.
                Updater.UseHostAssemblyVersion = false;
                Updater.StartCheck += Updater_StartCheck;

                // An unknown Tipo gives an empty file name, so the path is just the bin folder and
                // File.Exists fails, stopping Start before the timer runs and leaving Updater null.
                string fileToCheck = Path.Combine(Config.Folder, "bin", GetFileNameToCheckVersion(Config.Tipo));
                if (!File.Exists(fileToCheck))
                {
                    Log.Error("File:" + fileToCheck + " dont exists");
                    Updater = null;
                    return;
                }
                Updater.Version = new System.Version(FileVersionInfo.GetVersionInfo(fileToCheck).FileVersion);
                LogDebug("Current version Is:{0}", Updater.Version);

                // Progress and end handlers are attached after the version is set, and the
                // controller is started last.
                Updater.UpdateStart += Updater_UpdateStart;
                Updater.UpdateEnd += Updater_UpdateEnd;
                Updater.NewLine += NewLine;
                Updater.Start();
            }
            catch (Exception ex)
            {
                // Clearing Updater makes ContainsUpdater false, so the next watchdog tick calls
                // Start again.
                Updater = null;
                LogErrorException(ex, "On StartUpdater");
            }
        }

        /// <summary>
        /// Runs before each update check. It prunes logs, then reports this site's installed DLL
        /// FileVersion for the application to the web service.
        /// </summary>
        private void Updater_StartCheck()
        {
            //Clear old logs
            ClearOldLogs();

            string fileToCheck = Path.Combine(Config.Folder, "bin", GetFileNameToCheckVersion(Config.Tipo));
            var versionToCheck = FileVersionInfo.GetVersionInfo(fileToCheck);
            MicroIOAutoUpdatesService.WebService.WSHandler.GetVersionToUpdateApplicationAsync(Config.EstablishmentUpdateUID, Config.ApplicationID, Config.Name, versionToCheck.FileVersion);
        }



        private void ClearOldLogs()
        {
            try
            {
                // Skipped while the controller is mid-update. ClearOldFiles is given 7 for the
                // service's Logs and for Utils.LogsPath, and 15 for the install's Logs, raised to
                // 180 for the web service application ID. Errors are ignored.
                if (Updater != null && Updater.IsRunning) return;
                Utils.ClearOldFiles(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Logs"), 7);
                int days = 15;
                if (Config.ApplicationID == "YOUR-WEBSERVICE-APPLICATION-ID") days = 180;
                Utils.ClearOldFiles(Path.Combine(Config.Folder, "Logs"), days);
                Utils.ClearOldFiles(Utils.LogsPath, 7);

            }
            catch (Exception)
            {

            }
        }

        /// <summary>
        /// Maps the install type to the DLL whose file version stands for the installed version;
        /// any other type gives an empty name, so the combined path is the bin folder itself.
        /// </summary>
        public String GetFileNameToCheckVersion(UpdateType type)
        {
            switch (type)
            {
                case UpdateType.SIGE3:
                    return "SIGECasa.dll";
                case UpdateType.SIGE3WS:
                    return "SIGE3WebService.dll";
                case UpdateType.SIGE3Portal:
                    return "SIGEPortal.dll";
            }
            return "";
        }
        private void Updater_UpdateEnd(bool ok, string message, Version version, string detail)
        {
            //Double clear update state
            Updater.mUpdateProcessState = UpdateServicesUpdateController.UpdateProcessState.None;


            //Caso programa tenha sido atualizado
            if (Updater != null)
            {
                if (!Updater.UseHostAssemblyVersion)
                {
                    string fileToCheck = Path.Combine(Config.Folder, "bin", GetFileNameToCheckVersion(Config.Tipo));
                    Updater.Version = new System.Version(FileVersionInfo.GetVersionInfo(fileToCheck).FileVersion);

                }
            }

            // Only a successful update is reported to WSMain/MarkAsUpdated, with the site, the
            // machine name and the four parts of the new version; a failed update is only logged.
            if (ok)
            {
                try
                {
                    LogInfo("Update End SUCCESSFULLY-> Ok:{0}, Message:{1}, Version:{2}", ok, message, version);

                    using (HttpClient client = new HttpClient())
                    {
                        client.BaseAddress = new Uri(ConfigUtils.GetValue<string>("ApiUrl", "https://updates.vendor.example/api/"));
                        Result resultMsg = client.PostAsJsonAsync("WSMain/MarkAsUpdated", new WSMarkAsUpdatedMessage
                        {
                            ApplicationId = Config.ApplicationID,
                            EstabelecimentoUID = EstablishmentUpdateUID,
                            Posto = Environment.MachineName,
                            VersionMajor = version.Major,
                            VersionMinor = version.Minor,
                            VersionBuild = version.Build,
                            VersionRevision = version.Revision

                        }).Result.EnsureSuccessStatusCode().Content.ReadAsAsync<Result>().Result;
                        if (!resultMsg.Ok)
                        {
                            LogError("Update End MarkAsUpdated error:{0}", resultMsg.Message);

                        }
                        else
                        {
                            LogDebug("Update End MarkAsUpdated OK");
                        }


                    }
                }
                catch (Exception e)
                {
                    Log.ErrorException("UploadFiles", e);
                }
            }
            else
            {
                LogError("Update End UNSUCCESSFULLY-> Ok:{0}, Message:{1}, Version:{2}", ok, message, version);
            }
            // Updater processes are killed only when no controller in the shared list is running,
            // so one installation finishing does not cut off another that is still updating.
            if (Updates != null && !Updates.Any(p => p.Updater != null && p.Updater.IsRunning == true))
                UpdateServicesUpdateController.KillUpdater();
        }

        private void Updater_UpdateStart()
        {
            LogInfo("Update Start");
        }



        public bool Running { get; private set; }
        /// <summary>
        /// Only stops the controller; Updater stays set, so ContainsUpdater remains true and the
        /// watchdog will not call Start.
        /// </summary>
        public void Stop()
        {
            if (Updater != null)
            {
                Updater.Stop();
            }
        }

        public void Dispose()
        {
            if (Updater != null)
            {
                Updater.Stop();
            }
        }

        /// <summary>
        /// Maps mainConfigFile explicitly, giving a Configuration object that Start can edit and
        /// save to that file.
        /// </summary>
        public System.Configuration.Configuration OpenConfigFile()
        {
            ExeConfigurationFileMap configFileMap = new ExeConfigurationFileMap();
            configFileMap.ExeConfigFilename = mainConfigFile;
            return ConfigurationManager.OpenMappedExeConfiguration(configFileMap, ConfigurationUserLevel.None);
        }
        #endregion


    }

}
