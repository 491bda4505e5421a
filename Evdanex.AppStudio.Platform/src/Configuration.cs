/*
 * Supplies Android settings: storage and asset locations, a persistent device id, a device display
 * name, key state and pixel scaling. The constructor sets the directories first, because both the
 * device-id file and options.dat sit under StorageRootDirectory. Options are parsed by
 * QueryString.Create on first access and written back in full by SetOption.
 */
using System.IO;
using Evdanex.AppStudio.Model;
using Evdanex.AppStudio.Net;
using Xamarin.Forms;
using Environment = System.Environment;

namespace Evdanex.AppStudio.Platform.Extensions
{
    class Configuration : AppStudio.Extensions.IConfiguration
    {
        private QueryString _options;
        private bool _isControlKeyDown;
        /// <summary>
        /// Static and internal, so any code in this assembly can change it. Every instance reports
        /// it through RawPixelsPerViewPixel on each read, and it stays 1 if never set.
        /// </summary>
        internal static double DefaultRawPixelsPerViewPixel { get; set; } = 1;

        public string DeviceId { get; }

        public string DeviceName { get; }

        private string OptionsFileName => Path.Combine(StorageRootDirectory, "options.dat");

        public QueryString Options
        {
            get
            {
                // Cached after the first load. Later reads never touch the file, so changes made
                // to options.dat outside this object are not seen.
                if (_options != null)
                {
                    return _options;
                }
                string optionsFileName = OptionsFileName;
                string optionsString = null;
                // A missing file passes null to QueryString.Create.
                if (File.Exists(optionsFileName))
                {
                    optionsString = File.ReadAllText(OptionsFileName);
                }
                _options = QueryString.Create(optionsString);
                return _options;
            }
        }

        /// <summary>
        /// Each call rewrites the whole options file, so setting n options costs n full writes.
        /// </summary>
        public void SetOption(string name, string value)
        {
            Options[name] = value;
            SaveOptions();
        }

        private void SaveOptions()
        {
            File.WriteAllText(OptionsFileName, Options.ToString());
        }

        public string StorageRootDirectory { get; }

        public string StorageDocumentsDirectory { get; }

        public string ResourceDirectory { get; }

        public double RawPixelsPerViewPixel => DefaultRawPixelsPerViewPixel;

        public bool IsControlKeyDown
        {
            get => _isControlKeyDown;
            set => _isControlKeyDown = value;
        }

        /// <summary>
        /// Always false here. Only Control key state is tracked, and only through its setter.
        /// </summary>
        public bool IsShiftKeyDown => false;

        public MobilePlatform Platform => MobilePlatform.Android;

        public Configuration()
        {
            string docsFolder = null;
            string dataFolder = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            docsFolder = Environment.GetFolderPath(Environment.SpecialFolder.Personal);

            // Android's file URL form for files packaged as app assets.
            ResourceDirectory = "file:///android_asset/";
            StorageRootDirectory = dataFolder;
            StorageDocumentsDirectory = docsFolder;

            string deviceIdFile = Path.Combine(StorageRootDirectory, "DeviceId.bin");

            // A missing file and an empty file both lead to a freshly generated id, which is then
            // written back.
            string deviceId = File.Exists(deviceIdFile) ? File.ReadAllText(deviceIdFile) : null;

            if (string.IsNullOrEmpty(deviceId))
            {
                // The "N" format writes the GUID as 32 hex digits without hyphens, so the id is
                // "G" plus 32 characters, 33 in total.
                deviceId = $"G{System.Guid.NewGuid():N}";
                File.WriteAllText(deviceIdFile, deviceId);
            }
            else
            {
                // Trimming lets a stored id that is followed by whitespace or a newline keep its
                // exact value.
                deviceId = deviceId.Trim();
            }

            DeviceId = deviceId;

            try
            {
                var context = Android.App.Application.Context;

                // The inner catch lets the global device_name lookup still run if reading the
                // Secure setting throws. The outer catch covers failures to get the context or to
                // read the global setting.
                try
                {
                    DeviceName = Android.Provider.Settings.Secure.GetString(context.ContentResolver, "bluetooth_name");
                }
                catch
                {

                }

                if (string.IsNullOrEmpty(DeviceName))
                {
                    DeviceName = Android.Provider.Settings.Global.GetString(context.ContentResolver, "device_name");
                }
            }
            catch
            {

            }

            // Final fallback when both Android settings are empty or could not be read.
            if (string.IsNullOrEmpty(DeviceName))
            {
                DeviceName = System.Environment.MachineName;
            }
        }
    }
}
