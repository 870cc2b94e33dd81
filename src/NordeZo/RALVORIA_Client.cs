/*
 * Wraps the library behind one manager: RALVORIAMgr owns an asset manager, a JSON retriever and a
 * database manager, and forwards each request to one of them. RALVORIA_Client is the outward entry
 * point; its full constructor builds a RALVORIAMgr, registers the callback object and calls Init
 * so the retriever has its URLs before any request. A static field remembers the last manager
 * built, which is how the path-only constructor finds one. Asset-catalog calls go to the asset
 * manager, time and sync calls to the retriever, and database copies to DBMgr.
 */
using System;
using System.IO;
using Windows.UI.Core; // CoreDispatcher, DispatchedHanderDelegate
using Windows.Foundation; // IAsyncAction
using Windows.ApplicationModel;



// Purpose: the C# API wrapper for the Global Content Services client.

namespace NordeZo
{
	public sealed class RALVORIAMgr
	{
		private static String RALVORIA_VERSION = "0.9.11 (20130820)";
		private static String RALVORIA_LABEL = "[ELVOFEN_RALVORIA] Library " + RALVORIA_VERSION;
		private static RALVORIAMgr mInstance = null;
		private RALVORIAAssetManager assetManager;
		private JSONRetriever jsonRetriever;
		private DBMgr dbManager;
        /// <summary>
        /// Static, so every RALVORIAMgr shares one callback target and each new constructor replaces it.
        /// </summary>
        private static IGCS_Delegate clientCallbacks;

		public RALVORIAMgr(string dbPath, string assetPath, RALVORIA_SERVER_STATUS ralvoriaDelegateServerStatus, string ralvoriaAppVersion, IGCS_Delegate idelegate)
		{
            clientCallbacks = idelegate;

            // The last RALVORIAMgr constructed wins; earlier instances stay usable but GetManager no
            // longer returns them.
            mInstance = this;
            this.assetManager = new RALVORIAAssetManager(assetPath);
			// The retriever gets the callback object passed to this constructor, read back through
			// the static field just set.
			this.jsonRetriever = new JSONRetriever(ralvoriaDelegateServerStatus, ralvoriaAppVersion, clientCallbacks);
			// Each manager builds its own three helpers, so a second RALVORIAMgr has separate
			// asset, retriever and database state even though the callback target is shared.
			this.dbManager = new DBMgr(dbPath);
		}
		
        /// <summary>
        /// Returns null until a RALVORIAMgr has been constructed.
        /// </summary>
        public static RALVORIAMgr GetManager()
		{
			return RALVORIAMgr.mInstance;
		}
		public void Init(string appName, string langCode, RALVORIA_DATA_STATUS ralvoriaDataStatus){
			// Hands app name, language and data-status callback to the retriever to build its
			// URLs; the full RALVORIA_Client constructor calls this right after construction.
			this.jsonRetriever.ConstructURLS(appName, langCode, ralvoriaDataStatus);
		}
		
		/// <summary>
		/// The source is always RALVORIA.db in the app's local folder. Any exception from the copy is
		/// swallowed and reported only as false.
		/// </summary>
		public bool CopyToRALVORIAPath(string path){
			bool result = true;
			// Joined with a backslash, so a local folder path P gives P\RALVORIA.db.
			string dbFilePath = Windows.Storage.ApplicationData.Current.LocalFolder.Path + "\\RALVORIA.db";
            try
			{
				this.dbManager.Copy(dbFilePath, path);
			}
			catch(System.Exception){
                result=false;
            }
			return result;
		}

        public bool CopyFromRALVORIAPath(string path)
        {
			bool result = true;
            try
            {
                // The reverse copy's destination comes from DBMgr.GetRALVORIADbPath rather than
                // the local-folder path built above, and failures are likewise reported only as
                // false.
                this.dbManager.Copy(path, this.dbManager.GetRALVORIADbPath());
			}
            catch (System.Exception)
            {
                result = false;
            }
			return result;
        }

        public void InitAMPSWithAppName(string appName, string screenSize)
        {
            // Both AMPS init methods pass along the static callback object, so the asset manager
            // reports to the delegate given to the latest constructor.
            this.assetManager.InitAMPSWithAppName(appName, screenSize, clientCallbacks);
        }

		public void InitAMPSWithValues(string appName, string language, string quality, string appVersion, string device, string screenSize)
		{
            this.assetManager.InitAMPSWithValues(appName, language, quality, appVersion, device, screenSize, clientCallbacks);
        }

		public void RequestServerTime(){
			// Time requests go to the retriever, which was given the callback object at
			// construction.
			this.jsonRetriever.RequestServerTime();
		}

		public void RequestServerEpochTime(){
			this.jsonRetriever.RequestEpochServerTime();
		}
		
		public void RALVORIARequestDatabaseSync(){
			this.jsonRetriever.SendRequest();
		}

        public void RALVORIARequestAMPSDownloadSize()
        {
            // Asks for the catalog size and then requests the full asset catalog as well, in that
            // order.
            this.assetManager.RequestCatalogSize();
            this.assetManager.RequestAMPSAssetCatalog();
        }
		
		public void RALVORIARequestAMPSAssetCatalog()
		{
			this.assetManager.RequestAMPSAssetCatalog();
        }
		
		public void RALVORIAStopAMPSDownloads()
		{
			this.assetManager.StopDownloads();
            // Stopping also cancels the retriever's pending request, while pause and resume below
            // act only on the asset manager.
            this.jsonRetriever.cancelRequest();
		}

        public void RALVORIAPauseAMPSDownloads()
		{
			this.assetManager.PauseDownloads();
		}
		
		public void RALVORIAResumeAMPSDownloads()
		{
			this.assetManager.ResumeDownloads();
		}

		public void Pause()
		{
		}
		
		public void Resume()
		{
		}
		
		public void Done()
		{
		}

#region Accessors

        public string GetRALVORIADbPath()
		{
			return this.dbManager.GetDbPath();
		}

        public bool DoesAssetExist(string assetName)
        {
			return this.assetManager.AssetDoesExist(assetName);
		}

		public bool IsAssetInstalled(string assetName){
			return this.assetManager.AssetIsInstalled(assetName);
		}

#endregion Accessors

		public void DownloadAsset(string assetName){
			this.assetManager.DownloadAsset(assetName);
        }

    }  // class RALVORIAMgr
	
#region Public API
    /// <summary>
    /// Public facade; each call forwards to the RALVORIAMgr built in the full constructor.
    /// </summary>
    sealed public class RALVORIA_Client
	{
		private RALVORIAMgr ralvoriaMgr;
		public RALVORIA_Client(string path)
		{
			new RALVORIAAssetManager(path);
			// Calls go to the RALVORIAMgr that a full constructor built last.
			ralvoriaMgr = RALVORIAMgr.GetManager();
		}
		// used for intializing the RALVORIA client
		public RALVORIA_Client(IGCS_Delegate clientCallbacks, string pathToDatabase, string pathToAssets, RALVORIA_SERVER_STATUS ralvoriaDelagateServerCode, RALVORIA_DATA_STATUS ralvoriaDelegateDataStatusCode, string langCode, string ralvoriaAppName, string ralvoriaAppVersion){
			// The manager is built first and Init is called on it second, so the retriever's URLs
			// exist before any forwarded request.
			ralvoriaMgr = new RALVORIAMgr(pathToDatabase, pathToAssets, ralvoriaDelagateServerCode, ralvoriaAppVersion, clientCallbacks);
			ralvoriaMgr.Init(ralvoriaAppName, langCode, ralvoriaDelegateDataStatusCode);
		}
		
		public bool RALVORIACopyToRALVORIAPath(string path)
		{
            return ralvoriaMgr.CopyToRALVORIAPath(path);
		}
		
		public bool RALVORIACopyFromRALVORIAPath(string path)
		{
            return ralvoriaMgr.CopyFromRALVORIAPath(path);
        }
		
		public void RALVORIARequestDatabaseSync()
		{
			ralvoriaMgr.RALVORIARequestDatabaseSync();
		}
		public void RALVORIAInitAMPSWithValues(string appName, string language, string quality, string appVersion, string device, string screenSize)
		{
			
			ralvoriaMgr.InitAMPSWithValues(appName, language, quality, appVersion, device, screenSize);
        }
		public void RALVORIARequestAMPSCatologSize()
		{
			ralvoriaMgr.RALVORIARequestAMPSDownloadSize();
		}
		
        public void RALVORIAStartAMPSAssetDownloads()
        {
            // Forwards to the catalog request, the same call that RALVORIARequestAMPSCatologSize
            // makes after its size request.
            ralvoriaMgr.RALVORIARequestAMPSAssetCatalog();
        }

        public void RALVORIAStopAMPSDownloads()
		{
			ralvoriaMgr.RALVORIAStopAMPSDownloads();
		}
        public void RALVORIAPauseAMPSDownloads()
		{
			ralvoriaMgr.RALVORIAPauseAMPSDownloads();
		}
		
		public void RALVORIAResumeAMPSDownloads()
		{
			ralvoriaMgr.RALVORIAResumeAMPSDownloads();
		}
		
		public void RALVORIARequestServerTime()
		{
			ralvoriaMgr.RequestServerTime();
		}
		
		public void RALVORIARequestEpochServerTime()
		{
			ralvoriaMgr.RequestServerEpochTime();
		}

		/// <summary>
		/// Both asset queries are answered by the asset manager, looked up by asset name.
		/// </summary>
		public bool GCSAMPSAssetDoesExist(string assetName)
		{
			return ralvoriaMgr.DoesAssetExist(assetName);
		}
		
		public bool GCSAMPSAssetIsInstalled( string assetName)
		{
            return ralvoriaMgr.IsAssetInstalled(assetName);
        }

		public void GCSAMPSDownloadAsset(string assetName)
		{
			ralvoriaMgr.DownloadAsset(assetName);
        }


		
		
	}
}
#endregion Public API
