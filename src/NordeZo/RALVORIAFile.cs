/*
 * Gives synchronous, System.IO-style file operations (exists, delete, copy, open, create, make
 * folders) on top of the asynchronous Windows.Storage API. Each public method runs a private async
 * helper on the thread pool with Task.Run and blocks on it with Wait, so callers get a plain
 * result. Paths are split at the last backslash into folder and name, because the folder is
 * resolved from its full path and the file is then found or created by name inside it. Most
 * helpers catch every exception and report failure as false or null instead of throwing. mkdirs
 * builds folders only relative to the app's local folder.
 */
using System;
using System.IO;
using Windows.Storage;
using Windows.Security.Cryptography;
using Windows.Security.Cryptography.Core;
using Windows.Storage.Streams;
using System.Threading.Tasks;
using Sqlite;

namespace NordeZo
{
    public sealed class RALVORIAFile
    {
        /// <summary>
        /// Returns true when StorageFolder can resolve the path and false when resolving throws for
        /// any reason.
        /// </summary>
        public static bool FolderExists(String filePath)
        {
            Task<bool> task = Task.Run(async () =>
            {return await ExistsFolderAsync(filePath); });
            task.Wait();
            return task.Result;
        }

        /// <summary>
        /// Same pattern for files: true only if StorageFile.GetFileFromPathAsync succeeds.
        /// </summary>
        public static bool Exists(String filePath)
        {
            Task<bool> task = Task.Run(async () =>
            {return await ExistsAsync(filePath); });
            task.Wait();
            return task.Result;
        }

        /// <summary>
        /// Blocks until DeleteAsync finishes; a missing file or any other failure is ignored there,
        /// so this returns normally either way.
        /// </summary>
        public static void Delete(String filePath)
        {
            Task task = Task.Run(async () =>
            {await DeleteAsync(filePath); });
            task.Wait();
        }

        /// <summary>
        /// Does nothing when the source file is absent. Otherwise it makes sure the destination
        /// folder chain exists and then copies. destPath needs a backslash, e.g.
        /// "C:\\data\\out\\a.db" gives the folder "C:\\data\\out"; without one, Substring gets a
        /// length of -1 and throws.
        /// </summary>
        public static void Copy(String sourcePath, String destPath, bool overwrite)
        {
            if (Exists(sourcePath))
            {
                String destFolder = destPath.Substring(0, destPath.LastIndexOf('\\'));
                // mkdirs removes the local folder's path length from the front of destFolder
                // without checking that the characters match, so it works on paths below that
                // folder.
                mkdirs(destFolder);
                Task task = Task.Run(async () =>
                {await FileCopyAsync(sourcePath, destPath, overwrite); });
                task.Wait();
            }
        }

        private static async Task FileCopyAsync(String sourcePath, String destPath, bool overwrite)
        {
            StorageFile sourceFile = await StorageFile.GetFileFromPathAsync(sourcePath);
            String destFolder = destPath.Substring(0, destPath.LastIndexOf('\\'));
            String destFileName = destPath.Substring(destPath.LastIndexOf('\\') + 1);
            StorageFolder dest = await StorageFolder.GetFolderFromPathAsync(destFolder);
            // With overwrite false, FailIfExists makes CopyAsync throw when the target exists, and
            // Copy's task.Wait rethrows that wrapped in an AggregateException.
            await sourceFile.CopyAsync(dest, destFileName, overwrite ? NameCollisionOption.ReplaceExisting : NameCollisionOption.FailIfExists);
        }

        /// <summary>
        /// Returns null if the file can't be opened, since AsyncOpen turns any exception into null;
        /// the caller owns the reader and must dispose it.
        /// </summary>
        public static StreamReader OpenText(string filePath)
        {
            Task<StreamReader> task = Task.Run(async () =>
            {return await AsyncOpen(filePath); });
            task.Wait();
            return task.Result;
        }

        /// <summary>
        /// Replaces any existing file at the path and returns a writer on a new empty file, or null
        /// on any failure.
        /// </summary>
        public static StreamWriter CreateText(string filePath)
        {
            Task<StreamWriter> task = Task.Run(async () =>
            {return await AsyncCreate(filePath); });
            task.Wait();
            return task.Result;
        }

        /// <summary>
        /// Like CreateText, but returns the raw write stream for binary content.
        /// </summary>
        public static Stream CreateStreamFile(string filePath)
        {
            Task<Stream> task = Task.Run(async () =>
            {return await AsyncStreamCreate(filePath); });
            task.Wait();
            return task.Result;
        }

        /// <summary>
        /// Walks filePath one segment at a time from the local app folder, opening each existing
        /// folder and creating missing ones. With local path L and filePath L\\db\\v1, currentPath
        /// is "db\\v1": the first pass takes "db" and leaves "v1", the second takes "v1" and leaves
        /// "", ending the loop. Any exception stops the walk quietly.
        /// </summary>
        public static void mkdirs(String filePath)
        {
            try
            {
                // The local folder already exists, and for this exact path the Substring below
                // would start past the string's end.
                if (ApplicationData.Current.LocalFolder.Path.Equals(filePath))
                    return;
                String currentPath = filePath.Substring(ApplicationData.Current.LocalFolder.Path.Length + 1);
                // Forward slashes are normalized so either separator splits segments.
                currentPath = currentPath.Replace('/', '\\');
                String folderName = "";
                StorageFolder folder = ApplicationData.Current.LocalFolder;
                do
                {
                    // A backslash at index 0 does not split, so the whole remaining string is
                    // taken as one folder name.
                    if (currentPath.IndexOf('\\') > 0)
                    {
                        folderName = currentPath.Substring(0, currentPath.IndexOf('\\'));
                        currentPath = currentPath.Substring(currentPath.IndexOf('\\') + 1);
                    }
                    else
                    {
                        folderName = currentPath;
                        currentPath = "";
                    }
                    if (!FolderExists(folder.Path + "\\" + folderName))
                    {
                        Task<StorageFolder> task = Task.Run(async () =>
                        {return await FolderCreateAsync(folder, folderName); });
                        task.Wait();
                        // FolderCreateAsync returns null on failure; if more segments remain, the
                        // next pass reads a null folder's Path and throws, which the outer catch
                        // absorbs.
                        folder = task.Result;
                    }
                    else
                    {
                        Task<StorageFolder> task = Task.Run(async () =>
                        {return await ChangeFolder(folder, folderName); });
                        task.Wait();
                        folder = task.Result;
                    }
                }
                while (currentPath.Length > 0);
            }
            catch (Exception)
            {
            }
        }

        private static async Task<StorageFolder> ChangeFolder(StorageFolder folder, String filePath)
        {
            return await folder.GetFolderAsync(filePath);
        }

        /// <summary>
        /// The default collision option fails when the name already exists, which is why mkdirs
        /// checks FolderExists before calling this.
        /// </summary>
        private static async Task<StorageFolder> FolderCreateAsync(StorageFolder folder, String filePath)
        {
            try
            {
                return await folder.CreateFolderAsync(filePath);
            }
            catch (Exception e)
            {
                return null;
            }
        }

        private static async Task<bool> ExistsFolderAsync(String filePath)
        {
            try
            {
                await StorageFolder.GetFolderFromPathAsync(filePath);
                return true;
            }
            catch (Exception e)
            {
                return false;
            }
        }

        private static async Task<bool> ExistsAsync(String filePath)
        {
            try
            {
                await StorageFile.GetFileFromPathAsync(filePath);
                return true;
            }
            catch (Exception e)
            {
                return false;
            }
        }

        private static async Task<StreamReader> AsyncOpen(String filePath)
        {
            try
            {
                // The StreamReader takes over the stream opened through the .NET adapter.
                StorageFile file = await StorageFile.GetFileFromPathAsync(filePath);
                Stream s = await file.OpenStreamForReadAsync();
                return new StreamReader(s);
            }
            catch (Exception e)
            {
                return null;
            }
        }

        private static async Task<StreamWriter> AsyncCreate(String filePath)
        {
            try
            {
                // Deleting first means CreateFileAsync with its default option does not fail on an
                // existing file; Exists and Delete here are the blocking wrappers, run from inside
                // this async method.
                if (Exists(filePath))
                {
                    Delete(filePath);
                }
                String folderName = "";
                String fileName = "";
                // A path without a backslash leaves folderName empty and passes it unchanged to
                // GetFolderFromPathAsync.
                if (filePath.IndexOf('\\') >= 0)
                {
                    fileName = filePath.Substring(filePath.LastIndexOf('\\') + 1);
                    folderName = filePath.Substring(0, filePath.LastIndexOf('\\'));
                }
                else
                    fileName = filePath;
                StorageFolder folder = await StorageFolder.GetFolderFromPathAsync(folderName);
                StorageFile file = await folder.CreateFileAsync(fileName);
                Stream s = await file.OpenStreamForWriteAsync();
                return new StreamWriter(s);
            }
            catch (Exception e)
            {
                return null;
            }
        }

        private static async Task<Stream> AsyncStreamCreate(String filePath)
        {
            try
            {
                // Same delete-then-create sequence as AsyncCreate, but the open stream is returned
                // without a writer around it.
                if (Exists(filePath))
                {
                    Delete(filePath);
                }
                String folderName = "";
                String fileName = "";
                if (filePath.IndexOf('\\') >= 0)
                {
                    fileName = filePath.Substring(filePath.LastIndexOf('\\') + 1);
                    folderName = filePath.Substring(0, filePath.LastIndexOf('\\'));
                }
                else
                    fileName = filePath;
                StorageFolder folder = await StorageFolder.GetFolderFromPathAsync(folderName);
                StorageFile file = await folder.CreateFileAsync(fileName);
                return await file.OpenStreamForWriteAsync();
            }
            catch (Exception e)
            {
                return null;
            }
        }

        /// <summary>
        /// Any failure, including a file that isn't there, is caught and ignored, so Delete never
        /// throws.
        /// </summary>
        private static async Task DeleteAsync(String filePath)
        {
            try
            {
                StorageFile file = await StorageFile.GetFileFromPathAsync(filePath);
                await file.DeleteAsync();
            }
            catch(Exception e)
            {

            }
        }
    }
}
