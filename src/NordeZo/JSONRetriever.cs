/*
 * Builds the sync and time URLs from the server name, then issues GET requests through one shared
 * HttpClient. Every request goes through Get, which reports the HTTP status to the server-status
 * delegate before the caller looks at the body. SendRequest parses the sync answer, writes each
 * row through DBMgr and reports a final status, while the time requests pass the raw body to the
 * game callbacks. ConstructURLS must run before any request, because the URLs and the data-status
 * delegate are set only there.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace NordeZo
{
    /// <summary>
    /// Requests the content data and the server times from the content server. The database sync
    /// writes the answer through DBMgr and reports through the data-status delegate; every request
    /// reports its HTTP status through the server-status delegate.
    /// </summary>
    public sealed class JSONRetriever
    {
        /// <summary>
        /// The client is static, so every instance shares one client and its connections.
        /// </summary>
        private static HttpClient client = new HttpClient();
        private RALVORIA_SERVER_STATUS serverStatus;
        private RALVORIA_DATA_STATUS dataStatus;
        private string appVersion;
        private IGCS_Delegate callbacks;
        private string syncURL;
        private string serverTimeURL;
        private string epochTimeURL;
        /// <summary>
        /// cancelRequest replaces this source, and Get reads the field each time it starts a
        /// request.
        /// </summary>
        private CancellationTokenSource cancelSource = new CancellationTokenSource();

        public JSONRetriever(RALVORIA_SERVER_STATUS serverStatus, string appVersion, IGCS_Delegate callbacks)
        {
            this.serverStatus = serverStatus;
            this.appVersion = appVersion;
            this.callbacks = callbacks;
        }

        public void ConstructURLS(string appName, string langCode, RALVORIA_DATA_STATUS dataStatus)
        {
            this.dataStatus = dataStatus;
            syncURL = AMPSConstants.SERVER_NAME() + "sync/" + appName + "/" + langCode;
            serverTimeURL = AMPSConstants.SERVER_NAME() + "servertime";
            epochTimeURL = AMPSConstants.SERVER_NAME() + "epochtime";
        }

        /// <summary>
        /// Expects {"result":{"timeStamp":..,"version":..,"lastModified":..,"data":{"table":[{"column":"value"},..],..}}}.
        /// </summary>
        public async void SendRequest()
        {
            // The query carries DBMgr's stored last-modified value and the app version, both
            // escaped.
            string url = syncURL + "?lastModified=" + Uri.EscapeDataString(DBMgr.getDBMgrInstance().GetLastModified())
                + "&appVersion=" + Uri.EscapeDataString(appVersion);
            Tuple<int, string> answer = await Get(url);
            int status = answer.Item1;
            // A 2xx answer that parses and writes reports 200 whatever its actual code. A parse or
            // write failure, such as an empty body, reports 0. A non-2xx answer has no body and
            // keeps its HTTP code, for example 404. A network failure stays 0.
            if (answer.Item2 != null)
            {
                try
                {
                    WriteDatabase((JObject)JObject.Parse(answer.Item2)["result"]);
                    status = 200;
                }
                catch (Exception)
                {
                    status = 0;
                }
            }
            // dataStatus is null until ConstructURLS sets it.
            if (dataStatus != null)
            {
                dataStatus(status);
            }
        }

        private void WriteDatabase(JObject result)
        {
            DBMgr db = DBMgr.getDBMgrInstance();
            db.open();
            try
            {
                foreach (JProperty table in ((JObject)result["data"]).Properties())
                {
                    db.setTableName(table.Name);
                    foreach (JObject row in table.Value)
                    {
                        foreach (JProperty column in row.Properties())
                        {
                            // Each column goes in as a one-entry dictionary keyed by its own name.
                            // A JSON null becomes a null string.
                            db.AddKeyValueToSectionMap(column.Name, new Dictionary<String, String> { { column.Name, (string)column.Value } });
                        }
                        db.UpdateDatabase();
                    }
                }
            }
            finally
            {
                // Closing in finally keeps the database from staying open when a row throws. The
                // exception still reaches SendRequest, which reports 0.
                db.close();
            }
            // Only reached after every table is written, so a failed write never records the new
            // timestamp, version or last-modified value.
            db.UpdateRALVORIAFile((string)result["timeStamp"], (string)result["version"], (string)result["lastModified"]);
        }

        public async void RequestServerTime()
        {
            // On failure the body is null and no callback runs; only the server-status delegate
            // hears of it.
            string body = (await Get(serverTimeURL)).Item2;
            if (body != null)
            {
                callbacks.NordeZo_ServerTime(body);
            }
        }

        public async void RequestEpochServerTime()
        {
            string body = (await Get(epochTimeURL)).Item2;
            if (body != null)
            {
                callbacks.NordeZo_EpochServerTime(body);
            }
        }

        /// <summary>
        /// The fresh source is stored before the old one is cancelled, so requests started
        /// afterwards get a live token. Requests already in flight end with a cancellation, which
        /// Get turns into status 0.
        /// </summary>
        public void cancelRequest()
        {
            CancellationTokenSource cancelled = cancelSource;
            cancelSource = new CancellationTokenSource();
            cancelled.Cancel();
        }

        /// <summary>
        /// Returns the HTTP status (0 when the request fails) and, for a success, the body.
        /// </summary>
        private async Task<Tuple<int, string>> Get(string url)
        {
            int status = 0;
            string body = null;
            try
            {
                using (HttpResponseMessage response = await client.GetAsync(url, cancelSource.Token))
                {
                    // The status is taken before the body is read, so a failed body read still
                    // falls to the catch and resets it to 0.
                    status = (int)response.StatusCode;
                    if (response.IsSuccessStatusCode)
                    {
                        body = await response.Content.ReadAsStringAsync();
                    }
                }
            }
            catch (Exception)
            {
                status = 0;
                body = null;
            }
            if (serverStatus != null)
            {
                serverStatus(status);
            }
            return Tuple.Create(status, body);
        }
    }
}
