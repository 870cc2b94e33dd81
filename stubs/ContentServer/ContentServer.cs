// Stand-in for the game's content server (a game's server, not rebuilt). It serves the files of the
// data folder named by --data under /amps/api/ (asset lists, asset files, sync answers), answers
// /amps/api/servertime and /amps/api/epochtime from its clock, and answers a plain-HTTP GET for any
// other host with 200, so that a connection probe sent through a proxy setting finds it.
// Start: dotnet run --project stubs/ContentServer -- --data "$PWD/stubs/ContentServer/data" --urls http://127.0.0.1:5080
using System;
using System.IO;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;

public static class ContentServer
{
    public static void Main(string[] args)
    {
        Create(args).Run();
    }

    public static WebApplication Create(string[] args)
    {
        WebApplicationBuilder builder = WebApplication.CreateBuilder(args);
        builder.Logging.AddFilter("Microsoft.AspNetCore", LogLevel.Warning);
        WebApplication app = builder.Build();
        string data = Path.GetFullPath(app.Configuration["data"] ?? "data");
        app.Use(async (context, next) =>
        {
            string host = context.Request.Host.Host;
            if (HttpMethods.IsGet(context.Request.Method) && host != "127.0.0.1" && host != "localhost")
            {
                await context.Response.WriteAsync("online");
                return;
            }
            await next();
        });
        app.MapGet("/amps/api/servertime", () => DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss"));
        app.MapGet("/amps/api/epochtime", () => DateTimeOffset.UtcNow.ToUnixTimeSeconds().ToString());
        app.MapGet("/amps/api/{**path}", (string path) =>
        {
            string file = Path.Combine(data, path);
            return File.Exists(file) ? Results.Bytes(File.ReadAllBytes(file)) : Results.NotFound();
        });
        return app;
    }
}
