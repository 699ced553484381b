/*
 * Base class for a Windows service that keeps itself up to date. OnStart calls BeforeStart, then
 * DoStart, which builds an UpdateServicesUpdateController for the service's own application,
 * passes it the site id and the ExistePedido gate, and starts it. When the controller reports a
 * successful update, the handler posts the new version to the API's WSMain/MarkAsUpdated, and a
 * failed call is only logged. OnStop stops the controller's timer through DoStop.
 */
using MicroIO.Core.Types;
using MicroIO.Core.Updates;
using MicroIO.Core.Utils;
using NLog;
using System;
using System.Net.Http;
using System.ServiceProcess;
using Updates.Common;

namespace MicroIO.Core.Services
{
    /// <summary>
    /// A service that updates itself: DoStart starts an update controller for the service's own
    /// application, and each version it applies is reported to the vendor API.
    /// </summary>
    public abstract class CServiceBase : ServiceBase
    {
        private static Logger Log = LogManager.GetCurrentClassLogger();
        private UpdateServicesUpdateController serviceUpdater;

        protected CServiceBase()
        {
            // Name is abstract and read from this base constructor, so an override runs before the
            // derived constructor's body and must not depend on fields that body sets.
            ServiceName = Name;
        }

        public abstract string Name { get; }

        public abstract string UpdateAppID { get; }

        public abstract string FolderName { get; }

        /// <summary>
        /// Gate on the version the service's own update offers.
        /// </summary>
        public Func<Version, bool> ExistePedido { get; set; }

        protected abstract string GetApiUrl();

        protected abstract string GetUpdateUrl();

        protected abstract string GetEstabelecimento();

        protected override void OnStart(string[] args)
        {
            // BeforeStart runs first so a derived service can prepare what DoStart reads, such as
            // the URLs and the site id.
            BeforeStart();
            DoStart();
        }

        protected override void OnStop()
        {
            DoStop();
        }

        public virtual void BeforeStart()
        {
        }

        public virtual void DoStart()
        {
            serviceUpdater = new UpdateServicesUpdateController(UpdateAppID, Name, true, GetUpdateUrl(), FolderName);
            serviceUpdater.SharedProperties["EstablishmentUpdateUID"] = GetEstabelecimento();
            // The delegate is copied now, so assigning ExistePedido after DoStart does not reach
            // this controller.
            serviceUpdater.ExistePedido = ExistePedido;
            serviceUpdater.UpdateEnd += ServiceUpdater_UpdateEnd;
            serviceUpdater.Start();
        }

        public virtual void DoStop()
        {
            if (serviceUpdater != null) serviceUpdater.Stop();
        }

        private void ServiceUpdater_UpdateEnd(bool ok, string message, Version version, string detail)
        {
            Log.Info("Service update end-> Ok:{0}, Message:{1}, Version:{2}", ok, message, version);
            // A failed update is not reported to the API; its detail, the exception text, is only
            // logged.
            if (!ok)
            {
                Log.Error(detail);
                return;
            }
            // Execute.Try logs and swallows any failure here, including a non-success status from
            // EnsureSuccessStatusCode, so a failed report never stops the service.
            Execute.Try(() =>
            {
                using (HttpClient client = new HttpClient { BaseAddress = new Uri(GetApiUrl()) })
                {
                    // Blocks on each task's Result. A version read as "2.0" has Build and Revision
                    // of -1, and those values are sent as they are.
                    Result result = client.PostAsJsonAsync("WSMain/MarkAsUpdated", new WSMarkAsUpdatedMessage
                    {
                        ApplicationId = UpdateAppID,
                        EstabelecimentoUID = GetEstabelecimento(),
                        Posto = Environment.MachineName,
                        VersionMajor = version.Major,
                        VersionMinor = version.Minor,
                        VersionBuild = version.Build,
                        VersionRevision = version.Revision
                    }).Result.EnsureSuccessStatusCode().Content.ReadAsAsync<Result>().Result;
                    if (!result.Ok) Log.Error("Service MarkAsUpdated error:{0}", result.Message);
                }
            });
        }
    }
}
