// Stand-in for the Windows Phone storage API (Windows.Storage and the System.IO stream extensions
// for its files). The app's local folder is a real folder of this machine, named by the setting
// PHONE_LOCAL_FOLDER (an environment variable; by default "PhoneLocal/Local" in the temp folder).
// As on the phone, a path is used exactly as given and a child's path is its folder's path + "\" +
// its name; on Linux the backslash is then part of a file name, so every caller names the same file.
// A file or folder is looked up after the caller has gone on, as on the phone, and a missing one
// throws when awaited.
using System;
using System.IO;
using System.Threading.Tasks;

namespace Windows.Storage
{
    public enum NameCollisionOption
    {
        ReplaceExisting,
        FailIfExists
    }

    public sealed class ApplicationData
    {
        public static ApplicationData Current { get; } = new ApplicationData();

        public StorageFolder LocalFolder
        {
            get
            {
                string path = Environment.GetEnvironmentVariable("PHONE_LOCAL_FOLDER");
                if (string.IsNullOrEmpty(path))
                {
                    path = Path.Combine(Path.GetTempPath(), "PhoneLocal", "Local");
                }
                Directory.CreateDirectory(path);
                return new StorageFolder(path);
            }
        }
    }

    public sealed class StorageFolder
    {
        internal StorageFolder(string path)
        {
            Path = path;
        }

        public string Path { get; }

        public static async Task<StorageFolder> GetFolderFromPathAsync(string path)
        {
            await Task.Yield();
            if (!Directory.Exists(path))
            {
                throw new FileNotFoundException("No folder at " + path);
            }
            return new StorageFolder(path);
        }

        public Task<StorageFolder> GetFolderAsync(string name)
        {
            return GetFolderFromPathAsync(Path + "\\" + name);
        }

        public async Task<StorageFolder> CreateFolderAsync(string name)
        {
            string path = Path + "\\" + name;
            if (Directory.Exists(path))
            {
                throw new IOException("A folder already exists at " + path);
            }
            Directory.CreateDirectory(path);
            return new StorageFolder(path);
        }

        public async Task<StorageFile> CreateFileAsync(string name)
        {
            string path = Path + "\\" + name;
            using (new FileStream(path, FileMode.CreateNew))
            {
            }
            return new StorageFile(path);
        }
    }

    public sealed class StorageFile
    {
        internal StorageFile(string path)
        {
            Path = path;
        }

        public string Path { get; }

        public static async Task<StorageFile> GetFileFromPathAsync(string path)
        {
            await Task.Yield();
            if (!File.Exists(path))
            {
                throw new FileNotFoundException("No file at " + path);
            }
            return new StorageFile(path);
        }

        public async Task<StorageFile> CopyAsync(StorageFolder folder, string name, NameCollisionOption option)
        {
            string path = folder.Path + "\\" + name;
            File.Copy(Path, path, option == NameCollisionOption.ReplaceExisting);
            return new StorageFile(path);
        }

        public async Task DeleteAsync()
        {
            File.Delete(Path);
        }
    }
}

namespace System.IO
{
    public static class WindowsRuntimeStorageExtensions
    {
        public static async Task<Stream> OpenStreamForReadAsync(this global::Windows.Storage.StorageFile file)
        {
            return File.OpenRead(file.Path);
        }

        public static async Task<Stream> OpenStreamForWriteAsync(this global::Windows.Storage.StorageFile file)
        {
            return File.OpenWrite(file.Path);
        }
    }
}
