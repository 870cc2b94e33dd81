using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using NordeZo.JSON;

namespace NordeZo
{
    /// <summary>
    /// Holds the local asset catalog (what the device has) and the server catalog (what the asset
    /// list offers), and downloads assets one at a time from a queue into the asset folder. Results
    /// go back to the RALVORIAAssetManager.
    /// </summary>
    public sealed class AMPSAssetManager
    {
        private static HttpClient client = new HttpClient();
        private RALVORIAAssetManager listener;
        private string assetDir;
        private string link;
        private IDictionary<String, AMPSAsset> localAssetCatalog = new Dictionary<String, AMPSAsset>();
        private IList<AMPSAsset> serverAssetCatalog = new List<AMPSAsset>();
        private IDictionary<String, String> serverVersionCatalog = new Dictionary<String, String>();
        private Queue<KeyValuePair<String, String>> downloadQueue = new Queue<KeyValuePair<String, String>>();
        private bool suspended;
        private bool downloading;
        private long queuedBytes;
        private long downloadedBytes;
        private CancellationTokenSource cancelSource = new CancellationTokenSource();

        public AMPSAssetManager(RALVORIAAssetManager listener)
        {
            this.listener = listener;
        }

        public void initialize(string assetDir, string app, string lang, string quality, string appVersion, string device, string screenSize)
        {
            this.assetDir = assetDir;
            link = app + "/" + lang + "/" + quality + "/" + appVersion + "/" + device + "/" + screenSize;
        }

        public string getLink()
        {
            return link;
        }

#region Catalogs

        /// <summary>
        /// Building the catalog starts the local catalog afresh: JSONProxy fills it from the asset
        /// list and the files already in the asset folder.
        /// </summary>
        public void downloadAssetCatalogFromServerBuildAssetCatalog(string src, bool buildCatalog)
        {
            if (buildCatalog)
            {
                localAssetCatalog = new Dictionary<String, AMPSAsset>();
            }
            new JSONProxy(src, buildCatalog, this).Start();
        }

        public void assetManagerServerListDidFinishLoading()
        {
            listener.assetManagerServerListDidFinishLoading();
        }

        public void assetManagerServerListDidFailWithError(string error)
        {
            listener.assetManagerServerListDidFailWithError(error);
        }

        /// <summary>
        /// An asset-list entry: {"name":..,"version":..,"fileName":..,"url":..,"size":..,"uncompressedSize":..};
        /// a relative url is resolved against AMPSConstants.SERVER_NAME().
        /// </summary>
        public AMPSAsset initELVOFENAssetFromAssetDict(JObject dict)
        {
            return new AMPSAsset((string)dict["name"], (string)dict["version"], (string)dict["fileName"], (string)dict["url"],
                (long?)dict["size"] ?? 0, (long?)dict["uncompressedSize"] ?? 0);
        }

        public void setServerAssetCatalog(IList<AMPSAsset> assets, IDictionary<String, String> versions)
        {
            serverAssetCatalog = assets;
            serverVersionCatalog = versions;
        }

        public IList<AMPSAsset> getServerAssetCatalog()
        {
            return serverAssetCatalog;
        }

        public IDictionary<String, AMPSAsset> getCurrentLocalAssetCatalog()
        {
            return localAssetCatalog;
        }

        public void setCurrentLocalAssetCatalog(IDictionary<String, AMPSAsset> catalog)
        {
            localAssetCatalog = catalog;
        }

        public AMPSAsset assetNamed(string assetName)
        {
            AMPSAsset asset = null;
            localAssetCatalog.TryGetValue(assetName, out asset);
            return asset;
        }

        public string latestVersionForAssetNamed(string assetName)
        {
            String version;
            if (serverVersionCatalog.TryGetValue(assetName, out version))
            {
                return version;
            }
            AMPSAsset asset = assetNamed(assetName);
            return asset == null ? null : asset.getAssetVersion();
        }

        /// <summary>
        /// True for an asset on the server that the local catalog lacks or holds at an older version.
        /// </summary>
        public bool serverHasNewerVersionForAssetNamed(string assetName)
        {
            String serverVersion;
            if (!serverVersionCatalog.TryGetValue(assetName, out serverVersion))
            {
                return false;
            }
            AMPSAsset asset = assetNamed(assetName);
            return asset == null || Double.Parse(serverVersion, CultureInfo.InvariantCulture) > Double.Parse(asset.getAssetVersion(), CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Answers at once, so that JSONProxy's catalog building ends before its list callback runs.
        /// </summary>
        public Task<bool> getisAssetFileDownloadedNamed(string fileName, long fileSize)
        {
            using (StreamReader reader = RALVORIAFile.OpenText(assetDir + fileName))
            {
                return Task.FromResult(reader != null && reader.BaseStream.Length == fileSize);
            }
        }

        public Task<bool> getisAssetFileNamed(string fileName, string assetName)
        {
            return Task.FromResult(assetNamed(assetName) != null && RALVORIAFile.Exists(assetDir + fileName));
        }

        public void saveLocalAssetCatalogStateToFileAtPath(string path, bool atomically)
        {
            // Atomically: the catalog is written beside the file first, so a write cut short
            // leaves the saved catalog as it was.
            string target = atomically ? path + ".tmp" : path;
            using (StreamWriter writer = RALVORIAFile.CreateText(target))
            {
                writer.Write(JsonConvert.SerializeObject(localAssetCatalog));
            }
            if (atomically)
            {
                RALVORIAFile.Copy(target, path, true);
                RALVORIAFile.Delete(target);
            }
        }

        /// <summary>
        /// Throws when there is no saved catalog, or an empty one.
        /// </summary>
        public void restoreLocalAssetCatalogStateFromFileAtPath(string path)
        {
            using (StreamReader reader = RALVORIAFile.OpenText(path))
            {
                Dictionary<String, AMPSAsset> catalog = reader == null ? null : JsonConvert.DeserializeObject<Dictionary<String, AMPSAsset>>(reader.ReadToEnd());
                if (catalog == null)
                {
                    throw new FileNotFoundException("No asset catalog at " + path);
                }
                localAssetCatalog = catalog;
            }
        }

#endregion Catalogs

#region Download queue

        /// <summary>
        /// Queues the asset of the local catalog and starts the queue unless it is suspended. The
        /// download takes the server catalog's entry, so the version is the server's whatever
        /// version the caller names (RALVORIAAssetManager passes the app version there).
        /// </summary>
        public void downloadAssetNamed(string assetName, string version, string userInfo)
        {
            lock (downloadQueue)
            {
                downloadQueue.Enqueue(new KeyValuePair<String, String>(assetName, userInfo));
                queuedBytes += assetNamed(assetName).getFileSizeOnServer();
            }
            startAllDownloads();
        }

        /// <summary>
        /// Runs the queue unless it is suspended; an empty queue reports all finished at once.
        /// </summary>
        public void startAllDownloads()
        {
            lock (downloadQueue)
            {
                if (suspended || downloading)
                {
                    return;
                }
                downloading = true;
            }
            Task.Run(RunDownloadQueue);
        }

        /// <summary>
        /// Empties the queue and cancels the download in progress.
        /// </summary>
        public void stopAllDownloads()
        {
            lock (downloadQueue)
            {
                downloadQueue.Clear();
                queuedBytes = 0;
                downloadedBytes = 0;
                cancelSource.Cancel();
                cancelSource = new CancellationTokenSource();
            }
        }

        /// <summary>
        /// The download in progress ends; the next waits for resumeDownloadQueue.
        /// </summary>
        public void suspendDownloadQueue()
        {
            suspended = true;
        }

        public void resumeDownloadQueue()
        {
            suspended = false;
            startAllDownloads();
        }

        private async Task RunDownloadQueue()
        {
            bool completed = true;
            while (true)
            {
                KeyValuePair<String, String> next;
                CancellationToken token;
                lock (downloadQueue)
                {
                    if (suspended || downloadQueue.Count == 0)
                    {
                        downloading = false;
                        if (downloadQueue.Count > 0 || !completed)
                        {
                            return;
                        }
                        queuedBytes = 0;
                        downloadedBytes = 0;
                        break;
                    }
                    next = downloadQueue.Dequeue();
                    token = cancelSource.Token;
                }
                completed = await Download(next.Key, next.Value, token);
            }
            listener.onAssetDownloadAllFinished();
        }

        /// <summary>
        /// Streams the server's file into the asset folder and marks the local asset downloaded
        /// with the server's version. Returns false when the download was cancelled.
        /// </summary>
        private async Task<bool> Download(string assetName, string userInfo, CancellationToken token)
        {
            AMPSAsset local = assetNamed(assetName);
            AMPSAsset source = local;
            foreach (AMPSAsset serverAsset in serverAssetCatalog)
            {
                if (serverAsset.getAssetName() == assetName)
                {
                    source = serverAsset;
                }
            }
            listener.onAssetDownloadStarted(userInfo);
            try
            {
                Uri url = new Uri(new Uri(AMPSConstants.SERVER_NAME()), source.getFileURL());
                using (HttpResponseMessage response = await client.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, token))
                {
                    response.EnsureSuccessStatusCode();
                    long size = response.Content.Headers.ContentLength ?? source.getFileSizeOnServer();
                    using (Stream input = await response.Content.ReadAsStreamAsync())
                    using (Stream output = RALVORIAFile.CreateStreamFile(assetDir + source.getFileName()))
                    {
                        byte[] buffer = new byte[8192];
                        long done = 0;
                        int read;
                        while ((read = await input.ReadAsync(buffer, 0, buffer.Length, token)) > 0)
                        {
                            output.Write(buffer, 0, read);
                            done += read;
                            downloadedBytes += read;
                            listener.onAssetDownloadProgressUpdate(userInfo, size > 0 ? 100f * done / size : 100f);
                            listener.onAssetDownloadTotalProgressUpdate(100f * downloadedBytes / Math.Max(queuedBytes, downloadedBytes));
                        }
                    }
                }
                local.setAssetVersion(source.getAssetVersion());
                local.setDownloaded(true);
                listener.onAssetDownloadComplete(userInfo);
            }
            catch (OperationCanceledException)
            {
                listener.onAssetDownloadCancelled(userInfo);
                return false;
            }
            catch (Exception ex)
            {
                listener.onAssetDownloadFailed(userInfo, ex);
            }
            return true;
        }

#endregion Download queue
    }
}
