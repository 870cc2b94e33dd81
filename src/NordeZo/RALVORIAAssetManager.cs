/*
 * Wraps an AMPSAssetManager for the game and forwards its download events to a single
 * IGCS_Delegate. The constructor makes the asset folder. One of the Init methods must run next,
 * because every other method uses the AMPS manager it creates. RequestAMPSAssetCatalog asks the
 * server for the catalog. When it arrives, assetManagerServerListDidFinishLoading compares each
 * remote asset with the local catalog. It then either queues and starts the downloads, or, after
 * RequestCatalogSize, only reports their total size. The local catalog is saved under the asset
 * folder when all downloads finish or are cancelled, so a later InitAMPSWithValues can restore it.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Runtime.CompilerServices;

namespace NordeZo
{
	/// <summary>
	/// RALVORIAAssetManager 
	/// </summary>
    public sealed class RALVORIAAssetManager
	{
        /// <summary>
        /// Set by the constructor; each new instance replaces the previous one.
        /// </summary>
        private static RALVORIAAssetManager mInstance;

        private AMPSAssetManager AMPSManager;
        private string assetDir;
        string catalogName = "RALVORIAAmps.catalog";
        string appName = "";
        string locale = "ge";
        string quality = "hq";
        string appVersion = "0";
        string device = "iphone";
        string screenSize = "";
        /// <summary>
        /// Static, so every instance shares one delegate. It must be set by an Init method before
        /// any AMPS callback arrives.
        /// </summary>
        static IGCS_Delegate delegateCallback;
        IList<String> assetList = new List<String>();
        IList<String> downloadList = new List<String>();
        bool buildCatalog;
        bool cancelDownload;
        /// <summary>
        /// Running total of getFileSizeOnServer values for the assets chosen in one catalog pass.
        /// It is reset to zero at the end of each pass.
        /// </summary>
        static float downloadSize = 0f;
        static float sizeBuffer = 0f;
        static bool requestedSize = false;
        static bool assetsToDownload = false;
        int mCurrentDownload;

		/// <summary>
		/// Initializes a new instance of the <see cref="RALVORIAAssetManager"/> class.
		/// </summary>
		/// <param name='path'>
		/// Path.
		/// </param>
        public RALVORIAAssetManager(string path)
        {
            // The trailing backslash lets catalogName be appended directly to build the catalog
            // file path.
            assetDir = path + "\\RALVORIAAssets\\";
            if (!RALVORIAFile.FolderExists(assetDir))
            {
                RALVORIAFile.mkdirs(assetDir);
            }
            mInstance = this;
        }

        /// <summary>
        /// Initializs the AMPS with app name.
        /// </summary>
        /// <param name="appName">App name.</param>
        /// <param name="screenSize">Screen size.</param>
        /// <param name="clientCallbacks">Client callbacks.</param>
        public void InitAMPSWithAppName(string appName, string screenSize, IGCS_Delegate clientCallbacks)
        {
            this.appName = appName;
            this.screenSize = screenSize;
            delegateCallback = clientCallbacks;
            // Unlike InitAMPSWithValues, this neither restores the saved catalog nor resets
            // buildCatalog or cancelDownload.
            AMPSManager = new AMPSAssetManager(this);
            AMPSManager.initialize(assetDir, appName, locale, quality, appVersion, device, screenSize);
        }

		/// <summary>
		/// Initializs the AMPS
		/// </summary>
		/// <param name="app">app.</param>
		/// <param name="lang">lang.</param>
		/// <param name="quality">Quality.</param>
		/// <param name="appVersion">App version.</param>
		/// <param name="device">Device.</param>
		/// <param name="screenSize">Screen size.</param>
		/// <param name="clientCallbacks">Client callbacks.</param>
		public void InitAMPSWithValues(string app, string lang, string quality, string appVersion, string device, string screenSize, IGCS_Delegate clientCallbacks)
        {
			this.appVersion = appVersion;
			AMPSManager = new AMPSAssetManager (this);
			AMPSManager.initialize (assetDir, app, lang, quality, appVersion, device, screenSize);
			string localCataloguePath = assetDir + catalogName;
			try {
				AMPSManager.restoreLocalAssetCatalogStateFromFileAtPath (localCataloguePath);
			} catch (Exception ex) {
				// A missing or unreadable catalog file sets this flag, which is later passed to
				// the server catalog request.
				buildCatalog = true;
			}
			cancelDownload = false;
			delegateCallback = clientCallbacks;
        }

		/// <summary>
		/// Sets the requestedSize field to true, so Game Server knows to make whatever call we do to get the size of the downloads required.
		/// </summary>
		public void RequestCatalogSize(){
			// The flag is read when the catalog arrives. That pass then sums sizes and reports
			// them instead of queuing any downloads.
			requestedSize = true;
		}

		/// <summary>
		/// Requests the AMPS asset catalog from the game server
		/// </summary>
		public void RequestAMPSAssetCatalog(){
			// The result comes back through assetManagerServerListDidFinishLoading or
			// assetManagerServerListDidFailWithError.
			AMPSManager.downloadAssetCatalogFromServerBuildAssetCatalog (null, buildCatalog);
		}

		/// <summary>
		/// The callback we'll get when the asset catalog has downloaded
		/// </summary>
        public void assetManagerServerListDidFinishLoading()
        {
			cancelDownload = false;
			IList<AMPSAsset> remoteAssetCatalog = AMPSManager.getServerAssetCatalog ();
			downloadList.Clear ();
			for (int i = 0; i < remoteAssetCatalog.Count; i++) {
				AMPSAsset remoteAsset = remoteAssetCatalog [i];
				AMPSAsset localAsset = null;
				AMPSManager.getCurrentLocalAssetCatalog ().TryGetValue (remoteAsset.getAssetName(), out localAsset);
				// An asset is chosen if the server has a newer version, or if it is already local
				// but not yet downloaded and not already listed. The downloadList check applies
				// only to the second case.
				if (AMPSManager.serverHasNewerVersionForAssetNamed (remoteAsset.getAssetName ()) || (localAsset != null && !localAsset.hasDownloaded () && !downloadList.Contains (localAsset.getAssetName ()))) {						
					// For example, two chosen assets of 2.5 and 1.0 give a total of 3.5. In
					// size-only mode, that 3.5 is what the delegate receives.
					downloadSize += remoteAsset.getFileSizeOnServer ();
					if (!requestedSize) {
						assetsToDownload = true;
						if (localAsset == null) {
							// A remote asset missing from the local catalog is added to it before
							// its download is queued, so later lookups by name find it.
							AMPSManager.getCurrentLocalAssetCatalog ().Add (remoteAsset.getAssetName (), remoteAsset);
						}
						downloadList.Add (remoteAsset.getAssetName ());
					}
				}
			}
			// Empty in size-only mode, because names are added to downloadList only when
			// requestedSize is false.
			for (int i = 0; i < downloadList.Count; i++) {
				if (!cancelDownload) {
					mCurrentDownload = i;
					// Downloads are only queued here, one per name. They start together through
					// startAllDownloads.
					AMPSManager.downloadAssetNamed (downloadList [i], appVersion, downloadList[i]);
				}
			}
			if (requestedSize) {
				delegateCallback.NordeZo_AMPSDownloadSize (downloadSize);
				// Both values are reset so the next catalog pass downloads normally unless
				// RequestCatalogSize is called again.
				downloadSize = 0.0f;
				requestedSize = false;
			} else {
				downloadSize = 0.0f;
				AMPSManager.startAllDownloads ();
			}	
        }

        public void assetManagerServerListDidFailWithError(string ex)
        {
            delegateCallback.NordeZo_AMPSCatalogFailedToLoad();
        }

        public void onAssetDownloadAllFinished()
        {
            delegateCallback.NordeZo_AMPSDownloadAllComplete();
            try
            {
                // The delegate is told about completion before the save, so any failure to save is
                // swallowed silently.
                AMPSManager.saveLocalAssetCatalogStateToFileAtPath(assetDir + catalogName, false);
            }
            catch (Exception E)
            {
            }
        }

        public void onAssetDownloadComplete(string userInfo)
        {
            delegateCallback.NordeZo_AMPSAssetDownloadComplete(userInfo);
        }

        public void onAssetDownloadCancelled(string userInfo)
        {
            delegateCallback.NordeZo_AMPSAssetDownloadCancelled(userInfo);
                try {
					AMPSManager.stopAllDownloads();
                    // Downloads are stopped first, so the saved catalog reflects the state at the
                    // moment of cancellation.
                    AMPSManager.saveLocalAssetCatalogStateToFileAtPath(assetDir + catalogName, true);
                }
                catch (Exception E)
                {
                }
        }

        public void onAssetDownloadStarted(string userInfo)
        {
			delegateCallback.NordeZo_AMPSAssetDownloadStarted(userInfo, null);
        }

        public void onAssetDownloadFailed(string userInfo, Exception ex)
        {
            delegateCallback.NordeZo_AMPSAssetDownloadFailed(userInfo, ex);
        }

        public void onAssetDownloadProgressUpdate(String userInfo, float percentDownloaded)
        {
            if (cancelDownload)
            {
                // A StopDownloads request takes effect on the next progress event. The flag turns
                // that event into a stop-and-save, and the delegate does not see it.
                CancelDownloads();
            }
            else
            {
                delegateCallback.NordeZo_SingleAssetProgressUpdate(userInfo, percentDownloaded);
            }
        }

        public void onAssetDownloadTotalProgressUpdate(float percentDownloaded)
        {
            delegateCallback.RALVORIA_Client_AMPSTotalDownloadProgress(percentDownloaded);
        }

        public void StopDownloads()
        {
            cancelDownload = true;
            // Only sets the flag and stops the queue. The catalog is saved later, by
            // CancelDownloads, when a progress event arrives.
            AMPSManager.stopAllDownloads();
        }

        void CancelDownloads()
        {
                try {
					AMPSManager.stopAllDownloads();
                    AMPSManager.saveLocalAssetCatalogStateToFileAtPath(assetDir + catalogName, true);
                }
                catch (Exception E) {
                }
            // Cleared so that later progress events are forwarded again.
            cancelDownload = false;
        }

        public void PauseDownloads()
        {
            try
            {
                AMPSManager.suspendDownloadQueue();
            }
            catch (Exception E)
            {
            }
        }

        public void ResumeDownloads()
        {
            try
            {
                AMPSManager.resumeDownloadQueue();
            }
            catch (Exception E)
            {
            }
        }

        public bool AssetDoesExist(string assetName)
        {
            bool doesExist = true;
            // True whenever the AMPS manager knows the name, whether or not the asset has been
            // downloaded.
            AMPSAsset asset = AMPSManager.assetNamed(assetName);
            if (asset == null)
            {
                doesExist = false;
            }
            return doesExist;
        }

        public bool AssetIsInstalled(string assetName)
        {
            bool doesExist = true;
            AMPSAsset assetC = AMPSManager.assetNamed(assetName);
            if (assetC == null)
            {
                doesExist = false;
            }
            else if (!assetC.hasDownloaded())
            {
                // An asset counts as installed only if it is known and hasDownloaded reports true.
                doesExist = false;
            }
            return doesExist;
        }

        public void DownloadAsset(string assetName)
        {
            AMPSAsset asset = AMPSManager.assetNamed(assetName);
            if (asset != null && AssetDoesExist(asset.getAssetName()) && !asset.hasDownloaded())
            {
                downloadList.Add(asset.getAssetName());
                // The request uses the latest version the manager knows for the asset. The name is
                // also passed as the user info that the download callbacks report.
                AMPSManager.downloadAssetNamed(assetName, AMPSManager.latestVersionForAssetNamed(asset.getAssetName()), assetName);
            }
        }
    }
}
