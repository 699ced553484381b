using MicroIO.Core.Utils;
using NLog;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Threading;

namespace MicroIO.Core.Updates
{
    /// <summary>
    /// Checks a local updates server every 30 minutes for a newer version of one application:
    /// &lt;updateLocation&gt;/&lt;applicationId&gt;/version.txt is the version it offers and
    /// update.zip beside it the files, which the update engine applies over HostAssemblyLocation.
    /// </summary>
    public class UpdateServicesUpdateController
    {
        public enum UpdateProcessState
        {
            None,
            Updating
        }

        private static Logger Log = LogManager.GetCurrentClassLogger();
        private static readonly string[] EngineProcessNames = { "Kjs.AppLife.Update.Engine.UI", "Kjs.AppLife.Update.UpdateLauncher", "KjsAuSvc" };

        private readonly System.Timers.Timer timer = new System.Timers.Timer(1800000);
        private readonly object checkLock = new object();
        private readonly string applicationId;
        private readonly string applicationName;
        private readonly bool checkOnStart;
        private readonly string updateLocation;
        private readonly string folderName;
        private string hostAssemblyLocation;

        public UpdateProcessState mUpdateProcessState = UpdateProcessState.None;

        public UpdateServicesUpdateController(string applicationId, string applicationName, bool checkOnStart, string updateLocation, string folderName)
        {
            this.applicationId = applicationId;
            this.applicationName = applicationName;
            this.checkOnStart = checkOnStart;
            this.updateLocation = updateLocation;
            this.folderName = folderName;
            UseHostAssemblyVersion = true;
            SharedProperties = new Dictionary<string, object>();
            timer.Elapsed += (sender, e) => Check();
        }

        public event Action StartCheck;
        public event Action UpdateStart;
        public event Action<bool, string, Version, string> UpdateEnd;
        public event Action<UpdateUIForm.UpdateState, int, string> NewLine;

        /// <summary>
        /// Values for the update engine's package actions.
        /// </summary>
        public Dictionary<string, object> SharedProperties { get; private set; }

        /// <summary>
        /// The installed version; taken from this program's own assembly at each check while
        /// UseHostAssemblyVersion is set.
        /// </summary>
        public Version Version { get; set; }

        public bool UseHostAssemblyVersion { get; set; }

        /// <summary>
        /// Gate on the offered version; null lets every newer version through.
        /// </summary>
        public Func<Version, bool> ExistePedido { get; set; }

        public DateTime LastUpdateCheck { get; private set; }

        public bool TimerEnabled { get { return timer.Enabled; } }

        public bool IsRunning { get { return mUpdateProcessState == UpdateProcessState.Updating; } }

        public string HostAssemblyLocation { get { return hostAssemblyLocation ?? IOUtils.GetAppDirectory(); } }

        public void OverrideAssemblyLocation(string path)
        {
            hostAssemblyLocation = path;
        }

        /// <summary>
        /// (Re)starts the timer and, when checkOnStart, queues a check at once.
        /// </summary>
        public void Start()
        {
            timer.Stop();
            timer.Start();
            if (checkOnStart) ThreadPool.QueueUserWorkItem(state => Check());
        }

        public void Stop()
        {
            timer.Stop();
        }

        /// <summary>
        /// Ends the update engine's processes.
        /// </summary>
        public static void KillUpdater()
        {
            foreach (string name in EngineProcessNames)
            {
                Execute.Try(() => Array.ForEach(Process.GetProcessesByName(name), p => p.Kill()));
            }
        }

        /// <summary>
        /// A check that fails before an update starts is only logged; a failed update is raised
        /// through UpdateEnd. A check already running makes this one return at once.
        /// </summary>
        private void Check()
        {
            if (!Monitor.TryEnter(checkLock)) return;
            try
            {
                LastUpdateCheck = DateTime.Now;
                StartCheck?.Invoke();
                if (UseHostAssemblyVersion) Version = typeof(UpdateServicesUpdateController).Assembly.GetName().Version;
                string source = updateLocation.TrimEnd('/') + "/" + applicationId + "/";
                using (WebClient client = new WebClient())
                {
                    Version offered = new Version(client.DownloadString(source + "version.txt").Trim());
                    Log.Debug("Check({0}): installed {1}, offered {2}", applicationName, Version, offered);
                    if (offered <= Version || (ExistePedido != null && !ExistePedido(offered))) return;
                    Update(client, source + "update.zip", offered);
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Check({0}) failed", applicationName);
            }
            finally
            {
                Monitor.Exit(checkLock);
            }
        }

        private void Update(WebClient client, string packageUrl, Version offered)
        {
            mUpdateProcessState = UpdateProcessState.Updating;
            try
            {
                bool ok = true;
                string message = "Updated to " + offered;
                string detail = null;
                UpdateStart?.Invoke();
                try
                {
                    string folder = Path.Combine(Path.GetTempPath(), folderName);
                    Directory.CreateDirectory(folder);
                    string package = Path.Combine(folder, applicationId + ".zip");
                    client.DownloadFile(packageUrl, package);
                    Stubs.UpdateEngine.Apply(package, HostAssemblyLocation, (state, percentage, description) => NewLine?.Invoke(state, percentage, description));
                }
                catch (Exception ex)
                {
                    Log.Error(ex, "Update({0}) failed", applicationName);
                    ok = false;
                    message = ex.Message;
                    detail = ex.ToString();
                }
                UpdateEnd?.Invoke(ok, message, offered, detail);
            }
            finally
            {
                mUpdateProcessState = UpdateProcessState.None;
            }
        }
    }
}
