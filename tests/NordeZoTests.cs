/*
 * Drives the client, its manager, the database manager and the asset download path against the
 * local content server. A Game records each delegate callback as a text entry, and tests poll that
 * log before asserting on files, rows and callbacks. The constructor restores the server's sample
 * data, points the phone's local folder at a directory under a new GUID, and sets the AMPS server
 * name, so each test starts from fresh data. Helpers build clients, initialise AMPS with fixed
 * values, run work on the UI dispatcher, and read the levels table back.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using NordeZo;
using SQLite;
using Windows.Storage;
using Xunit;

/// <summary>
/// Records every callback the library makes, in order.
/// </summary>
class Game : IGCS_Delegate
{
    /// <summary>
    /// Callbacks can arrive on other threads while the test thread polls, so the log is a
    /// concurrent queue; its order is enqueue order, which checks such as Last rely on.
    /// </summary>
    public readonly ConcurrentQueue<string> Log = new ConcurrentQueue<string>();

    public void NordeZo_ServerTime(string serverTime) { Log.Enqueue("server time " + serverTime); }
    public void NordeZo_EpochServerTime(string epochTime) { Log.Enqueue("epoch time " + epochTime); }
    public void NordeZo_AMPSDownloadSize(float downloadSize) { Log.Enqueue("size " + downloadSize); }
    public void NordeZo_AMPSCatalogFailedToLoad() { Log.Enqueue("catalog failed"); }
    public void NordeZo_AMPSDownloadAllComplete() { Log.Enqueue("all complete"); }
    public void NordeZo_AMPSAssetDownloadComplete(string userInfo) { Log.Enqueue("complete " + userInfo); }
    public void NordeZo_AMPSAssetDownloadCancelled(string userInfo) { Log.Enqueue("cancelled " + userInfo); }
    /// <summary>
    /// Only the user info is logged here and below; the info object and the exception are dropped.
    /// </summary>
    public void NordeZo_AMPSAssetDownloadStarted(string userInfo, object info) { Log.Enqueue("started " + userInfo); }
    public void NordeZo_AMPSAssetDownloadFailed(string userInfo, Exception ex) { Log.Enqueue("failed " + userInfo); }
    /// <summary>
    /// The float uses its default text form, so a finished asset logs as "progress intro 100".
    /// </summary>
    public void NordeZo_SingleAssetProgressUpdate(string userInfo, float percent) { Log.Enqueue("progress " + userInfo + " " + percent); }
    public void RALVORIA_Client_AMPSTotalDownloadProgress(float percent) { Log.Enqueue("total " + percent); }

    public void WaitFor(params string[] entries)
    {
        // Passes once every entry is present anywhere in the log, in any order; WaitUntil polls up
        // to 100 times at 50 ms, about five seconds, then asserts.
        TestServer.WaitUntil(() => entries.All(Log.Contains));
    }
}

public class NordeZoTests
{
    private readonly string local;
    private readonly Game game = new Game();

    public NordeZoTests()
    {
        TestServer.ResetData();
        // A new GUID per test keeps files written by earlier tests out of this test's folder.
        Environment.SetEnvironmentVariable("PHONE_LOCAL_FOLDER", Path.Combine(Path.GetTempPath(), "phone-" + Guid.NewGuid(), "Local"));
        local = ApplicationData.Current.LocalFolder.Path;
        // The unreachable-server test overwrites this name, and this constructor sets it back
        // before each test.
        AMPSConstants.setServerName(TestServer.Url + "/amps/api/");
    }

    private RALVORIA_Client NewClient()
    {
        // The two status callbacks log with "server" and "data" prefixes, which tests match
        // against status codes such as 200 and 404, or 0 when no server answers.
        return new RALVORIA_Client(game, local, local, status => game.Log.Enqueue("server " + status), status => game.Log.Enqueue("data " + status), "en", "demo", "1.0");
    }

    private RALVORIA_Client NewAMPSClient()
    {
        RALVORIA_Client client = NewClient();
        // These values match the listassets path under the server data that several tests edit or
        // delete.
        client.RALVORIAInitAMPSWithValues("demo", "en", "hq", "1.0", "phone", "480x800");
        return client;
    }

    private string Asset(string fileName)
    {
        // Built with backslashes, in the same form as the paths the tests compare it with.
        return local + "\\RALVORIAAssets\\" + fileName;
    }

    /// <summary>
    /// Runs the work on the UI thread, as the game does, and fails if it does not end there.
    /// </summary>
    private static T OnUIThread<T>(Func<T> work)
    {
        // The task is created without starting, so it runs only when the dispatcher calls
        // RunSynchronously on the UI thread; waiting 5000 ms fails the test if that never happens,
        // and Result rethrows any failure of the work.
        Task<T> task = new Task<T>(work);
        Deployment.Current.Dispatcher.BeginInvoke(() => task.RunSynchronously());
        Assert.True(task.Wait(5000));
        return task.Result;
    }

    private static List<string> Levels()
    {
        using (SQLiteConnection db = new SQLiteConnection(DBMgr.getDBMgrInstance().GetDbPath()))
        {
            // Each row becomes "id:name", ordered by id so list comparisons are stable.
            return db.QueryScalars<string>("SELECT id || ':' || name FROM levels ORDER BY id");
        }
    }

    private RALVORIA_Client Sync()
    {
        RALVORIA_Client client = NewClient();
        client.RALVORIARequestDatabaseSync();
        // The log lasts for the whole test, so a second Sync in the same test would not wait,
        // because "data 200" is already there.
        game.WaitFor("data 200");
        return client;
    }

    [Fact]
    public void ClientBuildsTheManagerTheDatabaseManagerAndTheAssetFolder()
    {
        RALVORIAMgr before = RALVORIAMgr.GetManager();
        OnUIThread(NewClient);
        // Building a client replaces the manager that GetManager returns.
        Assert.NotSame(before, RALVORIAMgr.GetManager());
        Assert.True(Directory.Exists(local + "\\RALVORIAAssets"));
        Assert.Equal(local + "\\RALVORIA.db", RALVORIAMgr.GetManager().GetRALVORIADbPath());
        Assert.Equal("01/01/0001 01:01:01", DBMgr.getDBMgrInstance().GetLastModified());

        // A client on a path alone makes its asset folder and calls the manager built last.
        new RALVORIA_Client(local + "\\only").RALVORIARequestServerTime();
        Assert.True(Directory.Exists(local + "\\only\\RALVORIAAssets"));
        TestServer.WaitUntil(() => game.Log.Any(entry => entry.StartsWith("server time ")));
    }

    [Fact]
    public void SyncRunsTheServersSqlInsertsRowsUpdatesThemOnTheirKeyAndRecordsTheVersion()
    {
        Sync();

        // After the sync there are exactly two levels, in id order.
        Assert.Equal(new[] { "1:Meadow at night", "2:Forest" }, Levels());
        using (SQLiteConnection db = new SQLiteConnection(DBMgr.getDBMgrInstance().GetDbPath()))
        {
            Assert.Equal("Player's first day", db.ExecuteScalar<string>("SELECT amount FROM config WHERE setting = 'welcome'"));
        }
        Assert.Equal(0, DBMgr.getDBMgrInstance().GetFail());
        Assert.Equal("2026-12-01 09:30:00", DBMgr.getDBMgrInstance().GetLastModified());
        Assert.Contains("server 200", game.Log);
    }

    [Fact]
    public void ARowThatFailsBothInsertAndUpdateIsCounted()
    {
        string sync = Path.Combine(TestServer.Data, "sync", "demo", "en");
        // Row 2 is swapped for one with an unknown column and no name, so neither its insert nor
        // its update can succeed, leaving row 1 alone and a fail count of 1.
        File.WriteAllText(sync, File.ReadAllText(sync).Replace("{ \"id\": \"2\", \"name\": \"Forest\", \"stars\": \"2\" }", "{ \"id\": \"2\", \"colour\": \"green\" }"));
        // The fail count lives in shared state and is reset first; the null-conditional covers the
        // case where no database manager exists yet.
        DBMgr.getDBMgrInstance()?.ResetFail();

        Sync();

        Assert.Equal(new[] { "1:Meadow at night" }, Levels());
        Assert.Equal(1, DBMgr.getDBMgrInstance().GetFail());
        DBMgr.getDBMgrInstance().ResetFail();
        Assert.Equal(0, DBMgr.getDBMgrInstance().GetFail());
    }

    [Fact]
    public void RequestsGoToTheServerNameAndReportItsFailures()
    {
        // With both files gone the server answers 404 for the sync and the asset list, and the
        // catalog load fails.
        File.Delete(Path.Combine(TestServer.Data, "sync", "demo", "en"));
        File.Delete(Path.Combine(TestServer.Data, "listassets", "demo", "en", "hq", "1.0", "phone", "480x800"));
        RALVORIA_Client client = NewAMPSClient();
        client.RALVORIARequestDatabaseSync();
        client.RALVORIAStartAMPSAssetDownloads();
        game.WaitFor("server 404", "data 404", "catalog failed");

        // A loopback port the test expects to get no answer from, reported as status 0 in both
        // callbacks and with no server-time callback.
        AMPSConstants.setServerName("http://127.0.0.1:9/amps/api/");
        Game unreachable = new Game();
        // A new Game keeps entries from the first half from satisfying these waits.
        client = new RALVORIA_Client(unreachable, local, local, status => unreachable.Log.Enqueue("server " + status), status => unreachable.Log.Enqueue("data " + status), "en", "demo", "1.0");
        client.RALVORIARequestDatabaseSync();
        client.RALVORIARequestServerTime();
        unreachable.WaitFor("server 0", "data 0");
        Assert.DoesNotContain(unreachable.Log, entry => entry.StartsWith("server time"));
    }

    [Fact]
    public void ServerAndEpochTimesReachTheCaller()
    {
        RALVORIA_Client client = NewClient();
        client.RALVORIARequestServerTime();
        client.RALVORIARequestEpochServerTime();
        // " time " matches both "server time " and "epoch time ", so this waits for both answers.
        TestServer.WaitUntil(() => game.Log.Count(entry => entry.Contains(" time ")) == 2);

        // Substring(11) drops the 11 characters of "epoch time ".
        string epoch = game.Log.First(entry => entry.StartsWith("epoch time ")).Substring(11);
        // The epoch value must be Unix seconds from the last minute.
        Assert.InRange(long.Parse(epoch), DateTimeOffset.UtcNow.ToUnixTimeSeconds() - 60, DateTimeOffset.UtcNow.ToUnixTimeSeconds());
        Assert.Contains(game.Log, entry => entry.StartsWith("server time " + DateTime.UtcNow.Year));
    }

    [Fact]
    public void BackupCopiesTheDatabaseOutAndRestoreCopiesItBack()
    {
        RALVORIA_Client client = Sync();
        string backup = local + "\\backup\\RALVORIA.db";
        // The first backup runs on the UI thread, as the game would call it.
        Assert.True(OnUIThread(() => client.RALVORIACopyToRALVORIAPath(backup)));

        using (SQLiteConnection db = new SQLiteConnection(DBMgr.getDBMgrInstance().GetDbPath()))
        {
            db.Execute("DELETE FROM levels WHERE id = '2'");
        }
        // Restoring brings back the row deleted after the backup.
        Assert.True(client.RALVORIACopyFromRALVORIAPath(backup));
        Assert.Equal(2, Levels().Count);

        // A later backup overwrites the backup and leaves the live database as it was.
        using (SQLiteConnection db = new SQLiteConnection(DBMgr.getDBMgrInstance().GetDbPath()))
        {
            db.Execute("DELETE FROM levels WHERE id = '2'");
        }
        // The second backup holds the one-row state, so restoring it keeps a single level.
        Assert.True(client.RALVORIACopyToRALVORIAPath(backup));
        Assert.Single(Levels());
        Assert.True(client.RALVORIACopyFromRALVORIAPath(backup));
        Assert.Single(Levels());

        // A path in a folder that does not exist makes the copy return false rather than throw.
        Assert.False(client.RALVORIACopyToRALVORIAPath("/no/such/folder\\RALVORIA.db"));
    }

    [Fact]
    public void DownloadsFetchEveryAssetWithItsCallbacksAndSaveTheCatalog()
    {
        RALVORIA_Client client = NewAMPSClient();
        client.RALVORIAStartAMPSAssetDownloads();
        game.WaitFor("complete intro", "complete music", "complete level1", "all complete");

        foreach (string name in new[] { "intro", "music", "level1" })
        {
            Assert.Equal(File.ReadAllText(Path.Combine(TestServer.Data, "assets", name + ".txt")), File.ReadAllText(Asset(name + ".txt")));
            Assert.Contains("started " + name, game.Log);
            Assert.Contains("progress " + name + " 100", game.Log);
        }
        Assert.Contains("total 100", game.Log);
        // The all-complete callback comes after every per-asset and total-progress entry.
        Assert.Equal("all complete", game.Log.Last());
        Assert.DoesNotContain(game.Log, entry => entry.StartsWith("failed"));
        // The catalog file may be written after the last callback, so it is polled for.
        TestServer.WaitUntil(() => File.Exists(Asset("RALVORIAAmps.catalog")) && new FileInfo(Asset("RALVORIAAmps.catalog")).Length > 0);

        // The next start restores the catalog, so nothing is downloaded twice.
        Game next = new Game();
        // Null status callbacks are accepted when only asset work is done.
        client = new RALVORIA_Client(next, local, local, null, null, "en", "demo", "1.0");
        client.RALVORIAInitAMPSWithValues("demo", "en", "hq", "1.0", "phone", "480x800");
        // The asset counts as installed before this client downloads anything, because the saved
        // catalog is read back.
        Assert.True(client.GCSAMPSAssetIsInstalled("music"));
        client.RALVORIAStartAMPSAssetDownloads();
        next.WaitFor("all complete");
        Assert.DoesNotContain(next.Log, entry => entry.StartsWith("started"));
    }

    [Fact]
    public void InitWithAppNameAsksForTheDefaultLocaleQualityVersionAndDevice()
    {
        string lists = Path.Combine(TestServer.Data, "listassets", "demo");
        Directory.CreateDirectory(Path.Combine(lists, "ge", "hq", "0", "iphone"));
        // The copy sits under locale ge, quality hq, version 0 and device iphone, the values
        // InitAMPSWithAppName asks for.
        File.Copy(Path.Combine(lists, "en", "hq", "1.0", "phone", "480x800"), Path.Combine(lists, "ge", "hq", "0", "iphone", "480x800"));
        NewClient();
        RALVORIAMgr.GetManager().InitAMPSWithAppName("demo", "480x800");
        RALVORIAMgr.GetManager().RALVORIARequestAMPSAssetCatalog();
        game.WaitFor("complete intro", "complete music", "complete level1", "all complete");
    }

    [Fact]
    public void DownloadSizeCountsWhatIsNewOrNewerOnTheServer()
    {
        RALVORIA_Client client = NewAMPSClient();
        // On the UI thread, the second catalog request is sent before the first one's answer is read.
        OnUIThread(() =>
        {
            client.RALVORIARequestAMPSCatologSize();
            client.RALVORIAStartAMPSAssetDownloads();
            return client;
        });
        // The size callback and the full download both happen despite the overlapping requests.
        game.WaitFor("size 148", "all complete");
        TestServer.WaitUntil(() => File.Exists(Asset("RALVORIAAmps.catalog")) && new FileInfo(Asset("RALVORIAAmps.catalog")).Length > 0);

        client = NewAMPSClient();
        string list = Path.Combine(TestServer.Data, "listassets", "demo", "en", "hq", "1.0", "phone", "480x800");
        // Every entry's version goes from 1 to 2, so the new size counts assets that are newer on
        // the server.
        File.WriteAllText(list, File.ReadAllText(list).Replace("\"version\": \"1\"", "\"version\": \"2\""));
        client.RALVORIARequestAMPSCatologSize();
        game.WaitFor("size 55");
    }

    [Fact]
    public void AnAssetAlreadyOnDiskIsFoundWhenTheCatalogIsBuilt()
    {
        RALVORIA_Client client = NewClient();
        // The file is on disk before the catalog is built, so music is never started.
        File.Copy(Path.Combine(TestServer.Data, "assets", "music.txt"), Asset("music.txt"));
        client.RALVORIAInitAMPSWithValues("demo", "en", "hq", "1.0", "phone", "480x800");
        client.RALVORIAStartAMPSAssetDownloads();
        game.WaitFor("complete intro", "complete level1", "all complete");
        Assert.DoesNotContain("started music", game.Log);
        Assert.True(client.GCSAMPSAssetIsInstalled("music"));
    }

    [Fact]
    public void StoppedDownloadsAreDroppedAndPausedOnesWaitForResume()
    {
        RALVORIA_Client client = NewAMPSClient();
        // Pausing before the start keeps any download from starting.
        client.RALVORIAPauseAMPSDownloads();
        client.RALVORIAStartAMPSAssetDownloads();
        // Waiting until level1 is in the catalog makes sure the stop below drops a queue that
        // exists.
        TestServer.WaitUntil(() => client.GCSAMPSAssetDoesExist("level1"));
        client.RALVORIAStopAMPSDownloads();
        // After a stop, resume has nothing left to run; the 300 ms sleep gives any wrong start
        // time to show.
        client.RALVORIAResumeAMPSDownloads();
        Thread.Sleep(300);
        Assert.DoesNotContain(game.Log, entry => entry.StartsWith("started"));
        Assert.False(client.GCSAMPSAssetIsInstalled("intro"));

        client = NewAMPSClient();
        client.RALVORIAPauseAMPSDownloads();
        client.RALVORIAStartAMPSAssetDownloads();
        Thread.Sleep(300);
        Assert.DoesNotContain(game.Log, entry => entry.StartsWith("started"));
        // A paused queue is kept, so resume now downloads all three assets.
        client.RALVORIAResumeAMPSDownloads();
        game.WaitFor("complete intro", "complete music", "complete level1");
    }

    [Fact]
    public void AssetQueriesAndSingleDownloadsFollowTheLocalCatalog()
    {
        RALVORIA_Client client = NewAMPSClient();
        client.RALVORIARequestAMPSCatologSize();
        game.WaitFor("size 148");
        // After the size request the catalog knows level1 but has not installed it; unknown names
        // are false for both queries.
        Assert.True(client.GCSAMPSAssetDoesExist("level1"));
        Assert.False(client.GCSAMPSAssetIsInstalled("level1"));
        Assert.False(client.GCSAMPSAssetDoesExist("no-such-asset"));
        Assert.False(client.GCSAMPSAssetIsInstalled("no-such-asset"));

        // A single download fetches only level1 and still ends with the all-complete callback.
        client.GCSAMPSDownloadAsset("level1");
        game.WaitFor("complete level1", "all complete");
        Assert.True(client.GCSAMPSAssetIsInstalled("level1"));
        Assert.False(client.GCSAMPSAssetIsInstalled("intro"));
        Assert.DoesNotContain("started intro", game.Log);
    }

    [Fact]
    public void DatabaseManagerInsertsARowOfSeveralColumnsAndUpdatesItOnAnUnquotedKeyThatIsNotFirst()
    {
        DBMgr db = new DBMgr(local);
        db.open();
        // Under the table name sql_queries the map's values are run as SQL, here creating the shop
        // table.
        db.setTableName("sql_queries");
        db.AddKeyValueToSectionMap("shop", new Dictionary<string, string> { { "shop", "CREATE TABLE shop (item TEXT, id TEXT PRIMARY KEY, price TEXT)" } });
        db.UpdateDatabase();
        db.setTableName("shop");
        // The second pass cannot insert a duplicate primary key, so it updates on id, the second
        // column, leaving one row with price 7 and no failures.
        foreach (string price in new[] { "5", "7" })
        {
            db.AddKeyValueToSectionMap("1", new Dictionary<string, string> { { "item", "gem" }, { "id", "1" }, { "price", price } });
            db.UpdateDatabase();
        }
        db.close();

        Assert.Equal(0, db.GetFail());
        using (SQLiteConnection conn = new SQLiteConnection(db.GetDbPath()))
        {
            Assert.Equal(new[] { "1:gem:7" }, conn.QueryScalars<string>("SELECT id || ':' || item || ':' || price FROM shop"));
        }
    }

    [Fact]
    public void DatabaseManagerKeepsKeyValuesAndTheVersionFile()
    {
        DBMgr db = new DBMgr(local);
        db.ClearValueMap();
        db.setKeyValue("energy", "5");
        Assert.Equal("5", db.getValueForKey("energy"));
        // getLevelMap exposes the same map that setKeyValue fills.
        Assert.Equal("5", db.getLevelMap()["energy"]);
        db.ClearValueMap();
        // A key missing after ClearValueMap reads back as null.
        Assert.Null(db.getValueForKey("energy"));

        db.UpdateRALVORIAFile("t", "2", "2026-11-30 08:00:00");
        // A new manager on the same path reads the value back, so it is stored in the version file
        // rather than in memory.
        Assert.Equal("2026-11-30 08:00:00", new DBMgr(local).GetLastModified());
    }
}
