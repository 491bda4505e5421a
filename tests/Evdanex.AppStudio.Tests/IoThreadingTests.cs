/*
 * Unit tests for the library's building blocks: a stream that many readers share, awaitable
 * events, path escaping, SmartFile content, collection helpers, commands, password hashing, XAdES
 * signing, message serialization, the web socket channel and page query strings. Each test builds
 * its own objects, drives them in a set order and checks the outcome. WaitAsync time limits make a
 * hang fail the test instead of stalling the run. The helper CreateAndDropWeakCommand and the
 * nested classes RaisingCommand and ForwardOnlyStream support single tests, and no test shares
 * state with another.
 */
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
using Evdanex.AppStudio.Model.Communication;
using Evdanex.AppStudio.Model;
using Evdanex.AppStudio.Net;
using Evdanex.AppStudio.Runtime;
using System.Threading;

namespace Evdanex.AppStudio.Tests
{
    /// <summary>
    /// Every test here is self-contained, so xUnit may run them in any order.
    /// </summary>
    public class IoThreadingTests
    {
        /// <summary>
        /// One writer feeds two readers that are already waiting, and each reader must get every
        /// byte in order.
        /// </summary>
        [Fact]
        public async Task MultiReadStreamGivesEveryReaderTheSameBytesWhileTheyArrive()
        {
            // Multiplying by 7 and wrapping to a byte gives varied content, so a lost, repeated or
            // reordered chunk changes the result.
            var data = Enumerable.Range(0, 50000).Select(i => (byte)(i * 7)).ToArray();
            // The first argument limits the stream to two readers, so the third GetReader call
            // must throw.
            using var stream = new MultiReadSingleWriteMemoryStream(2, data.Length);
            var r1 = stream.GetReader();
            var r2 = stream.GetReader();
            Assert.Throws<InvalidOperationException>(() => stream.GetReader());

            // Disposing the reader after copying releases its place on the shared stream.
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

            // Seven chunks of 7000 bytes and a last one of 1000 make 50000. The delay before each
            // chunk means the readers are waiting when it arrives.
            for (int i = 0; i < data.Length; i += 7000)
            {
                await Task.Delay(5);
                stream.Write(data, i, Math.Min(7000, data.Length - i));
            }
            // A reader only sees its end once writing is finished, so neither copy can be done
            // yet.
            Assert.False(t1.IsCompleted || t2.IsCompleted);
            stream.FinishWriting(true);

            // Each reader must end up with exactly the written bytes, and the time limit turns a
            // reader that never sees the end into a failure.
            Assert.Equal(data, await t1.WaitAsync(TimeSpan.FromSeconds(10)));
            Assert.Equal(data, await t2.WaitAsync(TimeSpan.FromSeconds(10)));
            // Once writing is finished the stream refuses further writes.
            Assert.Throws<InvalidOperationException>(() => stream.Write(data, 0, 1));
        }

        /// <summary>
        /// Checks that a reader can be taken after the writer is disposed, and that an unfinished
        /// message ends in an error.
        /// </summary>
        [Fact]
        public async Task MultiReadStreamReaderTakenAfterTheWriterIsDisposedStillReadsAndIncompleteDataFails()
        {
            // The web socket channel disposes the message stream right after FinishWriting and
            // hands the reader out later.
            var complete = new MultiReadSingleWriteMemoryStream(1);
            complete.Write(new byte[] { 1, 2, 3 }, 0, 3);
            complete.FinishWriting(true);
            // Dispose comes before GetReader on purpose, which is the order the existing comment
            // describes.
            complete.Dispose();
            using (var r = complete.GetReader())
            {
                var buffer = new byte[10];
                // The first read returns all three bytes and the second returns 0, the normal end
                // of a stream.
                Assert.Equal(3, await r.ReadAsync(buffer, 0, 10));
                Assert.Equal(0, await r.ReadAsync(buffer, 0, 10));
            }

            // A cancelled message: the reader gets what came, then an error rather than an end.
            var cancelled = new MultiReadSingleWriteMemoryStream(1);
            var reader = cancelled.GetReader();
            cancelled.Write(new byte[] { 9 }, 0, 1);
            // Passing false marks the message as incomplete.
            cancelled.FinishWriting(false);
            var b = new byte[4];
            // Bytes written before the failure are still delivered. Only the read after them
            // throws.
            Assert.Equal(1, reader.Read(b, 0, 4));
            await Assert.ThrowsAsync<EndOfStreamException>(() => reader.ReadAsync(b, 0, 4));
        }

        /// <summary>
        /// An auto-reset event completes a single pending wait for each Set.
        /// </summary>
        [Fact]
        public async Task AutoResetEventReleasesOneWaiterPerSet()
        {
            var ev = new AsyncAutoResetEvent(false);
            var w1 = ev.WaitAsync();
            var w2 = ev.WaitAsync();
            Assert.False(w1.IsCompleted);
            ev.Set();
            await Task.WhenAny(w1, w2).WaitAsync(TimeSpan.FromSeconds(5));
            // Exclusive-or holds only if exactly one of the two waits was released by the first
            // Set.
            Assert.True(w1.IsCompleted ^ w2.IsCompleted);
            ev.Set();
            await Task.WhenAll(w1, w2).WaitAsync(TimeSpan.FromSeconds(5));

            // A Set with nobody waiting is kept for the next waiter, once.
            ev.Set();
            // Two Sets with no one waiting still free only one later wait, so the one after it
            // stays pending.
            ev.Set();
            await ev.WaitAsync().WaitAsync(TimeSpan.FromSeconds(5));
            Assert.False(ev.WaitAsync().IsCompleted);
        }

        /// <summary>
        /// A manual-reset event releases all waiters and stays signalled until Reset.
        /// </summary>
        [Fact]
        public async Task ManualResetEventReleasesAllWaitersUntilReset()
        {
            var ev = new AsyncManualResetEvent(false);
            var waiters = Enumerable.Range(0, 3).Select(_ => ev.WaitAsync()).ToArray();
            Assert.DoesNotContain(waiters, w => w.IsCompleted);
            ev.Set();
            await Task.WhenAll(waiters).WaitAsync(TimeSpan.FromSeconds(5));
            // While the event is set, a new wait completes at once.
            Assert.True(ev.WaitAsync().IsCompleted);
            ev.Reset();
            // Reset makes new waits pend again.
            Assert.False(ev.WaitAsync().IsCompleted);
        }

        /// <summary>
        /// Escaping, reserved-character removal and free-name search in PathBuilder.
        /// </summary>
        [Fact]
        public void PathBuilderEscapesPartsAndFindsAFreeName()
        {
            // '/', ':' and '%' become percent escapes, and ".." is escaped in full so it cannot
            // mean the parent folder.
            var path = PathBuilder.CombineWithEscape("root", "a/b:c", "100%", "..");
            Assert.Equal(Path.Combine("root", "a%2Fb%3Ac", "100%25", "%2E%2E"), path);
            // Distinct parts never escape to the same name.
            Assert.NotEqual(PathBuilder.CombineWithEscape("r", "a/b"), PathBuilder.CombineWithEscape("r", "a%2Fb"));

            // The characters <, > and ? are dropped, and the text around them is kept.
            Assert.Equal("Report 1.pdf", PathBuilder.RemoveReserved("Re<port> 1?.pdf"));

            var taken = new[] { "logo.png", "logo (1).png" };
            // The predicate returns true for a free name. "logo.png" and "logo (1).png" are taken,
            // so the search moves on to "logo (2).png".
            Assert.Equal("logo (2).png", PathBuilder.CalculateAvailableFileName("logo.png", n => !taken.Contains(n)));
            // A name that is already free comes back unchanged.
            Assert.Equal("icon.png", PathBuilder.CalculateAvailableFileName("icon.png", n => !taken.Contains(n)));
        }

        /// <summary>
        /// A SmartFile built from a stream that can't seek must still serve every read after the
        /// first.
        /// </summary>
        [Fact]
        public void SmartFileFromForwardOnlyStreamCanBeReadRepeatedly()
        {
            var bytes = System.Text.Encoding.UTF8.GetBytes("hello");
            // The source reports CanSeek false, so only a copy held by SmartFile can explain the
            // repeated reads below.
            using var sf = SmartFile.CreateFromStream(new ForwardOnlyStream(bytes), "a.txt");
            Assert.Equal("hello", sf.ReadText());
            // Opening and closing a read stream without reading from it must not use up the
            // content.
            using (var s = sf.OpenStreamForRead()) { }
            Assert.Equal(bytes, sf.ReadBytes());
            Assert.Equal(5, sf.Length);
            // The copy keeps the SmartFile's name "a.txt" and holds the same bytes.
            var copy = sf.CopyToPath();
            Assert.Equal("a.txt", Path.GetFileName(copy));
            Assert.Equal(bytes, File.ReadAllBytes(copy));
            // Dispose is called before the end of scope so the next assertion can check that the
            // copy is removed.
            sf.Dispose();
            Assert.False(File.Exists(copy));
        }

        /// <summary>
        /// OpenStreamForCreate replaces the whole content, both in memory and in a file.
        /// </summary>
        [Fact]
        public void SmartFileCreateStreamReplacesTheContentOnDiskAndInMemory()
        {
            using var inMemory = new SmartFile(new byte[] { 1, 2, 3, 4 }, "a.bin");
            using (var s = inMemory.OpenStreamForCreate())
            {
                s.WriteByte(9);
                // Until the stream is closed the old content stays.
                Assert.Equal(new byte[] { 1, 2, 3, 4 }, inMemory.ReadBytes());
            }
            // Only the new byte is left, so the old four bytes were replaced and not overwritten
            // in place.
            Assert.Equal(new byte[] { 9 }, inMemory.ReadBytes());

            var path = Path.GetTempFileName();
            try
            {
                File.WriteAllBytes(path, new byte[] { 1, 2, 3, 4 });
                using var onDisk = SmartFile.CreateFromPath(path);
                using (var s = onDisk.OpenStreamForCreate())
                    s.WriteByte(7);
                // The file on disk is cut down to the single byte written.
                Assert.Equal(new byte[] { 7 }, File.ReadAllBytes(path));
            }
            finally
            {
                File.Delete(path);
            }
        }

        /// <summary>
        /// DataEquals compares keys and values, and treats a null dictionary like an empty one.
        /// </summary>
        [Fact]
        public void DictionaryDataEqualsComparesContentAndTakesNullForEmpty()
        {
            var a = new System.Collections.Generic.Dictionary<string, string> { ["x"] = "1", ["y"] = "2" };
            // Insertion order does not matter, only the key–value pairs.
            Assert.True(a.DataEquals(new System.Collections.Generic.Dictionary<string, string> { ["y"] = "2", ["x"] = "1" }));
            Assert.False(a.DataEquals(new System.Collections.Generic.Dictionary<string, string> { ["x"] = "1", ["y"] = "3" }));
            Assert.False(a.DataEquals(new System.Collections.Generic.Dictionary<string, string> { ["x"] = "1", ["z"] = "2" }));
            // A dictionary with entries never equals null.
            Assert.False(a.DataEquals(null));
            System.Collections.Generic.Dictionary<string, string> none = null;
            // DataEquals is an extension method, so a null receiver is allowed, and null matches
            // an empty dictionary.
            Assert.True(none.DataEquals(new System.Collections.Generic.Dictionary<string, string>()));
            Assert.True(none.DataEquals(null));
        }

        /// <summary>
        /// With allowsMultipleExecutions false, Execute does nothing while a run is still going.
        /// </summary>
        [Fact]
        public async Task CommandNotAllowingMultipleExecutionsIgnoresExecuteWhileRunning()
        {
            var runs = 0;
            // RunContinuationsAsynchronously stops SetResult from running the command's
            // continuation inline on the test thread.
            var gate = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            var command = DelegateCommand.CreateWeak(async _ => { Interlocked.Increment(ref runs); await gate.Task; }, allowsMultipleExecutions: false);
            command.Execute(null);
            // The first run is blocked on the gate, so this call must be ignored, leaving runs at
            // 1.
            command.Execute(null);
            Assert.Equal(1, runs);
            gate.SetResult(true);
            // The running state clears asynchronously after the gate opens. The loop retries every
            // 10 ms for up to about a second and stops as soon as a second run starts.
            for (var i = 0; i < 100 && runs == 1; i++)
            {
                command.Execute(null);
                await Task.Delay(10);
            }
            // Exactly two runs: the loop stops once the count reaches 2, and the second run finds
            // the gate already open.
            Assert.Equal(2, runs);
        }

        /// <summary>
        /// Disposing the aggregator while its run is pending makes it ready without ever running
        /// the action.
        /// </summary>
        [Fact]
        public async Task DisposingAPendingDelayedTaskMakesItReady()
        {
            var runs = 0;
            // The ten-minute delay makes sure the action could not run during the test by timing
            // out on its own.
            var dta = new DelayedTaskAggregator(TimeSpan.FromMinutes(10), () => runs++);
            dta.Execute();
            dta.Dispose();
            await dta.WhenIsReadyAsync().WaitAsync(TimeSpan.FromSeconds(10));
            Assert.Equal(0, runs);
        }

        /// <summary>
        /// Password hashing with a salt, and what verification does with unusable stored values.
        /// </summary>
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
            // With a fixed salt the hash can be repeated, so any difference between the two
            // earlier hashes comes from the salt.
            Assert.Equal(SimpleHash.ComputeHash("a", "SHA256", salt), SimpleHash.ComputeHash("a", "SHA256", salt));
            // Text that is not Base64 makes verification return false instead of throwing.
            Assert.False(SimpleHash.VerifyHash("a", "SHA512", "not base64!"));
            // Ten bytes is fewer than a SHA-512 digest's 64, and this well-formed value is also
            // refused.
            Assert.False(SimpleHash.VerifyHash("a", "SHA512", Convert.ToBase64String(new byte[10])));
        }

        /// <summary>
        /// The XAdES signature must cover the document and its signed properties, including the
        /// signing time.
        /// </summary>
        [Fact]
        public void XAdESSignatureCoversDocumentAndSignedProperties()
        {
            using var rsa = RSA.Create(2048);
            var request = new CertificateRequest("CN=Test Doctor", rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            // A self-signed certificate valid from a day before now to a day after, so it is valid
            // while the test runs.
            using var cert = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(1));

            var signed = Evdanex.AppStudio.Security.Signature.SignWithXAdES(cert, "<doc><item>1</item></doc>");

            bool Verify(string xml)
            {
                // Whitespace is kept because the digests cover the exact XML, and reformatting it
                // would break verification.
                var doc = new XmlDocument { PreserveWhitespace = true };
                doc.LoadXml(xml);
                var signedXml = new SignedXml(doc);
                signedXml.LoadXml((XmlElement)doc.GetElementsByTagName("Signature", SignedXml.XmlDsigNamespaceUrl)[0]);
                // The true argument checks only the signature and skips chain building, which a
                // self-signed certificate would fail.
                return signedXml.CheckSignature(cert, true);
            }

            Assert.True(Verify(signed));
            Assert.Contains("SignedProperties", signed);
            // The Base64 SHA-256 digest of the certificate's DER bytes must appear in the output,
            // tying the signature to this certificate.
            Assert.Contains(Convert.ToBase64String(SHA256.HashData(cert.RawData)), signed);
            // Changing the document content must break the signature.
            Assert.False(Verify(signed.Replace("<item>1</item>", "<item>2</item>")));
            // Changing a SigningTime value from 2 to 1 must also break it, which shows the signed
            // properties are covered. If no such text were present, Replace would change nothing
            // and this assertion would fail.
            Assert.False(Verify(signed.Replace("SigningTime>2", "SigningTime>1")));
        }

        /// <summary>
        /// SetRange turns the list into the target through item-level changes and reports what was
        /// removed and added.
        /// </summary>
        [Fact]
        public void SetRangeChangesOnlyWhatDiffersAndReportsRemovedItems()
        {
            var list = new ObservableCollection<string> { "a", "b", "c", "d", "b" };
            var actions = new System.Collections.Generic.List<NotifyCollectionChangedAction>();
            list.CollectionChanged += (s, e) => actions.Add(e.Action);

            // Going from {a,b,c,d,b} to {d,b,e} keeps d and one b, removes a, c and the second b,
            // and adds e.
            var result = list.SetRange(new[] { "d", "b", "e" });

            Assert.Equal(new[] { "d", "b", "e" }, list);
            Assert.Equal(new[] { "a", "b", "c" }, result.Removed.OrderBy(x => x));
            Assert.Equal(new[] { "e" }, result.Added);
            Assert.True(result.WasChange);
            // No Reset event, so bound views get individual changes.
            Assert.DoesNotContain(NotifyCollectionChangedAction.Reset, actions);

            // Setting the same content again reports no change.
            Assert.False(list.SetRange(new[] { "d", "b", "e" }).WasChange);
        }

        /// <summary>
        /// The observer first fills the target from the source and then mirrors each later change
        /// until it is disposed.
        /// </summary>
        [Fact]
        public void CollectionObserverFillsFollowsAndReportsTargetChanges()
        {
            var source = new ObservableCollection<int> { 1, 2 };
            var target = new ObservableCollection<int> { 9 };
            int targetChanges = 0;
            using (source.RegisterCollectionObserver(target, true, true, (s, e) => targetChanges++))
            {
                // The target's old content {9} is replaced by the source, and this first fill does
                // not count as a reported change.
                Assert.Equal(new[] { 1, 2 }, target);
                Assert.Equal(0, targetChanges);
                // Tracing the changes: {1,2} becomes {1,5,2}, then {5,2}, then {2,5}, and the
                // target must follow each step.
                source.Insert(1, 5);
                source.Remove(1);
                source.Move(0, 1);
                Assert.Equal(source, target);
                Assert.True(targetChanges >= 3);
            }
            // After disposal the target no longer follows the source.
            source.Add(7);
            Assert.DoesNotContain(7, target);
        }

        /// <summary>
        /// SortAsync sorts with an awaited comparison and keeps equal items in their first order.
        /// </summary>
        [Fact]
        public async Task SortAsyncOrdersWithAnAwaitedComparisonAndKeepsEqualItemsInOrder()
        {
            var items = new[] { "c1", "a1", "b1", "a2", "c2", "b2", "a3" }.ToList();
            await items.SortAsync(async (x, y) =>
            {
                // Yield forces each comparison to finish asynchronously, not synchronously.
                await Task.Yield();
                return x[0].CompareTo(y[0]);
            });
            // Only the first letter is compared, so a1, a2 and a3 count as equal and keep their
            // input order, which shows the sort is stable.
            Assert.Equal(new[] { "a1", "a2", "a3", "b1", "b2", "c1", "c2" }, items);
        }

        /// <summary>
        /// A weak wrapper passes on CanExecuteChanged, yet the command does not keep it alive.
        /// </summary>
        [Fact]
        public void WeakCommandForwardsCanExecuteChangedWithoutKeepingItsUsersAlive()
        {
            var command = new RaisingCommand();
            var weak = command.ToWeakCommand();
            int raised = 0;
            weak.CanExecuteChanged += (s, e) => raised++;
            command.Raise();
            Assert.Equal(1, raised);

            // The wrapper is created in a method that is not inlined, so no local in this method
            // keeps it reachable.
            var dropped = CreateAndDropWeakCommand(command);
            // Each of the two wrappers with a listener has put one handler on the command.
            Assert.Equal(2, command.SubscriberCount);
            // Collecting, waiting for finalizers and collecting again makes sure the dropped
            // wrapper is gone.
            GC.Collect();
            GC.WaitForPendingFinalizers();
            GC.Collect();
            // The wrapper was collected even though its handler is still on the command.
            Assert.False(dropped.IsAlive);

            // The next event finds the dropped wrapper gone and detaches its listener.
            command.Raise();
            Assert.Equal(2, raised);
            // The dead wrapper's handler is removed when the event is raised, and the live one
            // stays.
            Assert.Equal(1, command.SubscriberCount);
            // Keeps the first wrapper alive through the collections above, so its listener still
            // counts.
            GC.KeepAlive(weak);
        }

        /// <summary>
        /// NoInlining keeps the wrapper's only strong reference inside this method's frame.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static WeakReference CreateAndDropWeakCommand(System.Windows.Input.ICommand command)
        {
            var weak = command.ToWeakCommand();
            // Adding a listener makes the wrapper subscribe to the command.
            weak.CanExecuteChanged += (s, e) => { };
            return new WeakReference(weak);
        }

        /// <summary>
        /// A command whose event the test can raise, and whose handlers it can count.
        /// </summary>
        private sealed class RaisingCommand : System.Windows.Input.ICommand
        {
            public event EventHandler CanExecuteChanged;
            /// <summary>
            /// The length of the invocation list is the number of attached handlers, or 0 when
            /// there are none.
            /// </summary>
            public int SubscriberCount => CanExecuteChanged?.GetInvocationList().Length ?? 0;
            public void Raise() => CanExecuteChanged?.Invoke(this, EventArgs.Empty);
            public bool CanExecute(object parameter) => true;
            public void Execute(object parameter) { }
        }

        /// <summary>
        /// DataCryptor serialization round trips, with and without a password.
        /// </summary>
        [Fact]
        public async Task ProtocolMessageRoundTripsPlainAndEncrypted()
        {
            // The values cover edge cases: a space in the path, byte 255, a null hash, a length
            // above int.MaxValue, and non-ASCII text.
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

            // With a password the bytes differ from the plain form, and the same password reads
            // them back.
            var encrypted = await DataCryptor.SerializeAsync(ms, "secret");
            Assert.NotEqual(data, encrypted);
            Assert.Equal(ms.Metadata, (await DataCryptor.DeserializeAsync<MobileStream>(encrypted, "secret")).Metadata);

            // A null graph is a message of its own.
            Assert.Null(await DataCryptor.DeserializeAsync<object>(await DataCryptor.SerializeAsync(null)));
        }

        /// <summary>
        /// A whole application model with nested objects and properties survives serialization.
        /// </summary>
        [Fact]
        public async Task ApplicationModelRoundTripsWithNestedObjects()
        {
            // A four-part version and a date with seconds check that these values are not
            // truncated.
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

            // The serialization clone is a separate instance with the same number of objects.
            var clone = app.CloneUsingSerialization();
            Assert.NotSame(app, clone);
            Assert.Equal(app.Objects.Count, clone.Objects.Count);
        }

        /// <summary>
        /// The channel puts frames back together into one message for a reader that started waiting
        /// first.
        /// </summary>
        [Fact]
        public async Task ChannelHandsAMessageArrivingInFramesToTheWaitingReader()
        {
            var conn = new WebSocketConnection(true);
            var channel = conn.CreateChannel();
            var payload = await DataCryptor.SerializeAsync(new MobileStream { Path = "p", Length = 42 });

            // The reader waits before the first frame arrives.
            var receive = channel.ReceiveObjectAsync<MobileStream>(CancellationToken.None);
            // The pause lets the receive start waiting, and with no frames yet it must not
            // complete.
            await Task.Delay(20);
            Assert.False(receive.IsCompleted);

            // The announced size comes before the frames, and then the payload is sent in 7-byte
            // pieces, the last one possibly shorter.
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
            // Only half the payload arrives before the cancel, so the waiting reader must fail.
            channel.Signal(payload, payload.Length / 2, false);
            channel.SignalCancel();
            // Record captures the error. A hang would give a timeout exception, which the type
            // check rejects.
            var error = await Record.ExceptionAsync(() => second.WaitAsync(TimeSpan.FromSeconds(10)));
            Assert.IsType<System.IO.EndOfStreamException>(error);
        }

        /// <summary>
        /// A page query string carries a record as its id with a temporary flag, and a stored
        /// record also carries its key.
        /// </summary>
        [Fact]
        public async Task PageRecordTravelsAsIdWithTemporaryFlagOrStoredKey()
        {
            // The key is the LongInteger property Id, marked as the primary key.
            var customer = new MobileObject
            {
                Name = "Customer",
                Properties =
                {
                    new MobileObjectProperty { Name = "Id", Type = MobileObjectType.LongInteger, IsPrimaryKey = true },
                    new MobileObjectProperty { Name = "Name", Type = MobileObjectType.Text },
                },
            };
            var di = await customer.CreateDataItemAsync();
            await di["Id"].SetValueAsync(42L);

            // A record only in memory: its id, marked temporary, and no key.
            var qs = await QueryString.Create().SetDataItemAsync(di);
            Assert.Equal(di.Id, qs.GetItemId());
            Assert.True(qs.GetIsTemporary());
            Assert.Null(qs.GetKey());
            // The id was set under the default name only, so the "Dialog" name reads back as 0.
            Assert.Equal(0, qs.GetItemId("Dialog"));

            // A stored record also carries its key, which reads back as the same key.
            di.IsPersistent = true;
            // Parsing and printing the string again makes the checks run on the text form, not on
            // the live object.
            qs = QueryString.Create(qs.ToString());
            await qs.SetDataItemAsync(di);
            qs = QueryString.Create(qs.ToString());
            Assert.False(qs.GetIsTemporary());
            var key = qs.GetKey();
            Assert.Equal("Customer", key.ObjectName);
            // Key values come back as strings, so 42 reads as "42".
            Assert.Equal(new[] { "42" }, key.Values);
        }

        /// <summary>
        /// A MemoryStream that says it cannot seek, standing for a source that can only be read
        /// forward once.
        /// </summary>
        private sealed class ForwardOnlyStream : MemoryStream
        {
            public ForwardOnlyStream(byte[] data) : base(data) { }
            public override bool CanSeek => false;
        }
    }
}
