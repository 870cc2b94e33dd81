/*
 * Fetches an asset list from the server over HTTP, turns each entry into an AMPSAsset through the
 * manager, and hands the resulting catalogs back to that manager. Start launches RunAsyncThread,
 * which downloads the body into jsonContent and then calls processAssetListServerData. That method
 * fills serverAssetCatalog and serverVersionCatalog and, when buildCatalog is set, passes entries
 * on to addServerAssetToAssetList, which merges them into the manager's local catalog. The flags
 * assetCatalogDownloaded and jsonDownloadInProgress track the download's state, and the outcome
 * reaches the manager through its finish and failure callbacks.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading.Tasks;
using System.IO.IsolatedStorage;
using System.Net.Http;
using Newtonsoft.Json.Linq;
using System.Runtime.CompilerServices;

namespace NordeZo.JSON
{
    public sealed class JSONProxy
    {
        private String src = "";
        /// <summary>
        /// Holds the last downloaded response body; processAssetListServerData parses it, so it has
        /// to be set before that call.
        /// </summary>
        private String jsonContent;
        private Task thread;
        private bool assetCatalogDownloaded;
        private bool jsonDownloadInProgress;
        /// <summary>
        /// When false, the server catalogs are still built and handed to the manager, but no entry
        /// is merged into the local catalog.
        /// </summary>
        private bool buildCatalog;
        private List<AMPSAsset> serverAssetCatalog;
        private Dictionary<String, String> serverVersionCatalog;
        private AMPSAssetManager manager;


        public JSONProxy( String src, bool buildCatalog, AMPSAssetManager manager)
        {
            this.src = src;
            this.buildCatalog = buildCatalog;
            this.manager = manager;
            this.assetCatalogDownloaded = false;
            this.jsonDownloadInProgress = false;
            this.serverAssetCatalog = new List<AMPSAsset>();
            this.serverVersionCatalog = new Dictionary<string, string>();
        }

        public void Start()
        {
            // The returned task is not awaited, so Start returns once the request is under way and
            // results arrive only through the manager's callbacks.
            this.RunAsyncThread();
        }



        private async Task RunAsyncThread() 
        {
            HttpResponseMessage response = null;
            try
            {
                using (HttpClient client = new HttpClient())
                {
                    // Replaces whatever src the constructor was given; the URL is rebuilt from
                    // the server name and manager.getLink() on every run.
                    src = AMPSConstants.SERVER_NAME() + "listassets/" + manager.getLink();
                    jsonDownloadInProgress = true;
                    response = await client.GetAsync(this.src);

                    // A non-success status throws HttpRequestException, which the catch below
                    // reports as a failure.
                    response.EnsureSuccessStatusCode();

                    if (response != null)
                    {
                        string responseAsString = await response.Content.ReadAsStringAsync();
                        jsonContent = responseAsString;
                        assetCatalogDownloaded = true;
                        jsonDownloadInProgress = false;
                        // The flags are updated before parsing; if parsing throws, the catch below
                        // resets assetCatalogDownloaded to false.
                        this.processAssetListServerData();
                        if (manager != null)
                        {
                            // Runs after processAssetListServerData, which throws for a list it
                            // cannot read, so such a list is reported through the failure callback.
                            manager.assetManagerServerListDidFinishLoading();
                        }
                    }
                    else
                    {
                        jsonContent = null;
                        jsonDownloadInProgress = false;
                    }
                }
            }
            catch (System.Exception e)
            {
                assetCatalogDownloaded = false;
                jsonDownloadInProgress = false;
                // A null manager already throws when the URL is built above and lands in this
                // catch, so this check keeps the catch from throwing again.
                if (manager != null)
                {
                    // Only the wrapper's fixed message reaches the manager; the inner exception's
                    // details are not passed on.
                    Exception ex = new Exception("Unable to get assetlist", e);
                    manager.assetManagerServerListDidFailWithError(ex.Message);
                }
            }
        }

        /// <summary>
        /// Clears both catalogs first, so each run replaces the last one. Expects
        /// {"result":{"data":[...]}}. Any error abandons the rest of the list and is thrown on, and
        /// setServerAssetCatalog is then not called.
        /// </summary>
        private void
        processAssetListServerData()
        {
            
            serverAssetCatalog.Clear();
            serverVersionCatalog.Clear();
            
            try
            {
                JObject o = JObject.Parse(jsonContent);
                // A missing "result" or "data" key, or a value that is not an array, throws here
                // and abandons the list.
                JArray parsedObj = (JArray)o["result"]["data"];
                for (int i = 0; i < parsedObj.Count; i++)
                {
                    bool downloadAsset = false;
                    bool newerVersionAvailable = false;
                    var dict = (JObject)parsedObj[i];
                    AMPSAsset tempAsset = manager.initELVOFENAssetFromAssetDict(dict);
                    bool alreadyExists = false;
                   
                    // A repeated name gets "1" appended until it is new, e.g. "intro" three
                    // times gives "intro", "intro1" and "intro11".
                    foreach (AMPSAsset compareAsset in serverAssetCatalog)
                    {
                        if (compareAsset.getAssetName() == tempAsset.getAssetName())
                        {
                            alreadyExists = true;
                        }
                    }

                    while (alreadyExists)
                    {
                        tempAsset.setAssetName(tempAsset.getAssetName() + "1");
                        alreadyExists = serverAssetCatalog.Exists(compareAsset => compareAsset.getAssetName() == tempAsset.getAssetName());
                    }
                    

                    // The asset joins the catalog under its final, unique name, so the version
                    // dictionary below is keyed by that name as well.
                    serverAssetCatalog.Add(tempAsset);
                    // Versions are read with the invariant culture. A version that does not parse
                    // aborts the whole list.
                    double tempDoubleVersion = Double.Parse(tempAsset.getAssetVersion(), CultureInfo.InvariantCulture);
                    String serverVersion;
                    
                    try
                    {
                        // For a name not yet in the dictionary, TryGetValue leaves serverVersion
                        // null, Double.Parse then throws, and the catch records this version and
                        // counts it as newer.
                        serverVersionCatalog.TryGetValue(tempAsset.getAssetName(), out serverVersion);
                        // A stored version is replaced only by a strictly greater one, e.g. 1.5
                        // replaces 1.2 but 1.2 does not replace 1.2.
                        if (tempDoubleVersion > Double.Parse(serverVersion, CultureInfo.InvariantCulture))
                        {
                            serverVersionCatalog[tempAsset.getAssetName()] = tempAsset.getAssetVersion();
                            newerVersionAvailable = true;
                        }
                    }
                    catch (Exception)
                    {
                        serverVersionCatalog[tempAsset.getAssetName()] = tempAsset.getAssetVersion();
                        newerVersionAvailable = true;
                    }

                    if (buildCatalog)
                    {
                        // An entry is merged into the local catalog only when the version step
                        // above marked it as newer.
                        if (downloadAsset || newerVersionAvailable)
                        {
                            // addServerAssetToAssetList is async void, so the loop moves on
                            // without waiting for it, and its exceptions do not reach the catch in
                            // this method.
                            addServerAssetToAssetList(dict);
                        }
                    }
                }

                // Runs once per list, after every entry has been handled, passing the two
                // collections this proxy keeps and clears at the start of each run.
                manager.setServerAssetCatalog(serverAssetCatalog, serverVersionCatalog);
            }
            catch (Exception) { throw; }
        }

        /// <summary>
        /// Builds a fresh AMPSAsset from the same JSON entry, derives its archived and downloaded
        /// flags from file sizes, stores it in the manager's local catalog by asset name, and
        /// finally marks the stored asset verified when the manager finds its file.
        /// </summary>
        private async void addServerAssetToAssetList(JObject assetData)
        {
            // get asset
            AMPSAsset tempAsset = manager.initELVOFENAssetFromAssetDict(assetData);

            // With 500 on the server and 0 uncompressed, uncompressed becomes 500 and the asset is
            // not archived; with 500 and 1200 it is archived; with two equal non-zero sizes
            // neither branch runs and the archived flag stays as the manager built it.
            if (tempAsset.getFileSizeOnServer() != 0 && tempAsset.getFileSizeUncompressed() == 0)
            {
                tempAsset.setFileSizeUncompressed(tempAsset.getFileSizeOnServer());
                tempAsset.setArchived(false);
            }
            else if (tempAsset.getFileSizeUncompressed() != 0 && tempAsset.getFileSizeOnServer() != 0 && tempAsset.getFileSizeOnServer() != tempAsset.getFileSizeUncompressed())
            {
                tempAsset.setArchived(true);
            }

            // The check is given the file name together with the server's size.
            bool downloaded = await manager.getisAssetFileDownloadedNamed(tempAsset.getFileName(), tempAsset.getFileSizeOnServer());

            // A file already on disk with the server's size counts as downloaded, unless it is
            // an archive.
            if (downloaded)
            {
                if (tempAsset.isArchived())
                {
                    tempAsset.setDownloaded(false);
                }

                else
                {
                    tempAsset.setDownloaded(true);
                }
            }


            
            // An asset already in the local catalog is replaced.
            Dictionary<String, AMPSAsset> localAssetCatalog = (Dictionary<String, AMPSAsset>)manager.getCurrentLocalAssetCatalog();
            localAssetCatalog[tempAsset.getAssetName()] = tempAsset;
            manager.setCurrentLocalAssetCatalog(localAssetCatalog);
            // The asset is looked up again by name after the catalog is written back, so the
            // verified flag is set on whatever the manager now holds under that name.
            AMPSAsset verifyAsset = manager.assetNamed(tempAsset.getAssetName());

            bool verified = await manager.getisAssetFileNamed(tempAsset.getFileName(), tempAsset.getAssetName());
            if (verified)
            {
                verifyAsset.setVerified(true);
            }
        }

    }
}
