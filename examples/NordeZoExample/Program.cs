// Plays the game's part for NordeZo against the content server: database sync, server times,
// backup and restore, and AMPS asset downloads.
// Usage: NordeZoExample <base URL, e.g. http://127.0.0.1:5080/amps/api/> <app> <language>
using System;
using System.Threading;
using NordeZo;
using SQLite;
using Windows.Storage;

/// <summary>
/// Only the callbacks that end a whole request set Done. The per-asset ones below only print, so
/// one WaitOne in Main spans a full request, not a single progress step.
/// </summary>
class Game : IGCS_Delegate
{
    /// <summary>
    /// AutoResetEvent releases one wait per Set and then resets. A Set that comes before its
    /// WaitOne stays pending, so answers that arrive early are not lost.
    /// </summary>
    public readonly AutoResetEvent Done = new AutoResetEvent(false);

    public void NordeZo_ServerTime(string serverTime) { Console.WriteLine("server time: " + serverTime); Done.Set(); }
    public void NordeZo_EpochServerTime(string epochTime) { Console.WriteLine("epoch time: " + epochTime); Done.Set(); }
    public void NordeZo_AMPSDownloadSize(float downloadSize) { Console.WriteLine("download size: " + downloadSize + " bytes"); Done.Set(); }
    public void NordeZo_AMPSCatalogFailedToLoad() { Console.WriteLine("catalog failed to load"); Done.Set(); }
    public void NordeZo_AMPSDownloadAllComplete() { Console.WriteLine("all downloads complete"); Done.Set(); }
    public void NordeZo_AMPSAssetDownloadComplete(string userInfo) { Console.WriteLine("  complete: " + userInfo); }
    public void NordeZo_AMPSAssetDownloadCancelled(string userInfo) { Console.WriteLine("  cancelled: " + userInfo); }
    public void NordeZo_AMPSAssetDownloadStarted(string userInfo, object info) { Console.WriteLine("  started: " + userInfo); }
    public void NordeZo_AMPSAssetDownloadFailed(string userInfo, Exception ex) { Console.WriteLine("  failed: " + userInfo + ": " + ex.Message); }
    public void NordeZo_SingleAssetProgressUpdate(string userInfo, float percent) { Console.WriteLine("  progress: " + userInfo + " " + percent + "%"); }
    public void RALVORIA_Client_AMPSTotalDownloadProgress(float percent) { Console.WriteLine("  total progress: " + percent + "%"); }
}

static class Program
{
    static void Main(string[] args)
    {
        // JSONRetriever builds its URLs from AMPSConstants.SERVER_NAME(), and downloads resolve
        // file URLs against it, so the server name is set before anything else.
        AMPSConstants.setServerName(args[0]);
        Game game = new Game();
        string local = ApplicationData.Current.LocalFolder.Path;
        // The second status callback is the only thing here that sets Done for the sync. The wait
        // after RALVORIARequestDatabaseSync ends on it, whatever status it reports.
        RALVORIA_Client client = new RALVORIA_Client(game, local, local,
            status => Console.WriteLine("server status: " + status),
            status => { Console.WriteLine("data status: " + status); game.Done.Set(); },
            args[2], args[1], "1.0");

        client.RALVORIARequestDatabaseSync();
        game.Done.WaitOne();
        PrintTables(DBMgr.getDBMgrInstance().GetDbPath());
        Console.WriteLine("rows that failed: " + DBMgr.getDBMgrInstance().GetFail());

        // Each request is paired with one wait, so the epoch request starts only after the server
        // time has been printed.
        client.RALVORIARequestServerTime();
        game.Done.WaitOne();
        client.RALVORIARequestEpochServerTime();
        game.Done.WaitOne();

        // The backup goes under the local folder with Windows separators; it is copied out and
        // then read back in.
        string backup = local + "\\backup\\RALVORIA.db";
        Console.WriteLine("backed up: " + client.RALVORIACopyToRALVORIAPath(backup));
        Console.WriteLine("restored: " + client.RALVORIACopyFromRALVORIAPath(backup));

        client.RALVORIAInitAMPSWithValues(args[1], args[2], "hq", "1.0", "phone", "480x800");
        client.RALVORIARequestAMPSCatologSize();
        game.Done.WaitOne();
        // A download of an asset that the catalog lacks, or that is installed, sends no answer.
        if (client.GCSAMPSAssetDoesExist("intro") && !client.GCSAMPSAssetIsInstalled("intro"))
        {
            Console.WriteLine("downloading intro alone:");
            client.GCSAMPSDownloadAsset("intro");
            // A single download still ends with the all-complete callback, because the queue
            // reports everything finished once it empties.
            game.Done.WaitOne();
        }
        Console.WriteLine("downloading the rest:");
        client.RALVORIAStartAMPSAssetDownloads();
        game.Done.WaitOne();
        // The second name shows how both checks answer for a name the catalog doesn't hold.
        foreach (string name in new[] { "music", "no-such-asset" })
        {
            Console.WriteLine(name + ": exists " + client.GCSAMPSAssetDoesExist(name) + ", installed " + client.GCSAMPSAssetIsInstalled(name));
        }
    }

    /// <summary>
    /// Reads the table names from sqlite_master, then runs SELECT * on each table through a raw
    /// statement, since the columns differ from table to table.
    /// </summary>
    static void PrintTables(string dbPath)
    {
        using (SQLiteConnection db = new SQLiteConnection(dbPath))
        {
            foreach (string table in db.QueryScalars<string>("SELECT name FROM sqlite_master WHERE type = 'table'"))
            {
                Console.WriteLine("table " + table + ":");
                // The name is quoted, so table names that are keywords or contain spaces still
                // work.
                var statement = SQLite3.Prepare2(db.Handle, "SELECT * FROM \"" + table + "\"");
                // Step yields Row for each row until the statement is done.
                while (SQLite3.Step(statement) == SQLite3.Result.Row)
                {
                    string row = "";
                    for (int i = 0; i < SQLite3.ColumnCount(statement); i++)
                    {
                        row += " " + SQLite3.ColumnName16(statement, i) + "=" + SQLite3.ColumnString(statement, i);
                    }
                    Console.WriteLine(" " + row);
                }
                // Each statement is finalized before the next table; the using block then closes
                // the connection.
                SQLite3.Finalize(statement);
            }
        }
    }
}
