/*
 * Static client for a central update server, whose base address is read from the
 * ServerMicroIOUpdatesUrl setting on every call. Each public method builds its own HttpClient,
 * sends a GET or POST to an api/WSMain endpoint, blocks on .Result, and disposes the client, so no
 * connection or state is shared between calls apart from the static logger. Replies are read as
 * the server's Result wrapper, a request object or a plain status. Most methods turn failures into
 * empty lists, null, false or Result.Error. SaveSystemInfo and the two MarcarComoExecutada methods
 * have no try/catch, so their exceptions reach the caller.
 */
using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using NLog;
using MicroIO.Core.Updates;
using System.Collections.Generic;
using System.Linq;

using MicroIO.Core.Utils;
using MicroIO.Core.Types;
using Updates.Common;

using System.Net.Http.Formatting;

namespace MicroIOAutoUpdatesService.WebService
{
    public class WSHandler
    {

        /// <summary>
        /// One logger shared by every static method. It is named after the enclosing class by
        /// GetCurrentClassLogger.
        /// </summary>
        static NLog.Logger Log = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// The helpers only differ in NLog level. Each one prefixes the formatted text with the
        /// class name and a pipe. For example, LogTrace("X -&gt; {0}", "a") writes "WSHandler|X
        /// -&gt; a".
        /// </summary>
        static void LogInfo(string format, params object[] args)
        {
            // string.Format is run on the caller's text, so a message that already has braces in
            // it and no args can throw a FormatException; server messages are therefore passed as
            // args, not concatenated into the format string.
            Log.Info(string.Join("|", new string[] { "WSHandler", string.Format(format, args) }));
        }

        static void LogDebug(string format, params object[] args)
        {
            Log.Debug(string.Join("|", new string[] { "WSHandler", string.Format(format, args) }));
        }

        static void LogError(string format, params object[] args)
        {
            Log.Error(string.Join("|", new string[] { "WSHandler", string.Format(format, args) }));
        }

        /// <summary>
        /// Passes the exception as a separate argument to Log.Error, so the stack trace is kept
        /// apart from the formatted message.
        /// </summary>
        static void LogErrorException(Exception ex, string format, params object[] args)
        {
            Log.Error(string.Join("|", new string[] { "WSHandler", string.Format(format, args) }), ex);
        }

        static void LogTrace(string format, params object[] args)
        {
            Log.Trace(string.Join("|", new string[] { "WSHandler", string.Format(format, args) }));
        }

        #region MicroIO Central Updates
        /// <summary>
        /// Posts the key/value list as JSON, with the establishment id appended to the query string
        /// unencoded. There is no try/catch, so a network failure surfaces from .Result as an
        /// AggregateException. Returns an ok Result on 2xx, otherwise an error carrying the HTTP
        /// reason phrase.
        /// </summary>
        public static MicroIO.Core.Types.Result SaveSystemInfo(string establishmentUpdateUID, List<CKeyValue<string, string>> info)
        {
            var serverMicroIOUpdatesUrl = ConfigUtils.GetValue<string>("ServerMicroIOUpdatesUrl", "https://updates.example/");

            // An empty setting stops the call before new Uri is reached, because constructing a
            // Uri from an empty string would throw.
            if (string.IsNullOrEmpty(serverMicroIOUpdatesUrl))
            {
                LogError("GetApplicationsInfoList -> ServerMicroIOUpdatesUrl config not valid.");
                return Result.Error("Falta configurar o endereço do servidor central de atualizações");
            }

            using (var hc = new HttpClient())
            {
                hc.BaseAddress = new Uri(serverMicroIOUpdatesUrl);
                hc.DefaultRequestHeaders.Accept.Clear();
                hc.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));

                // .Result blocks the calling thread until the POST completes. The body is
                // serialized with the JSON formatter from System.Net.Http.Formatting.
                var response = hc.PostAsJsonAsync("api/WSMain/SaveSystemInfo?eUid=" + establishmentUpdateUID, info).Result;

                if (response.IsSuccessStatusCode)
                {
                    return Result.NewOk();
                }

                return Result.Error(response.ReasonPhrase);
            }
        }

        /// <summary>
        /// Fetches the pending requests for one establishment. Every failure path returns a newly
        /// constructed PedidosEstablecimento: missing configuration, a non-2xx status or a
        /// deserialization error. Callers therefore receive an object in all cases and never null.
        /// </summary>
        public static PedidosEstablecimento GetPedidoPorEstabelecimento(string euid)
        {
            var serverMicroIOUpdatesUrl = ConfigUtils.GetValue<string>("ServerMicroIOUpdatesUrl", "https://updates.example/");

            if (string.IsNullOrEmpty(serverMicroIOUpdatesUrl))
            {
                LogError("GetApplicationsInfoList -> ServerMicroIOUpdatesUrl config not valid.");
                return new PedidosEstablecimento();
            }



            try
            {
                using (HttpClient client = new HttpClient { BaseAddress = new Uri(serverMicroIOUpdatesUrl) })
                {
                    HttpResponseMessage response = client.GetAsync(
                        "api/WSMain/GetPedidoPorEstabelecimento?eUID=" + euid).Result;

                    // Turns any non-2xx status into an HttpRequestException, so the catch below
                    // handles HTTP errors and transport errors the same way.
                    response.EnsureSuccessStatusCode();

                    return response.Content.ReadAsAsync<PedidosEstablecimento>().Result;
                }
            }
            catch(Exception ex)
            {
                Log.Error(ex);
                // Logs the full request URL for diagnosis. It is built by plain concatenation, so
                // it reads correctly only when the configured address ends with '/'.
                Log.Debug(serverMicroIOUpdatesUrl+"api/WSMain/GetPedidoPorEstabelecimento?eUID=" + euid);
            }

            return new PedidosEstablecimento();
        }

        /// <summary>
        /// Returns the applications the server lists for this establishment. The reply is a Result
        /// wrapping the list, and its Value is returned only when Ok is true. Every failure is
        /// logged and yields an empty list, so callers cannot tell "no apps" from "call failed".
        /// </summary>
        public static List<WSAplicacaoDisponivel> GetApplicationsInfoList(string establishmentUpdateUID)
        {
            string serverMicroIOUpdatesUrl;

            try
            {
                using (var hc = new HttpClient())
                {
                    LogTrace("GetApplicationsInfoList-1");

                    serverMicroIOUpdatesUrl = ConfigUtils.GetValue<string>("ServerMicroIOUpdatesUrl", "https://updates.example/");

                    if (string.IsNullOrEmpty(serverMicroIOUpdatesUrl))
                    {
                        LogError("GetApplicationsInfoList -> ServerMicroIOUpdatesUrl config not valid.");
                        return new List<WSAplicacaoDisponivel>();
                    }

                    // Relative paths such as "api/WSMain/..." are resolved against BaseAddress by
                    // normal URI rules. If the base has no trailing slash, its last path segment
                    // is replaced instead of extended.
                    hc.BaseAddress = new Uri(serverMicroIOUpdatesUrl);
                    hc.DefaultRequestHeaders.Accept.Clear();
                    hc.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));

                    // QueryStringBuilder produces the "?eUid=..." part that is appended to the
                    // endpoint path below.
                    var queryBuilder = new QueryStringBuilder();
                    queryBuilder.Add("eUid", establishmentUpdateUID);

                    var wsUrl = "api/WSMain/GetInfoAppsByEstablishment" + queryBuilder.ToString();

                    LogTrace("GetApplicationsInfoList ->  WS GetInfoAppsByEstablishment URL:{0}", wsUrl);
                    LogTrace("Base Address:" + serverMicroIOUpdatesUrl);

                    HttpResponseMessage response = null;

                    try
                    {
                        response = hc.GetAsync(wsUrl).Result;
                    }
                    catch (Exception ex)
                    {
                        Log.Debug("GetAsync" + ex.ToString());
                    }

                    if (response.IsSuccessStatusCode)
                    {
                        // Deserializes the server's Result<List<...>> envelope. A server-side
                        // failure arrives as Ok=false with a Message rather than as an HTTP error.
                        var r = response.Content.ReadAsAsync<Result<List<WSAplicacaoDisponivel>>>().Result;

                        if (!r.Ok)
                        {
                            LogError("GetApplicationsInfoList -> {0}", r.Message);
                            return new List<WSAplicacaoDisponivel>();
                        }

                        // Builds a comma-separated list of names only for the trace log. For
                        // example, apps A and B log as "A, B".
                        var apps = string.Join(", ", r.Value.Select(p => p.ApplicationName));
                        LogTrace("GetApplicationsInfoList -> Apps for this establishment: {0}", apps);

                        return r.Value;
                    }

                    LogError("GetApplicationsInfoList -> Error calling GetInfoAppsByEstablishment: StatusCode={0}", response.StatusCode.ToString());
                    return new List<WSAplicacaoDisponivel>();
                }
            }
            catch (System.AggregateException ex)
            {
                LogErrorException(ex.InnerExceptions[0], "GetApplicationsInfoList -> Error GetApplicationsInfoList");

                if (ex.InnerException != null) LogErrorException(ex.InnerException, "GetApplicationsInfoList -> Error GetApplicationsInfoList");
                return new List<WSAplicacaoDisponivel>();
            }
            catch (Exception ex)
            {
                LogErrorException(ex, "GetApplicationsInfoList -> Error GetApplicationsInfoList");
                return new List<WSAplicacaoDisponivel>();
            }
        }

        /// <summary>
        /// Answers true only when the server returns 2xx and its Result has Ok=true. The list
        /// inside the reply is not examined. A missing setting, a non-2xx status, Ok=false or any
        /// exception all give false.
        /// </summary>
        public async static Task<bool> CheckApplicationNeedsToBeUpdated(string establishmentUpdateUID, string applicationId, string applicationName)
        {
            try
            {

                using (var hc = new HttpClient())
                {

                    var serverMicroIOUpdatesUrl = ConfigUtils.GetValue<string>("ServerMicroIOUpdatesUrl", "https://updates.example/");

                    if (string.IsNullOrEmpty(serverMicroIOUpdatesUrl))
                    {
                        LogError("CheckApplicationNeedsToBeUpdated({0}) -> ServerMicroIOUpdatesUrl config not valid.", applicationName);
                        return false;
                    }

                    hc.BaseAddress = new Uri(serverMicroIOUpdatesUrl);
                    hc.DefaultRequestHeaders.Accept.Clear();
                    hc.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));

                    var queryBuilder = new QueryStringBuilder();
                    queryBuilder.Add("eUid", establishmentUpdateUID);
                    queryBuilder.Add("applicationId", applicationId);

                    var wsUrl = "api/WSMain/CheckNeedForUpdateByApplication" + queryBuilder.ToString();

                    HttpResponseMessage response = hc.GetAsync(wsUrl).Result;

                    if (response.IsSuccessStatusCode)
                    {
                        var needsToBeUpdated = response.Content.ReadAsAsync<Result<List<WSAplicacaoDisponivel>>>().Result;

                        if (!needsToBeUpdated.Ok)
                        {
                            LogTrace("CheckApplicationNeedsToBeUpdated({0}) -> {1}", applicationName, needsToBeUpdated.Message);
                            return false;
                        }

                        // On success a non-empty Message is still traced, so informational text
                        // from the server shows up in the trace log.
                        if (!string.IsNullOrEmpty(needsToBeUpdated.Message))
                        {
                            LogTrace("CheckApplicationNeedsToBeUpdated({0}) -> {1}", applicationName, needsToBeUpdated.Message);
                        }

                        return true;
                    }

                    LogError("CheckApplicationNeedsToBeUpdated({0}) -> Error calling CheckNeedForUpdateByApplication: StatusCode={1}", applicationName, response.StatusCode.ToString());
                    return false;
                }
            }
            catch (Exception ex)
            {
                LogErrorException(ex, "CheckApplicationNeedsToBeUpdated -> Error CheckNeedForUpdateByApplication");
                return false;
            }
        }

        /// <summary>
        /// Asks the server which version this application should move to, sending the
        /// establishment, the application id and the current version as query values. Returns the
        /// Version from the Result&lt;Version&gt; reply, or null on a missing setting, a non-2xx
        /// status, Ok=false or an exception.
        /// </summary>
        public static Version GetVersionToUpdateApplicationAsync(string establishmentUpdateUID, string applicationId, string applicationName, string currentVersion)
        {
            try
            {
                using (var hc = new HttpClient())
                {
                    var serverMicroIOUpdatesUrl = ConfigUtils.GetValue<string>("ServerMicroIOUpdatesUrl", "https://updates.example/");

                    if (string.IsNullOrEmpty(serverMicroIOUpdatesUrl))
                    {
                        LogError("GetVersionToUpdateApplicationAsync({0}) -> ServerMicroIOUpdatesUrl config not valid.", applicationName);
                        return null;
                    }

                    hc.BaseAddress = new Uri(serverMicroIOUpdatesUrl);
                    hc.DefaultRequestHeaders.Accept.Clear();
                    hc.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));

                    var queryBuilder = new QueryStringBuilder();
                    queryBuilder.Add("eUid", establishmentUpdateUID);
                    queryBuilder.Add("applicationId", applicationId);
                    queryBuilder.Add("currentVerion", currentVersion);

                    var wsUrl = "api/WSMain/GetVersionToUpdateByApplication" + queryBuilder.ToString();

                    LogDebug("GetVersionToUpdateApplicationAsync({0}) -> GET: {1}", applicationName, wsUrl);

                    var response = hc.GetAsync(wsUrl).Result;

                    if (!response.IsSuccessStatusCode)
                    {
                        LogError("GetVersionToUpdateApplicationAsync({0}) -> Error calling CheckNeedForUpdateByApplication: StatusCode={1}", applicationName, response.StatusCode.ToString());
                        return null;
                    }

                    // The Value of an Ok reply is returned as is, so a null Version inside a
                    // successful reply also reaches the caller as null.
                    var needsToBeUpdated = response.Content.ReadAsAsync<Result<Version>>().Result;

                    if (!needsToBeUpdated.Ok)
                    {
                        LogTrace("GetVersionToUpdateApplicationAsync({0}) -> {1}", applicationName, needsToBeUpdated.Message);
                        return null;
                    }

                    if (!string.IsNullOrEmpty(needsToBeUpdated.Message))
                    {
                        LogTrace("GetVersionToUpdateApplicationAsync({0}) -> {1}", applicationName, needsToBeUpdated.Message);
                    }

                    return needsToBeUpdated.Value;
                }
            }
            catch (Exception ex)
            {
                LogErrorException(ex, "GetVersionToUpdateApplicationAsync -> Error GetVersionToUpdateApplicationAsync");
                return null;
            }
        }

        /// <summary>
        /// Reports a finished update by posting the message as JSON. Non-2xx returns Result.Error
        /// with the reason phrase. An exception returns null rather than an error Result, so
        /// callers must check for null as well as for Ok.
        /// </summary>
        public static Result MarkAsUpdated(WSMarkAsUpdatedMessage updateMessage)
        {
            try
            {
                var serverMicroIOUpdatesUrl = ConfigUtils.GetValue<string>("ServerMicroIOUpdatesUrl", "https://updates.example/");

                if (string.IsNullOrEmpty(serverMicroIOUpdatesUrl))
                {
                    LogError("MarkAsUpdated -> ServerMicroIOUpdatesUrl config not valid.");
                    return Result.Error("ServerMicroIOUpdatesUrl config not valid.");
                }

                using (var hc = new HttpClient())
                {
                    hc.BaseAddress = new Uri(serverMicroIOUpdatesUrl);
                    hc.DefaultRequestHeaders.Accept.Clear();
                    hc.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));

                    var response = hc.PostAsJsonAsync<WSMarkAsUpdatedMessage>("api/WSMain/MarkAsUpdated", updateMessage).Result;

                    if (!response.IsSuccessStatusCode)
                    {
                        LogError("MarkAsUpdated -> Error calling CheckNeedForUpdateByApplication: StatusCode={0}", response.StatusCode.ToString());
                        return Result.Error(response.ReasonPhrase);
                    }

                    return Result.NewOk();
                }
            }
            catch (Exception ex)
            {
                LogErrorException(ex, "MarkAsUpdated -> Error MarkAsUpdated");
                return null;
            }
        }

        /// <summary>
        /// Posts the result text as the JSON body, with ID and Ok in the query string. For example,
        /// ID=42 and Ok=true give "?ID=42&amp;Ok=true", because bool.ToString yields "True" and it
        /// is lowercased. There is no configuration check or try/catch. An empty setting makes new
        /// Uri throw, and a non-2xx reply throws from EnsureSuccessStatusCode. The server's own
        /// Result is returned as deserialized.
        /// </summary>
        public static Result QueryMarcarComoExecutada(long ID, string result, bool Ok)
        {
            var serverMicroIOUpdatesUrl = ConfigUtils.GetValue<string>("ServerMicroIOUpdatesUrl", "https://updates.example/");


            using (var client = new HttpClient() { BaseAddress = new Uri(serverMicroIOUpdatesUrl) })
            {
                HttpResponseMessage response = client.PostAsync(
                    "api/WSMain/QueryEstabelecimentoMarcarComoExecutada?ID=" + ID.ToString() + "&Ok=" + Ok.ToString().ToLower(), result, new JsonMediaTypeFormatter()).Result;
                response.EnsureSuccessStatusCode();
                return response.Content.ReadAsAsync<Result>().Result;
            }

        }

        /// <summary>
        /// Same request shape and failure behaviour as QueryMarcarComoExecutada, but sent to the
        /// TaskEstabelecimentoMarcarComoExecutada endpoint. The ID is the one given by the caller,
        /// and the reply body is read as the server's Result.
        /// </summary>
        public static Result TaskMarcarComoExecutada(long ID, string result, bool Ok)
        {
            var serverMicroIOUpdatesUrl = ConfigUtils.GetValue<string>("ServerMicroIOUpdatesUrl", "https://updates.example/");


            using (var client = new HttpClient() { BaseAddress = new Uri(serverMicroIOUpdatesUrl) })
            {
                HttpResponseMessage response = client.PostAsync(
                    "api/WSMain/TaskEstabelecimentoMarcarComoExecutada?ID=" + ID.ToString() + "&Ok=" + Ok.ToString().ToLower(), result, new JsonMediaTypeFormatter()).Result;
                response.EnsureSuccessStatusCode();
                return response.Content.ReadAsAsync<Result>().Result;
            }

        }
        #endregion
    }
}
