/*
 * Runs the headless device as a separate dotnet process and drives it as a user would: text
 * commands go to its standard input, and its standard output is read back one screen at a time,
 * each screen ending at a fixed separator line. Start launches the process on a storage folder
 * with environment variables, and an output handler queues every printed line for ReadScreen. Send
 * writes one command and returns the next screen, while SendUntil and WaitFor repeat empty input,
 * which asks for the screen again, until a text shows or a retry bound runs out. Tests needing an
 * application start the controller server in this process and pass its address to Start. Restarts
 * within one test reuse the same storage folder, so stored settings and installed applications
 * carry over, and Dispose deletes it.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Evdanex.AppStudio.ControllerServer;
using Xunit;

namespace Evdanex.AppStudio.Tests
{
    /// <summary>
    /// The start as the README gives it: the headless device (stubs/HeadlessDevice) creates
    /// ObriNo.Droid.MainActivity as Android would, in a process of its own, so the program's
    /// process-wide state (Xamarin.Forms' platform, the services Startup registers, the settings
    /// store) stays out of the other tests. The studio build (no forced application) is started
    /// with no controller to reach and nothing installed, and driven by typed input; Orders is
    /// installed from the controller stand-in, run in this process.
    /// </summary>
    public sealed class StartTests : IDisposable
    {
        /// <summary>
        /// The line that closes every screen; ReadScreen returns as soon as it reads a line exactly
        /// equal to this.
        /// </summary>
        private const string ScreenEnd = "================================================";

        /// <summary>
        /// A new folder per test instance (xUnit creates one per test), so tests never see each
        /// other's storage.
        /// </summary>
        private readonly string _storage = Path.Combine(Path.GetTempPath(), "evdanex-start-" + Guid.NewGuid().ToString("N"));
        private BlockingCollection<string> _lines;
        private Process _device;

        /// <summary>Starts the device on the storage folder: the studio build with no controller to reach, else the forced application of the controller.</summary>
        private void Start(string controller = null, string applicationId = "")
        {
            // A fresh collection per start: the previous one was completed when the previous
            // process ended its output, and adding to a completed collection throws.
            _lines = new BlockingCollection<string>();
            // The handler captures this local rather than the field, so lines or the end of output
            // from a previous process go to that process's collection, not to a later Start's.
            var lines = _lines;
            var psi = new ProcessStartInfo("dotnet")
            {
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                UseShellExecute = false,
            };
            psi.ArgumentList.Add(DevicePath());
            psi.ArgumentList.Add("--storage");
            psi.ArgumentList.Add(_storage);
            // An empty id is the studio build with no forced application.
            psi.Environment["EVDANEX_FORCED_APPLICATION_ID"] = applicationId;
            // With no controller given, the address points at a local port from
            // ServicesTests.GetFreePort where no controller is started.
            psi.Environment["EVDANEX_CONTROLLER_ADDRESS"] = controller ?? $"http://127.0.0.1:{ServicesTests.GetFreePort()}/";
            _device = Process.Start(psi);
            _device.OutputDataReceived += (_, e) =>
            {
                // Null data marks the end of the output stream; completing the collection makes a
                // waiting TryTake return false at once instead of after its timeout.
                if (e.Data == null)
                    lines.CompleteAdding();
                else
                    lines.Add(e.Data);
            };
            // Reading begins only after the handler is attached, so no printed line is lost.
            _device.BeginOutputReadLine();
        }

        /// <summary>The device's build output: the same configuration and framework folder as this test's.</summary>
        private static string DevicePath()
        {
            // The trimmed path makes Name and Parent.Name the framework and configuration folders,
            // e.g. bin/Release/<framework>/ gives <framework> and Release, which the device's path
            // repeats below.
            var bin = new DirectoryInfo(AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar));
            var repo = bin;
            // Walks up to the folder holding the solution file; if there is none, Parent ends up
            // null and the loop throws.
            while (!File.Exists(Path.Combine(repo.FullName, "Evdanex.AppStudio.sln")))
                repo = repo.Parent;
            return Path.Combine(repo.FullName, "stubs", "HeadlessDevice", "bin", bin.Parent.Name, bin.Name, "HeadlessDevice.dll");
        }

        /// <summary>What the device printed up to the end of its next screen.</summary>
        private string ReadScreen()
        {
            var sb = new StringBuilder();
            while (true)
            {
                // Each line gets up to 60 seconds; a timeout, or an ended and empty output, fails
                // the test with the part of the screen read so far.
                Assert.True(_lines.TryTake(out var line, TimeSpan.FromSeconds(60)), "the device printed no screen:\n" + sb);
                sb.AppendLine(line);
                if (line == ScreenEnd)
                    return sb.ToString();
            }
        }

        /// <summary>
        /// Returns the next unread screen, so a screen still queued from earlier comes back before
        /// the one this input causes.
        /// </summary>
        private string Send(string input)
        {
            _device.StandardInput.WriteLine(input);
            return ReadScreen();
        }

        /// <summary>The last screen of what was printed.</summary>
        private static string Last(string shown) => shown.Substring(shown.LastIndexOf("==== screen ====", StringComparison.Ordinal));

        /// <summary>What the input printed and the screens after it, until the last shows the text.</summary>
        private string SendUntil(string input, string text)
        {
            var all = Send(input);
            // Only the last screen is checked, so an earlier screen showing the text does not end
            // the loop; after at most 30 empty inputs the text is returned either way and the
            // caller asserts.
            for (var i = 0; i < 30 && !Last(all).Contains(text); i++)
                all += Send("");
            return all;
        }

        /// <summary>The screens printed until one shows the text (the screen is asked for again meanwhile).</summary>
        private string WaitFor(string text)
        {
            var all = ReadScreen();
            // Unlike SendUntil, this searches everything collected, not just the last screen, with
            // at most 20 empty inputs.
            for (var i = 0; i < 20 && !all.Contains(text); i++)
                all += Send("");
            return all;
        }

        [Fact]
        public void TheStartPageShowsTheProgramAndHandsOnToTheLogOnWhenNothingIsInstalled()
        {
            Start();
            var shown = WaitFor("# LogonPage");

            var start = shown.IndexOf("# StartPage", StringComparison.Ordinal);
            Assert.True(start >= 0, shown);
            // The start page's part runs from its heading up to the log-on page's heading, so the
            // checks below see no text of the log-on page.
            var startPage = shown.Substring(start, shown.IndexOf("# LogonPage", StringComparison.Ordinal) - start);
            Assert.Contains("DDM9000v2018", startPage); // the application's name, from the platform's settings
            Assert.Contains("[Design application]", startPage); // the studio build
            Assert.Contains("No applications installed locally", startPage);

            // App Center is started before the log is set up; its record reaches the log.
            var log = Path.Combine(_storage, "logs", "messages.log");
            // The device writes the log while it runs, so it is polled up to 60 times, 500 ms
            // apart, for about 30 seconds.
            for (var i = 0; i < 60 && !ReadShared(log).Contains("AppCenter.Start: services Analytics, Crashes"); i++)
                System.Threading.Thread.Sleep(500);
            Assert.Contains("AppCenter.Start: services Analytics, Crashes", ReadShared(log));
        }

        private static string ReadShared(string path)
        {
            if (!File.Exists(path))
                return "";
            // FileShare.ReadWrite lets the file open while the device still has it open for
            // writing; a missing file reads as empty so the poll keeps waiting.
            using (var reader = new StreamReader(new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
                return reader.ReadToEnd();
        }

        [Fact]
        public void TheMenuOpensSettingsAndAboutAndThreeCtrlF12OpenTheDeveloperTools()
        {
            Start();
            WaitFor("# LogonPage");

            // Tapping the menu item opens the side menu, which offers Settings.
            Assert.Contains("[Settings]", Send("tap System.Trigram"));
            var settings = Send("tap Settings");
            Assert.Contains("# SettingsPage", settings);
            Assert.Contains("[Language and appearance]", settings);
            var about = Send("tap About");
            Assert.Contains("# SettingsAboutPage", about);
            Assert.Contains("Product: DDM9000v2018", about);
            Assert.Contains("Version: 2019.0.278.0", about);
            Assert.Contains("# SettingsPage", Send("back"));

            // Only the third ctrl+f12 in a row shows the developer tools: after the second they
            // are still absent, after the third they are shown.
            Send("key ctrl+f12");
            Assert.DoesNotContain("[Reload page]", Send("key ctrl+f12"));
            Assert.Contains("[Reload page]", Send("key ctrl+f12"));
        }

        [Fact]
        public void TheColourModeIsPickedAndKeptAfterARestart()
        {
            Start();
            WaitFor("# LogonPage");
            Send("tap System.Trigram");
            Send("tap Settings");
            Assert.Contains("<Color mode: System>", Last(SendUntil("tap Language and appearance", "<Color mode:")));

            var listed = Send("tap Color mode");
            Assert.Contains("-- picker: Color mode --", listed);
            Assert.Contains("[Dark]", listed);
            Assert.Contains("<Color mode: Dark>", Last(SendUntil("tap Dark", "<Color mode: Dark>")));

            // Quit and Start on the same storage folder, so the mode shown after the restart is
            // the one the device stored.
            Quit();
            Start();
            WaitFor("# LogonPage");
            Send("tap System.Trigram");
            Send("tap Settings");
            Assert.Contains("<Color mode: Dark>", Last(SendUntil("tap Language and appearance", "<Color mode:")));
        }

        [Fact]
        public async Task TheMenuOpensSettingsFromTheLogOnPageOfAnApplicationFromTheController()
        {
            // Port 0 lets the system choose a free port; the address actually bound is read from
            // server.Urls.
            var server = await Program.CreateAsync(new[] { "--urls", "http://127.0.0.1:0" }, Program.DefaultDefinitionFolder);
            await server.StartAsync();
            try
            {
                // Forcing the shipped application's id makes the device open that application,
                // whose log-on page shows the password field.
                Start(server.Urls.First() + "/", ShippedDefinition.ApplicationId.ToString());
                WaitFor("<Password: >");
                Send("tap System.Trigram");
                Assert.Contains("# SettingsPage", Last(SendUntil("tap Settings", "# SettingsPage")));
            }
            finally
            {
                await server.StopAsync();
                await server.DisposeAsync();
            }
        }

        [Fact]
        public async Task AnInstalledApplicationsTileOpensItAndDeletingItIsConfirmedAndItsTileGoes()
        {
            var server = await Program.CreateAsync(new[] { "--urls", "http://127.0.0.1:0" }, Program.DefaultDefinitionFolder);
            await server.StartAsync();
            try
            {
                var controller = server.Urls.First() + "/";
                Start(controller, ShippedDefinition.ApplicationId.ToString());
                WaitFor("<Password: >");
                Send("type User name = demo");
                // The first start logs on and installs the application; after the restart it opens
                // straight at its Customer screen with no log-on.
                SendUntil("type Password = demo", "[Customer]");
                Quit();
                Start(controller, ShippedDefinition.ApplicationId.ToString());
                WaitFor("[Customer]");

                // Menu, Settings, Applications, then Installed applications, until the
                // application's tile with its user name shows.
                void OpenStartPage()
                {
                    Send("tap System.Trigram");
                    Send("tap Settings");
                    Send("tap Applications");
                    Assert.Contains("[Orders User name: demo]", Last(SendUntil("tap Installed applications", "[Orders User name: demo]")));
                }
                OpenStartPage();
                Assert.Contains("[Customer]", Last(SendUntil("tap User name: demo", "[Customer]")));

                OpenStartPage();
                Assert.Contains("Delete?", Last(SendUntil("tap Delete", "Delete?")));
                var shown = Send("tap Delete"); // the dialog's, not the tile's
                // Empty input until the tile is gone from the last screen, at most 30 times.
                for (var i = 0; i < 30 && Last(shown).Contains("[Orders User name: demo]"); i++)
                    shown = Send("");
                Assert.DoesNotContain("[Orders User name: demo]", Last(shown));

                Quit();
                Start(controller, ShippedDefinition.ApplicationId.ToString());
                // With the application deleted, the restart has nothing installed and lands on the
                // log-on page again.
                Assert.Contains("<Password: >", WaitFor("<Password: >")); // nothing installed: the log-on page
            }
            finally
            {
                await server.StopAsync();
                await server.DisposeAsync();
            }
        }

        [Fact]
        public async Task ATextSavedInTheTranslationEditorShowsAtOnceAndAnotherDevicesDownloadReadsIt()
        {
            var server = await Program.CreateAsync(new[] { "--urls", "http://127.0.0.1:0" }, Program.DefaultDefinitionFolder);
            await server.StartAsync();
            try
            {
                var controller = server.Urls.First() + "/";
                void LogOnToTheStudio()
                {
                    Start(controller);
                    WaitFor("<Password: >");
                    Send("type User name = demo");
                    SendUntil("type Password = demo", "[Translation]");
                }
                void OpenTranslationTab()
                {
                    // Three ctrl+f12 in a row open the developer tools, as the menu test above
                    // checks.
                    for (var i = 0; i < 3; i++)
                        Send("key ctrl+f12");
                    Send("tap Translation");
                }
                LogOnToTheStudio();
                OpenTranslationTab();
                Send("tap Find TranslationId");
                Send("type TranslationId = !Menu.Settings");
                Assert.Contains("<en: Settings>", Last(SendUntil("tap Find", "<en:")));
                Send("type en = Preferences");
                var saved = Send("tap Save");
                // The Save button stays on screen while saving, so screens are asked for until it
                // goes, at most 30.
                for (var i = 0; i < 30 && Last(saved).Contains("[Save]"); i++)
                    saved = Send("");
                Send("back");
                Send("tap System.Trigram");
                Assert.Contains("Preferences", Last(SendUntil("tap Settings", "# SettingsPage")));

                // Another device, with nothing of the first kept, reads the text from the stand-in.
                Quit();
                // The device's storage is deleted while the controller keeps running, so the
                // second device starts with only what the controller holds.
                Directory.Delete(_storage, true);
                LogOnToTheStudio();
                Send("tap System.Trigram");
                var shown = Last(SendUntil("tap Settings", "# SettingsPage"));
                Assert.DoesNotContain("Preferences", shown);
                // Up to 10 rounds of downloading the translation and reloading the page, since the
                // new text may not be served at once.
                for (var i = 0; i < 10 && !shown.Contains("Preferences"); i++)
                {
                    OpenTranslationTab();
                    Send("tap Download whole development translation");
                    shown = Last(SendUntil("tap Reload page", "# SettingsPage"));
                }
                Assert.Contains("Preferences", shown);
            }
            finally
            {
                await server.StopAsync();
                await server.DisposeAsync();
            }
        }

        private void Quit()
        {
            try
            {
                _device.StandardInput.WriteLine("quit");
                // Waits 10 seconds for the device to leave on "quit", then kills it and its child
                // processes.
                if (!_device.WaitForExit(10000))
                    _device.Kill(true);
            }
            finally
            {
                // The process object is disposed even if writing "quit" or waiting throws.
                _device.Dispose();
            }
        }

        public void Dispose()
        {
            try
            {
                // Only a device that was started is stopped; a test that never called Start leaves
                // _device null.
                if (_device != null)
                    Quit();
            }
            finally
            {
                // A locked or already missing folder throws an IOException (missing is
                // DirectoryNotFoundException, a subclass), which is ignored.
                try { Directory.Delete(_storage, true); } catch (IOException) { }
            }
        }
    }
}
