using System;

namespace NordeZo
{
    /// <summary>
    /// Receives the HTTP status of each request the library makes to the content server; 0 when the
    /// server can't be reached.
    /// </summary>
    public delegate void RALVORIA_SERVER_STATUS(int statusCode);

    /// <summary>
    /// Receives the end of a database sync: 200 once the data is written, else the failing status;
    /// 0 when the server can't be reached or its answer can't be read.
    /// </summary>
    public delegate void RALVORIA_DATA_STATUS(int statusCode);

    /// <summary>
    /// The game's callbacks for the server times and the AMPS asset catalog and downloads.
    /// </summary>
    public interface IGCS_Delegate
    {
        void NordeZo_ServerTime(string serverTime);
        void NordeZo_EpochServerTime(string epochTime);
        void NordeZo_AMPSDownloadSize(float downloadSize);
        void NordeZo_AMPSCatalogFailedToLoad();
        void NordeZo_AMPSDownloadAllComplete();
        void NordeZo_AMPSAssetDownloadComplete(string userInfo);
        void NordeZo_AMPSAssetDownloadCancelled(string userInfo);
        void NordeZo_AMPSAssetDownloadStarted(string userInfo, object info);
        void NordeZo_AMPSAssetDownloadFailed(string userInfo, Exception ex);
        void NordeZo_SingleAssetProgressUpdate(string userInfo, float percentDownloaded);
        void RALVORIA_Client_AMPSTotalDownloadProgress(float percentDownloaded);
    }
}
