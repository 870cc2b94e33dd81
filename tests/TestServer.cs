using System;
using System.IO;
using System.Linq;
using System.Threading;
using Microsoft.AspNetCore.Builder;
using Xunit;

// The libraries keep their state in statics, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// The content-server stand-in, started once in this process on a copy of its sample data.
/// </summary>
static class TestServer
{
    public static readonly string Data = Path.Combine(Path.GetTempPath(), "content-" + Guid.NewGuid());
    public static readonly string Url;

    static TestServer()
    {
        ResetData();
        WebApplication app = ContentServer.Create(new[] { "--data", Data, "--urls", "http://127.0.0.1:0" });
        app.StartAsync().Wait();
        Url = app.Urls.First();
    }

    /// <summary>
    /// Puts the sample data back as shipped.
    /// </summary>
    public static void ResetData()
    {
        string sample = AppContext.BaseDirectory;
        while (!Directory.Exists(Path.Combine(sample, "stubs")))
        {
            sample = Path.GetDirectoryName(sample);
        }
        sample = Path.Combine(sample, "stubs", "ContentServer", "data");
        if (Directory.Exists(Data))
        {
            Directory.Delete(Data, true);
        }
        foreach (string file in Directory.GetFiles(sample, "*", SearchOption.AllDirectories))
        {
            string copy = Path.Combine(Data, Path.GetRelativePath(sample, file));
            Directory.CreateDirectory(Path.GetDirectoryName(copy));
            File.Copy(file, copy);
        }
    }

    public static void WaitUntil(Func<bool> condition)
    {
        for (int i = 0; i < 100 && !condition(); i++)
        {
            Thread.Sleep(50);
        }
        Assert.True(condition());
    }
}
