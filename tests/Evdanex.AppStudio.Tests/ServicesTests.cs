using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Evdanex.AppStudio.Model;
using Evdanex.AppStudio.Net;
using Newtonsoft.Json;
using Xunit;

namespace Evdanex.AppStudio.Tests
{
    public class ServicesTests
    {
        private static int GetFreePort()
        {
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            var port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        [Fact]
        public async Task HubDiscoveryReadsTheHubsOfTheApplicationFromTheController()
        {
            var appId = Guid.NewGuid();
            var port = GetFreePort();
            var prefix = $"http://localhost:{port}/";
            using var listener = new HttpListener();
            listener.Prefixes.Add(prefix);
            listener.Start();
            string requested = null;
            var serve = Task.Run(async () => {
                var ctx = await listener.GetContextAsync();
                requested = ctx.Request.Url.AbsolutePath;
                var body = Encoding.UTF8.GetBytes("[{\"Id\":\"h1\",\"Address\":\"ws://localhost:1/hub\"}]");
                ctx.Response.ContentType = "application/json";
                await ctx.Response.OutputStream.WriteAsync(body, 0, body.Length);
                ctx.Response.Close();
            });

            var hubs = await new ApiClient { BaseUrl = new Uri(prefix) }.GetApplicationHubInfoAsync(appId, CancellationToken.None);
            await serve;

            Assert.Equal($"/api/applications/{appId:D}/hubs", requested);
            var hub = Assert.Single(hubs);
            Assert.Equal("ws://localhost:1/hub", hub.Address);
        }

        [Fact]
        public async Task ControllerErrorsReachTheCaller()
        {
            var port = GetFreePort();
            var prefix = $"http://localhost:{port}/";
            using var listener = new HttpListener();
            listener.Prefixes.Add(prefix);
            listener.Start();
            var serve = Task.Run(async () => {
                var ctx = await listener.GetContextAsync();
                ctx.Response.StatusCode = 503;
                ctx.Response.Close();
            });

            await Assert.ThrowsAsync<System.Net.Http.HttpRequestException>(() =>
                new ApiClient { BaseUrl = new Uri(prefix) }.GetApplicationHubInfoAsync(Guid.NewGuid(), CancellationToken.None));
            await serve;
        }

        [Fact]
        public void DefaultTranslationsAreAnEnglishMessageDictionaryOfTheCore()
        {
            var assembly = typeof(QueryString).Assembly;
            using var s = assembly.GetManifestResourceStream("Evdanex.AppStudio.Resources.i18n.en.json");
            Assert.NotNull(s);
            var md = JsonConvert.DeserializeObject<MessageDictionary>(new StreamReader(s).ReadToEnd());
            Assert.Equal("en", md.Language);
            Assert.Equal("Save", md.Find("!Menu.Save"));
            // Ids with arguments have a place for each argument.
            Assert.Equal("Restoring sync database: {0}, {1}", md.Find("!Progress.RestoringSyncDatabase{counter,count}"));
            Assert.Null(md.Find("!No.Such.Id"));
        }
    }
}
