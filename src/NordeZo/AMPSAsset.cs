/*
 * Holds one asset's name, version, file name and URL, and sizes, plus three state flags, each read
 * or changed through a get or set method. Because of MemberSerialization.Fields, Newtonsoft writes
 * and reads the private fields directly, so the saved local catalog uses these field names as its
 * JSON keys.
 */
using System;
using Newtonsoft.Json;

namespace NordeZo
{
    /// <summary>
    /// One asset of the server's asset list and of the local catalog, which is saved as JSON with
    /// these fields.
    /// </summary>
    [JsonObject(MemberSerialization.Fields)]
    public sealed class AMPSAsset
    {
        /// <summary>
        /// These field names are the keys in the saved catalog JSON, so renaming one means older
        /// saved catalogs no longer fill it on restore.
        /// </summary>
        private string assetName;
        private string assetVersion;
        private string fileName;
        private string fileURL;
        /// <summary>
        /// Both sizes are in bytes. AMPSAssetManager adds fileSizeOnServer to its queued total and
        /// uses it for progress when the response has no Content-Length.
        /// </summary>
        private long fileSizeOnServer;
        private long fileSizeUncompressed;
        private bool archived;
        private bool downloaded;
        private bool verified;

        /// <summary>
        /// The archived, downloaded and verified flags start false. AMPSAssetManager's Download
        /// copies the server's version in and sets downloaded once the file is written.
        /// </summary>
        public AMPSAsset(string assetName, string assetVersion, string fileName, string fileURL, long fileSizeOnServer, long fileSizeUncompressed)
        {
            this.assetName = assetName;
            this.assetVersion = assetVersion;
            this.fileName = fileName;
            this.fileURL = fileURL;
            this.fileSizeOnServer = fileSizeOnServer;
            this.fileSizeUncompressed = fileSizeUncompressed;
        }

        public string getAssetName() { return assetName; }
        public void setAssetName(string name) { assetName = name; }
        public string getAssetVersion() { return assetVersion; }
        public void setAssetVersion(string version) { assetVersion = version; }
        public string getFileName() { return fileName; }
        public string getFileURL() { return fileURL; }
        public long getFileSizeOnServer() { return fileSizeOnServer; }
        public long getFileSizeUncompressed() { return fileSizeUncompressed; }
        public void setFileSizeUncompressed(long size) { fileSizeUncompressed = size; }
        public bool isArchived() { return archived; }
        public void setArchived(bool archived) { this.archived = archived; }
        public bool hasDownloaded() { return downloaded; }
        public void setDownloaded(bool downloaded) { this.downloaded = downloaded; }
        public void setVerified(bool verified) { this.verified = verified; }
    }
}
