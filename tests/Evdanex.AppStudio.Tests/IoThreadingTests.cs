using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Evdanex.AppStudio.IO;
using Evdanex.AppStudio.Threading;
using Xunit;

namespace Evdanex.AppStudio.Tests
{
    public class IoThreadingTests
    {
        [Fact]
        public async Task MultiReadStreamGivesEveryReaderTheSameBytesWhileTheyArrive()
        {
            var data = Enumerable.Range(0, 50000).Select(i => (byte)(i * 7)).ToArray();
            using var stream = new MultiReadSingleWriteMemoryStream(2, data.Length);
            var r1 = stream.GetReader();
            var r2 = stream.GetReader();
            Assert.Throws<InvalidOperationException>(() => stream.GetReader());

            async Task<byte[]> ReadAllAsync(Stream s)
            {
                using (s)
                using (var ms = new MemoryStream())
                {
                    await s.CopyToAsync(ms);
                    return ms.ToArray();
                }
            }
            // One reader reads synchronously, one asynchronously; both start before any data.
            var t1 = Task.Run(() => { using (r1) { var ms = new MemoryStream(); r1.CopyTo(ms); return ms.ToArray(); } });
            var t2 = ReadAllAsync(r2);

            for (int i = 0; i < data.Length; i += 7000)
            {
                await Task.Delay(5);
                stream.Write(data, i, Math.Min(7000, data.Length - i));
            }
            Assert.False(t1.IsCompleted || t2.IsCompleted);
            stream.FinishWriting(true);

            Assert.Equal(data, await t1.WaitAsync(TimeSpan.FromSeconds(10)));
            Assert.Equal(data, await t2.WaitAsync(TimeSpan.FromSeconds(10)));
            Assert.Throws<InvalidOperationException>(() => stream.Write(data, 0, 1));
        }

        [Fact]
        public async Task MultiReadStreamReaderTakenAfterTheWriterIsDisposedStillReadsAndIncompleteDataFails()
        {
            // The web socket channel disposes the message stream right after FinishWriting and
            // hands the reader out later.
            var complete = new MultiReadSingleWriteMemoryStream(1);
            complete.Write(new byte[] { 1, 2, 3 }, 0, 3);
            complete.FinishWriting(true);
            complete.Dispose();
            using (var r = complete.GetReader())
            {
                var buffer = new byte[10];
                Assert.Equal(3, await r.ReadAsync(buffer, 0, 10));
                Assert.Equal(0, await r.ReadAsync(buffer, 0, 10));
            }

            // A cancelled message: the reader gets what came, then an error rather than an end.
            var cancelled = new MultiReadSingleWriteMemoryStream(1);
            var reader = cancelled.GetReader();
            cancelled.Write(new byte[] { 9 }, 0, 1);
            cancelled.FinishWriting(false);
            var b = new byte[4];
            Assert.Equal(1, reader.Read(b, 0, 4));
            await Assert.ThrowsAsync<EndOfStreamException>(() => reader.ReadAsync(b, 0, 4));
        }

        [Fact]
        public async Task AutoResetEventReleasesOneWaiterPerSet()
        {
            var ev = new AsyncAutoResetEvent(false);
            var w1 = ev.WaitAsync();
            var w2 = ev.WaitAsync();
            Assert.False(w1.IsCompleted);
            ev.Set();
            await Task.WhenAny(w1, w2).WaitAsync(TimeSpan.FromSeconds(5));
            Assert.True(w1.IsCompleted ^ w2.IsCompleted);
            ev.Set();
            await Task.WhenAll(w1, w2).WaitAsync(TimeSpan.FromSeconds(5));

            // A Set with nobody waiting is kept for the next waiter, once.
            ev.Set();
            ev.Set();
            await ev.WaitAsync().WaitAsync(TimeSpan.FromSeconds(5));
            Assert.False(ev.WaitAsync().IsCompleted);
        }

        [Fact]
        public async Task ManualResetEventReleasesAllWaitersUntilReset()
        {
            var ev = new AsyncManualResetEvent(false);
            var waiters = Enumerable.Range(0, 3).Select(_ => ev.WaitAsync()).ToArray();
            Assert.DoesNotContain(waiters, w => w.IsCompleted);
            ev.Set();
            await Task.WhenAll(waiters).WaitAsync(TimeSpan.FromSeconds(5));
            Assert.True(ev.WaitAsync().IsCompleted);
            ev.Reset();
            Assert.False(ev.WaitAsync().IsCompleted);
        }

        [Fact]
        public void PathBuilderEscapesPartsAndFindsAFreeName()
        {
            var path = PathBuilder.CombineWithEscape("root", "a/b:c", "100%", "..");
            Assert.Equal(Path.Combine("root", "a%2Fb%3Ac", "100%25", "%2E%2E"), path);
            // Distinct parts never escape to the same name.
            Assert.NotEqual(PathBuilder.CombineWithEscape("r", "a/b"), PathBuilder.CombineWithEscape("r", "a%2Fb"));

            Assert.Equal("Report 1.pdf", PathBuilder.RemoveReserved("Re<port> 1?.pdf"));

            var taken = new[] { "logo.png", "logo (1).png" };
            Assert.Equal("logo (2).png", PathBuilder.CalculateAvailableFileName("logo.png", n => !taken.Contains(n)));
            Assert.Equal("icon.png", PathBuilder.CalculateAvailableFileName("icon.png", n => !taken.Contains(n)));
        }

        [Fact]
        public void SmartFileFromForwardOnlyStreamCanBeReadRepeatedly()
        {
            var bytes = System.Text.Encoding.UTF8.GetBytes("hello");
            using var sf = SmartFile.CreateFromStream(new ForwardOnlyStream(bytes), "a.txt");
            Assert.Equal("hello", sf.ReadText());
            using (var s = sf.OpenStreamForRead()) { }
            Assert.Equal(bytes, sf.ReadBytes());
            Assert.Equal(5, sf.Length);
            var copy = sf.CopyToPath();
            Assert.Equal("a.txt", Path.GetFileName(copy));
            Assert.Equal(bytes, File.ReadAllBytes(copy));
            sf.Dispose();
            Assert.False(File.Exists(copy));
        }

        private sealed class ForwardOnlyStream : MemoryStream
        {
            public ForwardOnlyStream(byte[] data) : base(data) { }
            public override bool CanSeek => false;
        }
    }
}
