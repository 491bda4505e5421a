using System;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Xml;
using Evdanex.AppStudio.Extensions;
using Evdanex.AppStudio.IO;
using Evdanex.AppStudio.Security;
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

        [Fact]
        public void PasswordHashVerifiesOnlyTheSamePassword()
        {
            var hash = Password.ComputeHash("s3cret!");
            Assert.True(Password.VerifyHash("s3cret!", hash));
            Assert.False(Password.VerifyHash("s3cret?", hash));
            // A random salt makes two hashes of one password differ; both verify.
            var hash2 = Password.ComputeHash("s3cret!");
            Assert.NotEqual(hash, hash2);
            Assert.True(Password.VerifyHash("s3cret!", hash2));
            // A given salt gives a repeatable hash; a stored value that is not a hash is refused.
            var salt = new byte[] { 1, 2, 3, 4, 5 };
            Assert.Equal(SimpleHash.ComputeHash("a", "SHA256", salt), SimpleHash.ComputeHash("a", "SHA256", salt));
            Assert.False(SimpleHash.VerifyHash("a", "SHA512", "not base64!"));
            Assert.False(SimpleHash.VerifyHash("a", "SHA512", Convert.ToBase64String(new byte[10])));
        }

        [Fact]
        public void XAdESSignatureCoversDocumentAndSignedProperties()
        {
            using var rsa = RSA.Create(2048);
            var request = new CertificateRequest("CN=Test Doctor", rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            using var cert = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(1));

            var signed = Evdanex.AppStudio.Security.Signature.SignWithXAdES(cert, "<doc><item>1</item></doc>");

            bool Verify(string xml)
            {
                var doc = new XmlDocument { PreserveWhitespace = true };
                doc.LoadXml(xml);
                var signedXml = new SignedXml(doc);
                signedXml.LoadXml((XmlElement)doc.GetElementsByTagName("Signature", SignedXml.XmlDsigNamespaceUrl)[0]);
                return signedXml.CheckSignature(cert, true);
            }

            Assert.True(Verify(signed));
            Assert.Contains("SignedProperties", signed);
            Assert.Contains(Convert.ToBase64String(SHA256.HashData(cert.RawData)), signed);
            Assert.False(Verify(signed.Replace("<item>1</item>", "<item>2</item>")));
            Assert.False(Verify(signed.Replace("SigningTime>2", "SigningTime>1")));
        }

        [Fact]
        public void SetRangeChangesOnlyWhatDiffersAndReportsRemovedItems()
        {
            var list = new ObservableCollection<string> { "a", "b", "c", "d", "b" };
            var actions = new System.Collections.Generic.List<NotifyCollectionChangedAction>();
            list.CollectionChanged += (s, e) => actions.Add(e.Action);

            var result = list.SetRange(new[] { "d", "b", "e" });

            Assert.Equal(new[] { "d", "b", "e" }, list);
            Assert.Equal(new[] { "a", "b", "c" }, result.Removed.OrderBy(x => x));
            Assert.Equal(new[] { "e" }, result.Added);
            Assert.True(result.WasChange);
            Assert.DoesNotContain(NotifyCollectionChangedAction.Reset, actions);

            Assert.False(list.SetRange(new[] { "d", "b", "e" }).WasChange);
        }

        [Fact]
        public void CollectionObserverFillsFollowsAndReportsTargetChanges()
        {
            var source = new ObservableCollection<int> { 1, 2 };
            var target = new ObservableCollection<int> { 9 };
            int targetChanges = 0;
            using (source.RegisterCollectionObserver(target, true, true, (s, e) => targetChanges++))
            {
                Assert.Equal(new[] { 1, 2 }, target);
                Assert.Equal(0, targetChanges);
                source.Insert(1, 5);
                source.Remove(1);
                source.Move(0, 1);
                Assert.Equal(source, target);
                Assert.True(targetChanges >= 3);
            }
            source.Add(7);
            Assert.DoesNotContain(7, target);
        }

        [Fact]
        public async Task SortAsyncOrdersWithAnAwaitedComparisonAndKeepsEqualItemsInOrder()
        {
            var items = new[] { "c1", "a1", "b1", "a2", "c2", "b2", "a3" }.ToList();
            await items.SortAsync(async (x, y) =>
            {
                await Task.Yield();
                return x[0].CompareTo(y[0]);
            });
            Assert.Equal(new[] { "a1", "a2", "a3", "b1", "b2", "c1", "c2" }, items);
        }

        [Fact]
        public void WeakCommandForwardsCanExecuteChangedWithoutKeepingItsUsersAlive()
        {
            var command = new RaisingCommand();
            var weak = command.ToWeakCommand();
            int raised = 0;
            weak.CanExecuteChanged += (s, e) => raised++;
            command.Raise();
            Assert.Equal(1, raised);

            var dropped = CreateAndDropWeakCommand(command);
            Assert.Equal(2, command.SubscriberCount);
            GC.Collect();
            GC.WaitForPendingFinalizers();
            GC.Collect();
            Assert.False(dropped.IsAlive);

            // The next event finds the dropped wrapper gone and detaches its listener.
            command.Raise();
            Assert.Equal(2, raised);
            Assert.Equal(1, command.SubscriberCount);
            GC.KeepAlive(weak);
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static WeakReference CreateAndDropWeakCommand(System.Windows.Input.ICommand command)
        {
            var weak = command.ToWeakCommand();
            weak.CanExecuteChanged += (s, e) => { };
            return new WeakReference(weak);
        }

        private sealed class RaisingCommand : System.Windows.Input.ICommand
        {
            public event EventHandler CanExecuteChanged;
            public int SubscriberCount => CanExecuteChanged?.GetInvocationList().Length ?? 0;
            public void Raise() => CanExecuteChanged?.Invoke(this, EventArgs.Empty);
            public bool CanExecute(object parameter) => true;
            public void Execute(object parameter) { }
        }

        private sealed class ForwardOnlyStream : MemoryStream
        {
            public ForwardOnlyStream(byte[] data) : base(data) { }
            public override bool CanSeek => false;
        }
    }
}
