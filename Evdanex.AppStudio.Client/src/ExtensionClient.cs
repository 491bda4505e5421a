/*
 * Drives an external Windows helper application by launching a custom-scheme URI and exchanging
 * files with it through a private working folder under the app's storage path. Each public
 * operation goes through InvokeAsync. InvokeAsync waits until no earlier run holds the lock file,
 * launches the URI with the folder path and any arguments, and waits for the helper to create the
 * lock file. It then waits until that lock can be deleted and reads status.txt. Results come back
 * as files in the same folder: version.txt for GetVersionAsync and twain.image.* for
 * TwainScanAsync.
 */
using System;
using System.IO;
using System.Net;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Evdanex.AppStudio.IO;
using Evdanex.AppStudio.Model;
using Evdanex.AppStudio.Net;
using Evdanex.AppStudio.Runtime;
using Evdanex.AppStudio.Threading;
using Xamarin.Essentials;

namespace Evdanex.AppStudio.Client
{
    /// <summary>
    /// Klient dla Evdanex.AppStudio.Ext
    /// </summary>
    public class ExtensionClient
    {
        private readonly MobileHost _mh;
        /// <summary>
        /// Folder shared with the helper: its path is passed as the wd argument, and the helper
        /// writes its lock, status and result files here.
        /// </summary>
        private readonly string _workingFolder;
        /// <summary>
        /// InvokeAsync takes the appearance of this file as the sign that the helper started; while
        /// it exists and cannot be deleted, the helper counts as still running.
        /// </summary>
        private readonly string _lockFilePath;

        private const string scheme = "evdanex-app-studio-ext";
        /// <summary>
        /// Installer that is downloaded into the working folder when the helper cannot be launched
        /// or does not create the lock file in time.
        /// </summary>
        private const string ExtensionAddress = "https://downloads.example/ext/setup.exe";

        /// <summary>
        /// Tworzy nowy klient dla Evdanex.AppStudio.Ext
        /// </summary>
        public ExtensionClient(MobileHost mh)
        {
            _mh = mh;
            _workingFolder = Path.Combine(_mh.ApplicationService.StoragePath, "ext");

            if (!Directory.Exists(_workingFolder))
            {
                Directory.CreateDirectory(_workingFolder);
            }

            _lockFilePath = Path.Combine(_workingFolder, "ext.lock");
        }

        /// <summary>
        /// Reports busy only when the lock file exists and deleting it throws, which is read as
        /// another process still holding it; a lock that can be deleted is removed on the spot, so
        /// a false result also leaves no lock file behind.
        /// </summary>
        private bool GetIsBusy()
        {
            if (System.IO.File.Exists(_lockFilePath))
            {
                try
                {
                    System.IO.File.Delete(_lockFilePath);
                }
                catch
                {
                    return true;
                }
            }
            return false;
        }

        public async Task RequiredVersionAsync(string reqVersion)
        {
            var currVersion = await GetVersionAsync().ConfigureAwait(false);
            // Despite its name this holds the parsed required version, and new Version throws on a
            // malformed string; for example required 2.1 against current 2.0.5 throws with both
            // values in the message, while equal versions pass.
            var currVersionVal = new Version(reqVersion);
            if (currVersionVal > currVersion)
            {
                throw new Exception(_mh.Translator["!EvdanexAppStudioExt.NewVersionRequired{required,current}", reqVersion, currVersion]);
            }
        }

        public async Task<SmartFile> TwainScanAsync(string format)
        {
            // Begin is paired with End in the finally block, so the progress indicator closes even
            // when the helper fails or a conversion throws.
            var p = _mh.Progress;
            p.Begin();
            try
            {
                var data = new Dictionary<string, string>();
                // Only a PDF request passes the content type to the helper as ct; for image
                // formats the helper gets no extra arguments and any conversion happens here.
                if (format == "application/pdf")
                {
                    data["ct"] = format;
                }
                await InvokeAsync("//twain/scan/", p, data).ConfigureAwait(false);
                // The helper may leave one file per page; sorting by name fixes the page order
                // later passed to multi-page conversion.
                var res = Directory.GetFiles(_workingFolder, "twain.image.*").ToList();
                res.Sort();
                if (res.Count > 0)
                {
                    // The first extension registered for the requested format names the target
                    // file, twain.image plus that extension, which receives converted or combined
                    // output.
                    var ext = ContentTypeInfo.GetFileExtensionsFromContentTypes(format).First();
                    var imageResult = Path.Combine(_workingFolder, "twain.image" + ext);
                    // The display name uses local time to the minute in yyyyMMddHHmm form, so two
                    // scans in the same minute get the same name.
                    var fileName = string.Format("scan{0:yyyyMMddHHmm}", DateTime.Now);
                    string imageResultName;
                    if (format == "application/pdf")
                    {
                        // For PDF the helper's first output file is returned as is, keeping its
                        // own extension.
                        imageResult = res[0];
                        imageResultName = fileName + Path.GetExtension(imageResult);
                    }
                    else if (res.Count == 1)
                    {
                        var firstFile = res[0];
                        imageResultName = fileName + Path.GetExtension(firstFile);
                        var sfile = SmartFile.CreateFromPath(firstFile, imageResultName);
                        // The scanned file is returned untouched when its extension already maps
                        // to the requested type; for TIFF the content is also checked, so a .tif
                        // extension alone does not decide.
                        if (ContentTypeInfo.GetContentTypesFromFileExtension(Path.GetExtension(firstFile)).Contains(format))
                        {
                            var isValid = true;
                            if (format == "image/tiff")
                            {
                                using (var stream = File.OpenRead(firstFile))
                                {
                                    isValid = await _mh.ApplicationService.UserExperience.GetIsTiffAsync(stream).ConfigureAwait(false);
                                }
                            }
                            if (isValid)
                            {
                                return sfile;
                            }
                        }
                        // Otherwise the image is converted to the requested format; a null result
                        // means the converter could not handle the file and the scan is rejected.
                        var imageData = await _mh.ApplicationService.UserExperience.ConvertImageToBinaryAsync(sfile, format, 0, 0, 100).ConfigureAwait(false);
                        if (imageData == null)
                        {
                            throw new Exception("Not supported scan file: " + firstFile);
                        }
                        File.WriteAllBytes(imageResult, imageData);
                        // The name takes the target format's extension because the returned file
                        // is now the converted one.
                        imageResultName = fileName + ext;
                    }
                    else
                    {
                        // Several pages can be combined only for the listed formats; any other
                        // format throws before conversion starts.
                        imageResultName = fileName + (format switch
                        {
                            "image/tiff" => ".tif",
                            "application/pdf" => ".pdf",
                            _ => throw new Exception("Multi page not supported in '" + format + "'")
                        });
                        await _mh.ApplicationService.UserExperience.ConvertToMultiPageAsync(res, imageResult, format).ConfigureAwait(false);
                    }

                    return SmartFile.CreateFromPath(imageResult, imageResultName);
                }
                else
                {
                    // When the helper produced no twain.image file, null is returned instead of an
                    // error.
                    return null;
                }
            }
            finally
            {
                p.End();
            }
        }

        public async Task<Version> GetVersionAsync()
        {
            var p = _mh.Progress;
            p.Begin();
            try
            {
                await InvokeAsync("//version/", p).ConfigureAwait(false);
                // version.txt is written by the helper during the call; Version.Parse throws if it
                // holds no valid version.
                return Version.Parse(File.ReadAllText(Path.Combine(_workingFolder, "version.txt")));
            }
            finally
            {
                p.End();
            }
        }

        private async Task InvokeAsync(string path, IProgress p, Dictionary<string, string> data = null)
        {
            // The helper is used only on Windows, so other platforms fail before anything is
            // launched.
            if (_mh.Platform != MobilePlatform.Windows)
            {
                throw MobileException.CreateError(_mh.Translator["!EvdanexAppStudioExt.NotSupported"]);
            }
            // Waits until any earlier run's lock is gone, so that run's lock file is not taken as
            // this call's start signal.
            await ReadyAsync().ConfigureAwait(false);
            var doOperation = true;
            while (doOperation)
            {
                doOperation = false;
                p.Report(5);
                // Arguments travel in the URI query: wd carries the escaped working folder, and
                // each non-null entry of data is appended as an escaped pair, e.g.
                // ct=application%2Fpdf for a PDF scan.
                var dataStr = $"evdanex-app-studio-ext:{path}?wd={Uri.EscapeDataString(_workingFolder)}";
                if (data != null)
                {
                    foreach (var key in data.Keys)
                    {
                        var val = data[key];
                        if (val != null)
                        {
                            dataStr += $"&{key}=" + Uri.EscapeDataString(val);
                        }
                    }
                }
                var uri = new Uri(dataStr);
                var canOpen = false;
                // When nothing can open the scheme, the URI is not launched and the wait below
                // goes straight to the download offer.
                if (await Launcher.CanOpenAsync(uri).ConfigureAwait(false))
                {
                    canOpen = true;
                    await SmartDispatcher.RunAsync(() => Launcher.OpenAsync(uri)).ConfigureAwait(false);
                }
                p.Report(10);
                var counter = 0;
                // Waits for the helper to create the lock file; after a launch it polls every 100
                // ms and gives up after the 61st delay, about 6.1 seconds.
                while (!doOperation && !File.Exists(_lockFilePath))
                {
                    if (canOpen)
                    {
                        await Task.Delay(TimeSpan.FromMilliseconds(100)).ConfigureAwait(false);
                        counter++;
                        if (counter <= 60)
                        {
                            continue;
                        }
                    }
                    // Declining here, or cancelling the save dialog, leaves doOperation false and
                    // ends in the not-found error.
                    if (await _mh.Task.ConfirmAsync(_mh.Translator["!EvdanexAppStudioExt.ConfirmDownload"], _mh.Translator["!Menu.Download"]).ConfigureAwait(false))
                    {
                        p.Report(20);
                        // The installer is first downloaded into the working folder, replacing any
                        // earlier copy, then copied to a location the user picks, and the local
                        // copy is removed.
                        var downloadFile = Path.Combine(Path.GetDirectoryName(_lockFilePath), "setup.exe");
                        if (File.Exists(downloadFile))
                        {
                            File.Delete(downloadFile);
                        }
                        using (var wc = new WebClient())
                        {
                            await wc.DownloadFileTaskAsync(ExtensionAddress, downloadFile).ConfigureAwait(false);
                        }
                        p.Report(50);
                        var file = await _mh.ApplicationService.UserExperience.PickSaveFileAsync("setup.exe").ConfigureAwait(false);
                        if (file != null) {
                            using (var str = file.OpenStreamForCreate())
                            {
                                using (var fRead = File.OpenRead(downloadFile))
                                {
                                    await fRead.CopyToAsync(str).ConfigureAwait(false);
                                }
                            }
                            if (File.Exists(downloadFile))
                            {
                                File.Delete(downloadFile);
                            }
                            await _mh.Task.ShowMessageAsync(_mh.Translator["!EvdanexAppStudioExt.RetryAfterInstall"]).ConfigureAwait(false);
                            // Setting doOperation ends the wait and makes the outer loop build and
                            // launch the URI again after the user has installed the helper.
                            doOperation = true;
                        }
                    }
                    if (!doOperation)
                    {
                        throw MobileException.CreateError(_mh.Translator["!EvdanexAppStudioExt.NotFound"]);
                    }
                }
            }

            p.Report(15);
            // The lock file now exists; this waits until it can be deleted, which marks the end of
            // the helper's run.
            await ReadyAsync().ConfigureAwait(false);

            var statusFile = Path.Combine(_workingFolder, "status.txt");
            // A missing status.txt is reported with the translated Terminated message; any text
            // other than exactly OK, including OK followed by a newline, is thrown as the error
            // message.
            var status = File.Exists(statusFile) ? File.ReadAllText(statusFile) : _mh.Translator["!EvdanexAppStudioExt.Terminated"];
            if (status != "OK")
            {
                throw MobileException.CreateError(status);
            }

            p.Report(20);
        }

        /// <summary>
        /// Polls every 100 ms until GetIsBusy returns false, with no time limit.
        /// </summary>
        private async Task ReadyAsync()
        {
            while (GetIsBusy())
            {
                await Task.Delay(TimeSpan.FromMilliseconds(100)).ConfigureAwait(false);
            }
        }
    }
}
