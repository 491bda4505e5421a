// Stand-in for the platform's controller server, which is not part of this code: hub discovery
// over HTTP (GET /api/applications/{id}/hubs, read by ApiClient.GetApplicationHubInfoAsync) and
// the application hub, the multi-channel binary WebSocket of ApplicationHubClient, with log on,
// the application definition, data reads and synchronisation of records, and the images of a
// definition folder's images/ (GET /api/applications/{id}/images/{name}). It uses the core's own
// WebSocketConnection, contracts and BinarySerializer. Its definition folder holds the
// application file, the users (passwords as hashes) and the records it starts with; records,
// client databases and the last id given are kept in store.json of the data folder (--data, by
// default the definition folder; the studio's in its Studio/ folder), so a restart keeps them.
//   dotnet run --project stubs/ControllerServer -- --urls http://127.0.0.1:5080
//   dotnet run --project stubs/ControllerServer -- --urls http://127.0.0.1:5080 --data <folder>
//   dotnet run --project stubs/ControllerServer -- --write-definition <folder>   (rebuilds the shipped definition)
//   dotnet run --project stubs/ControllerServer -- --write-studio-definition <folder>   (rebuilds the studio's, StudioDefinition/)
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Evdanex.AppStudio.Model.Api;
using Evdanex.AppStudio.Net;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace Evdanex.AppStudio.ControllerServer
{
    public static class Program
    {
        public static async Task<int> Main(string[] args)
        {
            var i = Array.IndexOf(args, "--write-definition");
            if (i >= 0)
            {
                await ShippedDefinition.WriteAsync(args.Length > i + 1 ? args[i + 1] : DefaultDefinitionFolder).ConfigureAwait(false);
                return 0;
            }
            i = Array.IndexOf(args, "--write-studio-definition");
            if (i >= 0)
            {
                await StudioDefinition.WriteAsync(args.Length > i + 1 ? args[i + 1] : StudioDefinition.DefaultFolder).ConfigureAwait(false);
                return 0;
            }
            var d = Array.IndexOf(args, "--definition");
            var folder = d >= 0 && args.Length > d + 1 ? args[d + 1] : DefaultDefinitionFolder;
            var data = Array.IndexOf(args, "--data");
            var app = await CreateAsync(args, folder, data >= 0 && args.Length > data + 1 ? args[data + 1] : folder).ConfigureAwait(false);
            await app.RunAsync().ConfigureAwait(false);
            return 0;
        }

        public static string DefaultDefinitionFolder => Path.Combine(AppContext.BaseDirectory, "Definition");

        /// <summary>
        /// The server on the addresses of --urls, serving the definition folder, keeping its stores
        /// in the data folder (in memory without one); not started yet.
        /// </summary>
        public static async Task<WebApplication> CreateAsync(string[] args, string definitionFolder, string dataFolder = null)
        {
            var store = await ControllerStore.LoadAsync(definitionFolder, dataFolder).ConfigureAwait(false);
            // One store per application: the definition folder's and the studio's own (id Guid.Empty,
            // kept in the data folder's Studio/).
            var studio = await ControllerStore.LoadAsync(StudioDefinition.DefaultFolder, dataFolder == null ? null : Path.Combine(dataFolder, "Studio")).ConfigureAwait(false);
            var stores = new[] { store, studio }.ToDictionary(s => s.Application.Id);
            var builder = WebApplication.CreateBuilder(new WebApplicationOptions { Args = args, ContentRootPath = AppContext.BaseDirectory });
            builder.Logging.SetMinimumLevel(LogLevel.Warning);
            builder.Services.AddSingleton(store);
            builder.Services.AddSingleton(stores);
            var app = builder.Build();
            app.UseWebSockets();

            // Discovery: the one hub of the application, on the address the client reached.
            app.MapGet("/api/applications/{id:guid}/hubs", (Guid id, HttpRequest request) =>
                !stores.ContainsKey(id)
                    ? Results.NotFound()
                    : Results.Json(new[] { new ApplicationHubInfo { Id = "hub", Address = $"ws://{request.Host}/hub" } }));

            // The images of an application's definition (ImportImagesFromServer downloads them by
            // their Uri); once the server knows its address, each is an Image record with its Uri (a
            // record kept from an earlier start is given the address of this one).
            app.MapGet("/api/applications/{id:guid}/" + ControllerStore.ImagesFolderName + "/{name}", (Guid id, string name) =>
                stores.TryGetValue(id, out var s) && s.Images.TryGetValue(name, out var bytes)
                    ? Results.Bytes(bytes, ContentTypeInfo.GetContentTypesFromFileExtension(Path.GetExtension(name)).FirstOrDefault())
                    : Results.NotFound());
            app.Lifetime.ApplicationStarted.Register(() =>
            {
                foreach (var s in stores.Values)
                    foreach (var name in s.Images.Keys)
                    {
                        var values = new Dictionary<string, string>
                        {
                            ["Name"] = name,
                            ["Uri"] = $"{app.Urls.First().TrimEnd('/')}/api/applications/{s.Application.Id}/{ControllerStore.ImagesFolderName}/{name}",
                        };
                        var image = s.Metadata.GetObject("Image");
                        var kept = s.Records.Values.FirstOrDefault(r => r.ObjectId == image.Id && (string)r.Values[image.GetProperty("Name").Id] == name);
                        if (kept == null)
                            s.AddRecordAsync("Image", values).GetAwaiter().GetResult();
                        else if ((string)kept.Values[image.GetProperty("Uri").Id] != values["Uri"])
                            s.UpdateRecordAsync(kept.Id, values).GetAwaiter().GetResult();
                    }
            });

            app.Map("/hub", async (HttpContext context) =>
            {
                if (!context.WebSockets.IsWebSocketRequest
                    || !Guid.TryParse(context.Request.Query["id"], out var appId) || !stores.TryGetValue(appId, out var appStore))
                {
                    context.Response.StatusCode = StatusCodes.Status400BadRequest;
                    return;
                }
                var ws = await context.WebSockets.AcceptWebSocketAsync().ConfigureAwait(false);
                using (var connection = new WebSocketConnection(ws, true, context.Request.Path + context.Request.QueryString))
                {
                    var session = new HubSession(appStore, connection, context.Request.Query["deviceId"].FirstOrDefault());
                    connection.OnProcessRequestAsync = session.OnProcessRequestAsync;
                    // Until the client closes, or the server stops (SIGTERM): then the connection is closed.
                    await Task.WhenAny(connection.WhenClosed.WaitAsync(), Task.Delay(System.Threading.Timeout.Infinite, app.Lifetime.ApplicationStopping)).ConfigureAwait(false);
                }
            });
            return app;
        }
    }
}
