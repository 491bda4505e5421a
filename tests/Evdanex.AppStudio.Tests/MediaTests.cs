/*
 * Exercises media playback, WAVE parsing and the interactive image editor against the headless
 * phone. The playback test writes a one-second 8 kHz PCM file and plays it through a Media
 * workflow. It then reads back what the audio track records into a directory and compares each
 * recorded float sample with its source sample. After that it stops, waits for the recording to
 * stop growing, and plays again to check that Stop rewinds. Two further tests feed hand-built RIFF
 * bytes to players and to a WaveMediaSource subclass, one of them holding a stream mid-read so
 * that two loads overlap. The last test drives an ImageEditor workflow to its confirm button.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Evdanex.AppStudio.Client.Pages.Common;
using Evdanex.AppStudio.Client.Views;
using Evdanex.AppStudio.Extensions;
using Evdanex.AppStudio.Extensions.DependencyInjection;
using Evdanex.AppStudio.IO;
using Evdanex.AppStudio.Platform.Extensions;
using Evdanex.AppStudio.Runtime;
using SkiaSharp;
using Xamarin.Forms.Platform.Android;
using Xunit;

namespace Evdanex.AppStudio.Tests
{
    [Collection("ApplicationServices")] // one phone and one storage configuration: these tests take turns
    public class MediaTests
    {
        [Fact]
        public async Task AWorkflowPlaysAShortWaveFileWithNoFiltersAndGoesOn()
        {
            // A unique folder per run holds both the source file and the recordings; the finally
            // block deletes it with everything under it.
            var dir = Path.Combine(Path.GetTempPath(), "evdanex-media-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            try
            {
                // One second of a 16-bit mono saw at 8 kHz: the player buffers many seconds, so
                // the file loops many times before the first sound.
                var samples = Enumerable.Range(0, 8000).Select(i => (short)(i * 4 - 16000)).ToArray();
                var wav = Path.Combine(dir, "saw.wav");
                using (var w = new BinaryWriter(File.Create(wav)))
                {
                    // The RIFF chunk size is 36 plus the data bytes: "WAVE" (4), the fmt chunk
                    // with its header (8 + 16) and the data header (8). For 8000 samples that is
                    // 36 + 16000 = 16036.
                    w.Write("RIFF".ToCharArray()); w.Write(36 + samples.Length * 2); w.Write("WAVEfmt ".ToCharArray());
                    // The fmt body follows the WAVE format: a 16-byte chunk, format 1 (PCM), one
                    // channel, 8000 samples per second, 16000 bytes per second (8000 × 2), 2-byte
                    // frames and 16 bits per sample.
                    w.Write(16); w.Write((short)1); w.Write((short)1); w.Write(8000); w.Write(16000); w.Write((short)2); w.Write((short)16);
                    // The data chunk length is in bytes, two per 16-bit sample.
                    w.Write("data".ToCharArray()); w.Write(samples.Length * 2);
                    foreach (var s in samples)
                        w.Write(s);
                }
                var recordings = Path.Combine(dir, "played");
                // Points at a folder that does not exist yet; PlayedAsync tolerates its absence
                // until the track creates it. The finally block clears it again so later tests
                // record nothing.
                Android.Media.AudioTrack.RecordingDirectory = recordings;
                var sp = ServiceProvider.Instance;
                // Registers the platform manager only when the provider returns null for
                // MediaManager, so an existing registration stays as it is.
                if (sp.GetServices<MediaManager>(false) == null)
                    sp.AddSingleton<MediaManager, PlatformMediaManager>();

                // The fresh name keys the player, so Stop and the second Play below address the
                // same player as this Play.
                var name = Guid.NewGuid().ToString("N");
                // A Media Play followed by an Expression: getting "went on" back shows that Play
                // returned while the sound keeps going. The 60-second WaitAsync turns a hang into
                // a failure.
                var result = await new MobileHost().ExecuteWorkflowAsync(@"{""Type"":""Sequence"",""Activities"":[
                    {""Type"":""Media"",""Action"":""Play"",""Name"":""" + name + @""",""Source"":{""Type"":""Expression"",""Content"":""f""}},
                    {""Type"":""Expression"",""Content"":""'went on'""}]}",
                    new Dictionary<string, object> { ["f"] = SmartFile.CreateFromPath(wav) }).WaitAsync(TimeSpan.FromSeconds(60));
                Assert.Equal("went on", result);

                // The device plays in real time: a second and a half is the file and its loop, unfiltered.
                async Task<byte[]> PlayedAsync(int length)
                {
                    byte[] played = null;
                    // Polls every 100 ms for up to 600 rounds (about 60 s), until the recording
                    // holds at least length bytes.
                    for (var wait = 0; wait < 600 && (played == null || played.Length < length); wait++)
                    {
                        await Task.Delay(100);
                        // Only the first file in the folder is read, so the test relies on a
                        // single recording per run, which the second Play also writes into.
                        var file = Directory.Exists(recordings) ? Directory.GetFiles(recordings).FirstOrDefault() : null;
                        // FileShare.ReadWrite lets the file be opened while the track still holds
                        // it for writing; the buffer is sized to the length seen at open time.
                        if (file != null)
                            using (var f = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                            {
                                played = new byte[f.Length];
                                f.ReadExactly(played);
                            }
                    }
                    // Null if no recording appeared within the wait, which the assertion message
                    // below reports as an empty length.
                    return played;
                }
                // The recording is read as a 44-byte header followed by one 4-byte float per
                // sample. 12000 samples at 8 kHz are 1.5 s: the file once, then half of its loop.
                var played = await PlayedAsync(44 + 12000 * 4);
                await new MobileHost().ExecuteWorkflowAsync(@"{""Type"":""Media"",""Action"":""Stop"",""Name"":""" + name + @"""}");
                Assert.True(played?.Length >= 44 + 12000 * 4, "played " + played?.Length + " bytes");
                // i % 8000 wraps into the loop: recorded sample 8500 must equal source sample 500.
                for (var i = 0; i < 12000; i++)
                    Assert.Equal(MediaPlayer.Pcm16ToFloat(samples[i % 8000]), BitConverter.ToSingle(played, 44 + i * 4));

                // Stop rewinds: once the track's last write has landed, Play plays the file from its start again.
                var stopped = 0;
                // stopped trails played by one second, so the loop ends once two reads a second
                // apart have the same length, meaning nothing more has landed.
                while (stopped != played.Length)
                {
                    stopped = played.Length;
                    await Task.Delay(1000);
                    // With length 0, PlayedAsync returns after its first successful read.
                    played = await PlayedAsync(0);
                }
                // This Play gives no Source, so the player plays the file it already loaded.
                await new MobileHost().ExecuteWorkflowAsync(@"{""Type"":""Media"",""Action"":""Play"",""Name"":""" + name + @"""}").WaitAsync(TimeSpan.FromSeconds(60));
                // The second Play appends to the same recording, so its output begins at byte
                // offset stopped, which already includes the header.
                played = await PlayedAsync(stopped + 8000 * 4);
                await new MobileHost().ExecuteWorkflowAsync(@"{""Type"":""Media"",""Action"":""Stop"",""Name"":""" + name + @"""}");
                Assert.True(played.Length >= stopped + 8000 * 4, "played " + played.Length + " bytes after " + stopped);
                // samples[i] is compared without wrapping, which checks that playback restarted at
                // the first sample rather than where Stop left off.
                for (var i = 0; i < 8000; i++)
                    Assert.Equal(MediaPlayer.Pcm16ToFloat(samples[i]), BitConverter.ToSingle(played, stopped + i * 4));
            }
            finally
            {
                Android.Media.AudioTrack.RecordingDirectory = null;
                Directory.Delete(dir, true);
            }
        }

        /// <summary>Content from memory that hands out its first bytes, then more only once let go.</summary>
        private sealed class HeldStream : MemoryStream
        {
            /// <summary>
            /// Set once a read past the start of the stream begins, telling the test that the
            /// loader is now blocked.
            /// </summary>
            public readonly System.Threading.ManualResetEventSlim Held = new System.Threading.ManualResetEventSlim();
            /// <summary>
            /// Releases the blocked read; each wait for it gives up after 30 s.
            /// </summary>
            public readonly System.Threading.ManualResetEventSlim LetGo = new System.Threading.ManualResetEventSlim();
            public HeldStream(byte[] data) : base(data) { }
            /// <summary>
            /// The read at position 0 passes straight through; every later read signals Held and
            /// then blocks on LetGo. Each read returns at most 1000 bytes, so a loader needs
            /// several reads and is caught after its first.
            /// </summary>
            public override int Read(byte[] buffer, int offset, int count)
            {
                if (Position > 0)
                {
                    Held.Set();
                    LetGo.Wait(TimeSpan.FromSeconds(30));
                }
                return base.Read(buffer, offset, Math.Min(count, 1000));
            }
        }

        /// <summary>
        /// Uses the same layout as the file in the first test, with the rate and the sample count
        /// chosen by the caller; the byte rate is rate × 2 for mono 16-bit audio. For example,
        /// Wave(16000, 4000) is a quarter second with an 8000-byte data chunk.
        /// </summary>
        private static byte[] Wave(int rate, int count)
        {
            var mem = new MemoryStream();
            using (var w = new BinaryWriter(mem))
            {
                w.Write("RIFF".ToCharArray()); w.Write(36 + count * 2); w.Write("WAVEfmt ".ToCharArray());
                w.Write(16); w.Write((short)1); w.Write((short)1); w.Write(rate); w.Write(rate * 2); w.Write((short)2); w.Write((short)16);
                w.Write("data".ToCharArray()); w.Write(count * 2);
                for (var i = 0; i < count; i++)
                    w.Write((short)(i * 4 - 16000));
            }
            // MemoryStream.ToArray still returns the bytes after the writer has closed the stream.
            return mem.ToArray();
        }

        [Fact]
        public async Task TwoPlayersLoadingSoundsFromMemoryEachPlayTheirOwn()
        {
            // The first sound is still being copied out of memory when the second one loads.
            var manager = new PlatformMediaManager();
            // 8000 samples at 8000 Hz make one second, which the Duration assertion checks.
            var first = new HeldStream(Wave(8000, 8000));
            var firstPlayer = manager.GetPlayer(Guid.NewGuid().ToString("N"));
            // Task.Run lets the load block inside HeldStream.Read without blocking this test.
            var firstLoad = Task.Run(() => firstPlayer.LoadAsync(SmartFile.CreateFromStream(first, "first.wav")));
            // Waits until the first load has taken its first 1000-byte chunk and is blocked on the
            // next one.
            Assert.True(first.Held.Wait(TimeSpan.FromSeconds(30)));

            var secondPlayer = manager.GetPlayer(Guid.NewGuid().ToString("N"));
            // The second player loads completely while the first is still stuck mid-copy.
            await secondPlayer.LoadAsync(new SmartFile(Wave(16000, 4000), "second.wav")).WaitAsync(TimeSpan.FromSeconds(30));
            // Releases the first load; the sample rates asserted below then show which file each
            // player kept.
            first.LetGo.Set();
            await firstLoad.WaitAsync(TimeSpan.FromSeconds(30));

            Assert.Equal(16000, secondPlayer.MediaInfo.SampleRate);
            Assert.Equal(8000, firstPlayer.MediaInfo.SampleRate);
            Assert.Equal(TimeSpan.FromSeconds(1), firstPlayer.MediaInfo.Duration);
        }

        private sealed class WaveSamples : Runtime.Media.WaveMediaSource
        {
            public WaveSamples(byte[] data) : base(data) { }
            /// <summary>
            /// Exposes the protected FillBufferAsync so the test can pull decoded samples.
            /// </summary>
            public Task ReadAsync(float[] buffer) => FillBufferAsync(buffer);
        }

        [Fact]
        public async Task AWaveFileWithALongerFormatChunkAndAListChunkLoadsFromItsDataChunk()
        {
            // As many recorders write it: an 18-byte fmt chunk and a LIST chunk before the data.
            var samples = Enumerable.Range(0, 100).Select(i => (short)(i * 300 - 15000)).ToArray();
            var mem = new MemoryStream();
            using (var w = new BinaryWriter(mem))
            {
                // The RIFF size is 4 ("WAVE") + 26 (fmt header 8 + 18-byte body) + 20 (LIST header
                // 8 + 12-byte body) + 8 (data header) + the data. Here that is 58 + 200 = 258.
                w.Write("RIFF".ToCharArray()); w.Write(4 + 26 + 20 + 8 + samples.Length * 2); w.Write("WAVEfmt ".ToCharArray());
                // The two extra bytes of the 18-byte fmt body are an extension size of zero.
                w.Write(18); w.Write((short)1); w.Write((short)1); w.Write(8000); w.Write(16000); w.Write((short)2); w.Write((short)16); w.Write((short)0);
                // The 12-byte LIST body holds the "INFO" list type and one "ISFT" subchunk of
                // length 0.
                w.Write("LIST".ToCharArray()); w.Write(12); w.Write("INFOISFT".ToCharArray()); w.Write(0);
                w.Write("data".ToCharArray()); w.Write(samples.Length * 2);
                foreach (var s in samples)
                    w.Write(s);
            }
            var source = new WaveSamples(mem.ToArray());
            // The count is 100 only if the parser sized the data chunk and not one of the chunks
            // before it.
            Assert.Equal(samples.Length, source.DurationInSamples);
            var read = new float[samples.Length];
            await source.ReadAsync(read);
            // Every sample must come through, in order, converted by Pcm16ToFloat.
            Assert.Equal(samples.Select(MediaPlayer.Pcm16ToFloat), read);
        }

        [Fact]
        public async Task AnImageEditorClosesOnConfirmAndHandsOnItsPicture()
        {
            // Starts the headless phone so that PageState.Current has a service whose MobileHost
            // can run the workflow.
            await ClientViewsTests.Phone.StartAsync();
            byte[] png;
            // A 64×48 bitmap filled with one colour, encoded as PNG at quality 100.
            using (var bmp = new SKBitmap(64, 48))
            {
                bmp.Erase(SKColors.Teal);
                using (var data = bmp.Encode(SKEncodedImageFormat.Png, 100))
                    png = data.ToArray();
            }
            var mh = await HeadlessPlatform.InvokeAsync(() => PageState.Current.Service.MobileHost);
            // Not awaited here: the workflow stays pending until the editor closes.
            var workflow = mh.ExecuteWorkflowAsync(
                @"{""Type"":""ImageEditor"",""Source"":""img"",""IsInteractive"":{""Type"":""Expression"",""Content"":""true""}}",
                new Dictionary<string, object> { ["img"] = new SmartFile(png, "picture.png") });

            // Finds the confirm button on whichever page is shown; it returns null once the editor
            // has gone.
            MobileButton Confirm() => ClientViewsTests.Descendants(HeadlessPlatform.FindShownPage()).OfType<MobileButton>()
                .FirstOrDefault(b => b.SystemImage == SystemImage.confirm);
            var confirm = await ClientViewsTests.Phone.WaitForAsync(Confirm);
            await HeadlessPlatform.InvokeAsync(() => confirm.Command.Execute(null));

            // No edits are made, so confirming must hand back exactly the PNG bytes that went in.
            var edited = Assert.IsType<SmartFile>(await workflow.WaitAsync(TimeSpan.FromSeconds(30)));
            Assert.Equal(png, edited.Data);
            // The editor's page must also leave, not just the workflow finish.
            await ClientViewsTests.Phone.WaitForAsync(() => Confirm() == null ? "closed" : null);
        }
    }
}
