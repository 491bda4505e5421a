using System;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using BitMiracle.LibTiff.Classic;
using Evdanex.AppStudio.Platform.Extensions;
using PdfSharp.Pdf.IO;
using SkiaSharp;
using Xunit;

namespace Evdanex.AppStudio.Tests
{
    /// <summary>
    /// DisableParallelization keeps the tests in this collection from running at the same time as
    /// any other tests, because they change the process's environment.
    /// </summary>
    [CollectionDefinition(nameof(StorageRootCollection), DisableParallelization = true)]
    public class StorageRootCollection
    {
    }

    public class DataProtectionTests
    {
        [Fact]
        public void ProtectsAndUnprotectsAString()
        {
            var dp = new DataProtection();
            var plain = Encoding.UTF8.GetBytes("hasło użytkownika");

            var secret = dp.Protect(plain);
            // The protected bytes must differ from the plain bytes and must read back to the same
            // text.
            Assert.NotEqual(plain, secret);
            Assert.Equal("hasło użytkownika", Encoding.UTF8.GetString(dp.Unprotect(secret)));

            // The entropy is part of the key: the same text protected with it reads back only
            // with it, and differs from the text protected without it.
            var entropy = new byte[] { 1, 2, 3, 4, 5, 6, 7, 8 };
            var secretWithEntropy = dp.Protect(plain, entropy);
            Assert.NotEqual(secret, secretWithEntropy);
            Assert.Equal(plain, dp.Unprotect(secretWithEntropy, entropy));
        }
    }

    [Collection(nameof(StorageRootCollection))]
    public class ConfigurationTests : IDisposable
    {
        // On Linux the storage root (LocalApplicationData) is taken from XDG_DATA_HOME.
        private readonly string _root = Path.Combine(Path.GetTempPath(), "evdanex-config-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// The previous value is saved so that Dispose can put it back, even when it was unset
        /// (null).
        /// </summary>
        private readonly string _oldDataHome = Environment.GetEnvironmentVariable("XDG_DATA_HOME");

        public ConfigurationTests()
        {
            Directory.CreateDirectory(_root);
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", _root);
        }

        public void Dispose()
        {
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", _oldDataHome);
            // The fake device settings are static dictionaries, so they are cleared here to keep
            // one test's names from reaching the next.
            Android.Provider.Settings.Secure.Values.Clear();
            Android.Provider.Settings.Global.Values.Clear();
            Directory.Delete(_root, true);
        }

        [Fact]
        public void KeepsAnOptionAndTheDeviceIdAcrossInstances()
        {
            var first = new Configuration();
            // The constructor has already pointed XDG_DATA_HOME at the temporary folder, so the
            // storage root is that folder.
            Assert.Equal(_root, first.StorageRootDirectory);
            Assert.Null(first.Options["Theme"]);
            first.SetOption("Theme", "Dark mode");

            // A second instance reads what the first one stored under the same root, which
            // includes the device id.
            var second = new Configuration();
            Assert.Equal("Dark mode", second.Options["Theme"]);
            Assert.Equal(first.DeviceId, second.DeviceId);
            Assert.StartsWith("G", second.DeviceId);
        }

        [Fact]
        public void NamesTheDeviceByItsBluetoothNameThenItsDeviceNameThenTheMachine()
        {
            // DeviceName is checked in order of priority. With neither setting present it is the
            // machine name, device_name replaces that, and bluetooth_name overrides both.
            Assert.Equal(Environment.MachineName, new Configuration().DeviceName);
            Android.Provider.Settings.Global.Values["device_name"] = "Pixel";
            Assert.Equal("Pixel", new Configuration().DeviceName);
            Android.Provider.Settings.Secure.Values["bluetooth_name"] = "Anna's phone";
            Assert.Equal("Anna's phone", new Configuration().DeviceName);
        }
    }

    public class MultiPageTests : IDisposable
    {
        private readonly string _dir = Path.Combine(Path.GetTempPath(), "evdanex-pages-" + Guid.NewGuid().ToString("N"));

        public MultiPageTests()
        {
            Directory.CreateDirectory(_dir);
        }

        public void Dispose()
        {
            Directory.Delete(_dir, true);
        }

        /// <summary>
        /// Writes a single-colour image of the given size in the given format (quality 90 for lossy
        /// formats) and returns its path.
        /// </summary>
        private string Scan(string name, int width, int height, SKColor color, SKEncodedImageFormat format)
        {
            var path = Path.Combine(_dir, name);
            using (var bmp = new SKBitmap(width, height))
            {
                bmp.Erase(color);
                using (var data = bmp.Encode(format, 90))
                    File.WriteAllBytes(path, data.ToArray());
            }
            return path;
        }

        [Fact]
        public async Task JoinsScansIntoATiffAndAPdfWithAPagePerImage()
        {
            // One landscape image and one portrait image, so each page's orientation shows which
            // image it came from.
            var scans = new[]
            {
                Scan("1.png", 40, 30, SKColors.Red, SKEncodedImageFormat.Png),
                Scan("2.jpg", 20, 50, SKColors.Blue, SKEncodedImageFormat.Jpeg),
            };
            var ux = new UserExperience();

            var tif = Path.Combine(_dir, "out.tif");
            await ux.ConvertToMultiPageAsync(scans, tif, "image/tiff");
            using (var tiff = Tiff.Open(tif, "r"))
            {
                // There is one TIFF directory per image. The first is 40 pixels wide, so its
                // raster is 40 × 30, and its first pixel is red: R is 255 and B is 0.
                Assert.Equal(2, tiff.NumberOfDirectories());
                Assert.Equal(40, tiff.GetField(TiffTag.IMAGEWIDTH)[0].ToInt());
                var raster = new int[40 * 30];
                Assert.True(tiff.ReadRGBAImage(40, 30, raster));
                Assert.Equal(255, Tiff.GetR(raster[0]));
                Assert.Equal(0, Tiff.GetB(raster[0]));
                // ReadDirectory moves on to the second page, which is the 20 × 50 blue scan.
                Assert.True(tiff.ReadDirectory());
                Assert.Equal(50, tiff.GetField(TiffTag.IMAGELENGTH)[0].ToInt());
            }

            var pdf = Path.Combine(_dir, "out.pdf");
            await ux.ConvertToMultiPageAsync(scans, pdf, "application/pdf");
            using (var doc = PdfReader.Open(pdf, PdfDocumentOpenMode.Import))
            {
                Assert.Equal(2, doc.PageCount);
                // The first page is wider than it is tall, like the 40 × 30 scan, and the second
                // is taller, like the 20 × 50 scan.
                Assert.True(doc.Pages[0].Width.Point > doc.Pages[0].Height.Point);
                Assert.True(doc.Pages[1].Width.Point < doc.Pages[1].Height.Point);
            }
        }

        [Fact]
        public async Task RefusesAnotherFormatOrAFileThatIsNoImage()
        {
            var ux = new UserExperience();
            var scan = Scan("1.png", 10, 10, SKColors.White, SKEncodedImageFormat.Png);
            // A target type other than TIFF or PDF is refused, with a message that names the type.
            var ex = await Assert.ThrowsAsync<Exception>(() => ux.ConvertToMultiPageAsync(new[] { scan }, Path.Combine(_dir, "out.bmp"), "image/bmp"));
            Assert.Contains("image/bmp", ex.Message);

            var text = Path.Combine(_dir, "notes.txt");
            File.WriteAllText(text, "not an image");
            // The text file is second in the list, after a valid scan, and the conversion still
            // fails and leaves no output file.
            await Assert.ThrowsAsync<Exception>(() => ux.ConvertToMultiPageAsync(new[] { scan, text }, Path.Combine(_dir, "out.tif"), "image/tiff"));
            Assert.False(File.Exists(Path.Combine(_dir, "out.tif")));
        }
    }

    public class MediaPlaybackTests
    {
        [Fact]
        public async Task PlaysAWaveFileToTheAudioDevice()
        {
            var dir = Path.Combine(Path.GetTempPath(), "evdanex-audio-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            try
            {
                // A minute of a 16-bit mono saw wave at 8 kHz (the player buffers many seconds
                // before it starts).
                var samples = new short[8000 * 60];
                for (var i = 0; i < samples.Length; i++)
                    samples[i] = (short)((i % 4000) * 8 - 16000);
                var wav = Path.Combine(dir, "ramp.wav");
                using (var w = new BinaryWriter(File.Create(wav)))
                {
                    // The header is a standard 44-byte PCM wave header. The RIFF size is 36 plus
                    // the data bytes, the format chunk is 16 bytes, and it describes format 1
                    // (PCM), one channel, 8000 Hz, 16000 bytes per second (8000 × 2), 2-byte
                    // blocks and 16 bits. The data chunk holds samples.Length × 2 bytes.
                    w.Write(Encoding.ASCII.GetBytes("RIFF"));
                    w.Write(36 + samples.Length * 2);
                    w.Write(Encoding.ASCII.GetBytes("WAVEfmt "));
                    w.Write(16);
                    w.Write((short)1);
                    w.Write((short)1);
                    w.Write(8000);
                    w.Write(16000);
                    w.Write((short)2);
                    w.Write((short)16);
                    w.Write(Encoding.ASCII.GetBytes("data"));
                    w.Write(samples.Length * 2);
                    foreach (var x in samples)
                        w.Write(x);
                }
                var recordings = Path.Combine(dir, "played");
                // The fake audio device writes what it plays into files in this folder. The test
                // reads them back and resets the setting in finally.
                Android.Media.AudioTrack.RecordingDirectory = recordings;

                var player = new PlatformMediaManager().GetPlayer("test");
                await player.LoadAsync(IO.SmartFile.CreateFromPath(wav));
                Assert.Equal(8000, player.MediaInfo.SampleRate);
                Assert.Equal(1, player.MediaInfo.ChannelCount);
                player.ConfigureFilters(new Runtime.Media.IMediaFilter[0]);
                // Loading queues a reset of the player's buffers; it must run before playing
                // starts, or it waits on the decoder while the decoder waits on it.
                await Task.Delay(500);
                player.Play();
                // The device plays in real time once the player has buffered enough.
                byte[] played = null;
                // The loop polls every 100 ms, up to 300 times (about 30 seconds), until the
                // recording holds a 44-byte header and 4000 four-byte samples, which is half a
                // second of audio.
                for (var wait = 0; wait < 300; wait++)
                {
                    await Task.Delay(100);
                    var files = Directory.Exists(recordings) ? Directory.GetFiles(recordings) : new string[0];
                    if (files.Length == 0)
                        continue;
                    // ReadWrite sharing lets the test read the file while the device is still
                    // writing to it.
                    using (var f = new FileStream(files[0], FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                    {
                        played = new byte[f.Length];
                        f.ReadExactly(played);
                    }
                    if (played.Length >= 44 + 4000 * 4)
                        break;
                }
                player.Stop();
                // Each played sample is a 4-byte float after the 44-byte header, so the sample
                // count is (length − 44) / 4, and 0 if nothing was recorded.
                var count = played == null ? 0 : (played.Length - 44) / 4;
                Assert.True(count >= 4000, "played " + count + " samples");
                // The first 4000 played samples must equal the source samples after conversion to
                // floats, so no sample is dropped or reordered.
                for (var i = 0; i < 4000; i++)
                    Assert.Equal(Extensions.MediaPlayer.Pcm16ToFloat(samples[i]), BitConverter.ToSingle(played, 44 + i * 4));
            }
            finally
            {
                Android.Media.AudioTrack.RecordingDirectory = null;
                Directory.Delete(dir, true);
            }
        }
    }

    public class AuthServiceTests
    {
        [Fact]
        public async Task ASignInThatDoesNotSucceedGivesNoTokenAndAnUnknownProviderThrows()
        {
            var auth = new AuthService();
            // For both a known provider and OAuth1 with its three endpoints, a sign-in that does
            // not succeed gives null rather than an exception.
            Assert.Null(await auth.GetAccessTokenAsync(new Runtime.Model.AuthData { Provider = "google", ClientId = "id", ClientSecret = "secret" }));
            Assert.Null(await auth.GetAccessTokenAsync(new Runtime.Model.AuthData
            {
                Provider = "OAuth1",
                ClientId = "id",
                ClientSecret = "secret",
                RequestTokenUrl = "https://provider.example/request",
                AuthorizeUrl = "https://provider.example/authorize",
                AccessTokenUrl = "https://provider.example/access",
            }));
            // An unknown provider throws MobileException with a message that names the provider.
            var ex = await Assert.ThrowsAsync<Runtime.MobileException>(() => auth.GetAccessTokenAsync(new Runtime.Model.AuthData { Provider = "carrier-pigeon" }));
            Assert.Contains("carrier-pigeon", ex.Message);
        }
    }

    public class UserExperienceTests
    {
        [Fact]
        public void GivesTheSystemIconOfTheColourModeFromTheClientsAssets()
        {
            _ = typeof(Client.App).Assembly; // the icons are the client's, loaded before the platform's services in the program
            var ux = new UserExperience();
            // CurrentColorMode is static, so its value is saved here and restored in finally.
            var mode = Runtime.MobileHost.CurrentColorMode;
            try
            {
                Runtime.MobileHost.CurrentColorMode = Model.ThemeColorMode.Light;
                var light = ux.GetSystemImage(Evdanex.AppStudio.Extensions.SystemImage.Error);
                Runtime.MobileHost.CurrentColorMode = Model.ThemeColorMode.Dark;
                var dark = ux.GetSystemImage(Evdanex.AppStudio.Extensions.SystemImage.Error);

                // The light mode gets the white icon and the dark mode the black one.
                Assert.EndsWith("UX.error_white_24dp.png", light.Source);
                Assert.EndsWith("UX.error_black_24dp.png", dark.Source);
                Assert.Equal("System.Error", dark.Name);
                Assert.NotEmpty(light.Data); // read from the client's embedded icon
                Assert.Null(ux.GetSystemImage(Evdanex.AppStudio.Extensions.SystemImage.Home)); // no icon of its own
            }
            finally
            {
                Runtime.MobileHost.CurrentColorMode = mode;
            }
        }
    }

    /// <summary>
    /// The program's views on the headless phone's UI thread: what they build after a delay is
    /// built there too, as Xamarin.Forms' layout (its one list of layouts to resolve) needs.
    /// </summary>
    public class UiThreadTests
    {
        [Fact]
        public async Task ADynamicViewBuildsItsContentOnTheUiThread()
        {
            TemporaryStorageConfiguration.EnsureRegistered();
            Xamarin.Forms.Forms.Init(new Android.App.Activity(), null);
            var sp = Evdanex.AppStudio.Extensions.DependencyInjection.ServiceProvider.Instance;
            // The service provider is process-wide, so a dispatcher is registered and
            // SmartDispatcher initialised only if no earlier test has done so.
            if (sp.GetServices<Evdanex.AppStudio.Extensions.IDispatcher>(false) == null)
            {
                sp.AddSingleton<Evdanex.AppStudio.Extensions.IDispatcher>(new Dispatcher());
                Evdanex.AppStudio.Threading.SmartDispatcher.Initialize();
            }
            var person = new Evdanex.AppStudio.Model.MobileObject { Name = "Person" };
            person.Properties.Add(new Evdanex.AppStudio.Model.MobileObjectProperty { Name = "Code", Type = Evdanex.AppStudio.Model.MobileObjectType.Text, IsPrimaryKey = true });
            var app = new Evdanex.AppStudio.Model.MobileApplication { Id = Guid.NewGuid(), Name = "People", Objects = { person } };
            new Evdanex.AppStudio.Model.Database.Metadata(app, null);
            var service = new Evdanex.AppStudio.Runtime.ApplicationService { Application = app, HasLocalCache = false };
            var di = await person.CreateDataItemAsync(service.MobileHost);

            // The view is given its record on the UI thread, as a page gives it; it builds its content 5 ms later.
            var builtOnUiThread = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            // TrySetResult keeps only the first change of Content, and
            // RunContinuationsAsynchronously stops the waiting test from continuing inline on the
            // UI thread.
            await Xamarin.Forms.Platform.Android.HeadlessPlatform.InvokeAsync(() =>
            {
                var view = new Evdanex.AppStudio.Client.Views.DynamicView { ViewType = Evdanex.AppStudio.Model.MobileObjectViewType.View };
                view.PropertyChanged += (_, e) =>
                {
                    if (e.PropertyName == nameof(Xamarin.Forms.ContentView.Content))
                        builtOnUiThread.TrySetResult(Xamarin.Forms.Platform.Android.HeadlessPlatform.IsUiThread);
                };
                view.DataItem = di;
            });

            // WaitAsync limits the wait to 10 seconds, so a view that never builds its content
            // fails the test instead of hanging it.
            Assert.True(await builtOnUiThread.Task.WaitAsync(TimeSpan.FromSeconds(10)));
        }
    }
}
