using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Text;
using Xunit;

namespace Evdanex.AppStudio.Tests
{
    /// <summary>
    /// The start as the README gives it: the headless device (stubs/HeadlessDevice) creates
    /// ObriNo.Droid.MainActivity as Android would, in a process of its own, so the program's
    /// process-wide state (Xamarin.Forms' platform, the services Startup registers, the settings
    /// store) stays out of the other tests. The studio build (no forced application) is started
    /// with no controller to reach and nothing installed, and driven by typed input.
    /// </summary>
    public sealed class StartTests : IDisposable
    {
        private const string ScreenEnd = "================================================";

        private readonly string _storage = Path.Combine(Path.GetTempPath(), "evdanex-start-" + Guid.NewGuid().ToString("N"));
        private readonly BlockingCollection<string> _lines = new BlockingCollection<string>();
        private readonly Process _device;

        public StartTests()
        {
            var psi = new ProcessStartInfo("dotnet")
            {
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                UseShellExecute = false,
            };
            psi.ArgumentList.Add(DevicePath());
            psi.ArgumentList.Add("--storage");
            psi.ArgumentList.Add(_storage);
            psi.Environment["EVDANEX_FORCED_APPLICATION_ID"] = "";
            psi.Environment["EVDANEX_CONTROLLER_ADDRESS"] = $"http://127.0.0.1:{ServicesTests.GetFreePort()}/";
            _device = Process.Start(psi);
            _device.OutputDataReceived += (_, e) =>
            {
                if (e.Data == null)
                    _lines.CompleteAdding();
                else
                    _lines.Add(e.Data);
            };
            _device.BeginOutputReadLine();
        }

        /// <summary>The device's build output: the same configuration and framework folder as this test's.</summary>
        private static string DevicePath()
        {
            var bin = new DirectoryInfo(AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar));
            var repo = bin;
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
                Assert.True(_lines.TryTake(out var line, TimeSpan.FromSeconds(60)), "the device printed no screen:\n" + sb);
                sb.AppendLine(line);
                if (line == ScreenEnd)
                    return sb.ToString();
            }
        }

        private string Send(string input)
        {
            _device.StandardInput.WriteLine(input);
            return ReadScreen();
        }

        /// <summary>The screens printed until one shows the text (the screen is asked for again meanwhile).</summary>
        private string WaitFor(string text)
        {
            var all = ReadScreen();
            for (var i = 0; i < 20 && !all.Contains(text); i++)
                all += Send("");
            return all;
        }

        [Fact]
        public void TheStartPageShowsTheProgramAndHandsOnToTheLogOnWhenNothingIsInstalled()
        {
            var shown = WaitFor("# LogonPage");

            var start = shown.IndexOf("# StartPage", StringComparison.Ordinal);
            Assert.True(start >= 0, shown);
            var startPage = shown.Substring(start, shown.IndexOf("# LogonPage", StringComparison.Ordinal) - start);
            Assert.Contains("DDM9000v2018", startPage); // the application's name, from the platform's settings
            Assert.Contains("[Design application]", startPage); // the studio build
            Assert.Contains("No applications installed locally", startPage);
        }

        [Fact]
        public void TheMenuOpensSettingsAndAboutAndThreeCtrlF12OpenTheDeveloperTools()
        {
            WaitFor("# LogonPage");

            Assert.Contains("[Settings]", Send("tap System.Trigram"));
            var settings = Send("tap Settings");
            Assert.Contains("# SettingsPage", settings);
            Assert.Contains("[Language and appearance]", settings);
            var about = Send("tap About");
            Assert.Contains("# SettingsAboutPage", about);
            Assert.Contains("Product: DDM9000v2018", about);
            Assert.Contains("Version: 2019.0.278.0", about);
            Assert.Contains("# SettingsPage", Send("back"));

            Send("key ctrl+f12");
            Assert.DoesNotContain("[Reload page]", Send("key ctrl+f12"));
            Assert.Contains("[Reload page]", Send("key ctrl+f12"));
        }

        public void Dispose()
        {
            try
            {
                _device.StandardInput.WriteLine("quit");
                if (!_device.WaitForExit(10000))
                    _device.Kill(true);
            }
            finally
            {
                _device.Dispose();
                try { Directory.Delete(_storage, true); } catch (IOException) { }
            }
        }
    }
}
