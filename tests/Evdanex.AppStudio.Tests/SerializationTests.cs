using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Evdanex.AppStudio.Model;
using Evdanex.AppStudio.Model.Communication;
using Evdanex.AppStudio.Net;
using Evdanex.AppStudio.Runtime;
using Evdanex.AppStudio.Security;
using Xunit;

namespace Evdanex.AppStudio.Tests
{
    public class SerializationTests
    {
        [Fact]
        public async Task ProtocolMessageRoundTripsPlainAndEncrypted()
        {
            var ms = new MobileStream
            {
                Path = "files/a b.txt", Name = "a b.txt", IsUpload = true, IsContentAttached = false,
                Hash = new byte[] { 1, 2, 3, 255 }, OriginalHash = null, ContinuationPosition = 5,
                Length = 1234567890123L, Metadata = "zażółć €", RequestId = "r1",
            };

            var data = await DataCryptor.SerializeAsync(ms);
            var back = await DataCryptor.DeserializeAsync<MobileStream>(data);
            Assert.Equal(ms.Path, back.Path);
            Assert.Equal(ms.Name, back.Name);
            Assert.True(back.IsUpload);
            Assert.False(back.IsContentAttached);
            Assert.Equal(ms.Hash, back.Hash);
            Assert.Null(back.OriginalHash);
            Assert.Equal(5, back.ContinuationPosition);
            Assert.Equal(ms.Length, back.Length);
            Assert.Equal(ms.Metadata, back.Metadata);

            var encrypted = await DataCryptor.SerializeAsync(ms, "secret");
            Assert.NotEqual(data, encrypted);
            Assert.Equal(ms.Metadata, (await DataCryptor.DeserializeAsync<MobileStream>(encrypted, "secret")).Metadata);

            // A null graph is a message of its own.
            Assert.Null(await DataCryptor.DeserializeAsync<object>(await DataCryptor.SerializeAsync(null)));
        }

        [Fact]
        public async Task ApplicationModelRoundTripsWithNestedObjects()
        {
            var app = new MobileApplication { Id = Guid.NewGuid(), Name = "Orders", Version = new Version(1, 2, 3, 4), ModifiedDate = new DateTime(2024, 5, 6, 7, 8, 9) };
            var order = new MobileObject { Name = "Order" };
            order.Properties.Add(new MobileObjectProperty { Name = "Number", Type = MobileObjectType.Text });
            order.Properties.Add(new MobileObjectProperty { Name = "Total", Type = MobileObjectType.Decimal });
            app.Objects.Add(order);
            app.Objects.Add(new MobileObject { Name = "Customer" });

            var back = await DataCryptor.DeserializeAsync<MobileApplication>(await DataCryptor.SerializeAsync(app));

            Assert.Equal(app.Id, back.Id);
            Assert.Equal(app.Version, back.Version);
            Assert.Equal(app.ModifiedDate, back.ModifiedDate);
            Assert.Equal(new[] { "Order", "Customer" }, back.Objects.Select(o => o.Name));
            var props = back.GetObject("Order").Properties;
            Assert.Equal(new[] { "Number", "Total" }, props.Select(p => p.Name));
            Assert.Equal(MobileObjectType.Decimal, props[1].Type);

            var clone = app.CloneUsingSerialization();
            Assert.NotSame(app, clone);
            Assert.Equal(app.Objects.Count, clone.Objects.Count);
        }

        [Fact]
        public async Task ChannelHandsAMessageArrivingInFramesToTheWaitingReader()
        {
            var conn = new WebSocketConnection(true);
            var channel = conn.CreateChannel();
            var payload = await DataCryptor.SerializeAsync(new MobileStream { Path = "p", Length = 42 });

            // The reader waits before the first frame arrives.
            var receive = channel.ReceiveObjectAsync<MobileStream>(CancellationToken.None);
            await Task.Delay(20);
            Assert.False(receive.IsCompleted);

            channel.SignalSize((uint)payload.Length);
            for (int i = 0; i < payload.Length; i += 7)
            {
                var frame = payload.Skip(i).Take(7).ToArray();
                channel.Signal(frame, frame.Length, false);
            }
            var result = await receive.WaitAsync(TimeSpan.FromSeconds(10));
            Assert.Equal("p", result.Path);
            Assert.Equal(42, result.Length);

            // A message cancelled halfway fails its reader instead of leaving it waiting.
            var second = channel.ReceiveObjectAsync<MobileStream>(CancellationToken.None);
            channel.SignalSize((uint)payload.Length);
            channel.Signal(payload, payload.Length / 2, false);
            channel.SignalCancel();
            var error = await Record.ExceptionAsync(() => second.WaitAsync(TimeSpan.FromSeconds(10)));
            Assert.IsType<System.IO.EndOfStreamException>(error);
        }
    }
}
