/*
 * Sets up NLog to write into a logs folder under the configured storage root, and offers clearing
 * and zipping of that folder. Initialize must run first because it sets StorageLogsDirectory,
 * which ClearLogs and GetLogs use. Loggers named Data and Print each get their own rolling file,
 * while other loggers go to messages.log at Info or above.
 */
using Evdanex.AppStudio.Extensions.DependencyInjection;
using NLog;
using NLog.Config;
using NLog.Layouts;
using NLog.Targets;
using NLog.Targets.Wrappers;
using System.IO;
using System.IO.Compression;

namespace Evdanex.AppStudio.Client
{
    public static class SmartLogger
    {
        public static string StorageLogsDirectory { get; private set; }

        public static void Initialize()
        {
            // The storage root comes from the IConfiguration service, and the logs folder is
            // created when missing.
            StorageLogsDirectory = Path.Combine(ServiceProvider.Instance.GetServices<Evdanex.AppStudio.Extensions.IConfiguration>().StorageRootDirectory, "logs");
            if (!Directory.Exists(StorageLogsDirectory))
            {
                Directory.CreateDirectory(StorageLogsDirectory);
            }

            var config = new LoggingConfiguration();
            // Each file target rolls over above 3145728 bytes, that is 3 MiB, into numbered
            // archives and keeps at most 3 of them.
            var logTarget = new FileTarget("allfile")
            {
                FileName = Path.Combine(StorageLogsDirectory, "messages.log"),
                ArchiveFileName = Path.Combine(StorageLogsDirectory, "messages.{#}.log"),
                MaxArchiveFiles = 3,
                ArchiveAboveSize = 3145728,
                Layout = new SimpleLayout("${longdate}|${uppercase:${level}}|${logger}|${message}${onexception:${newline}${exception:format=Properties}}"),
            };
            var asyncTarget = new AsyncTargetWrapper("allfileasync", logTarget);
            config.AddTarget(asyncTarget);

            var printLogTarget = new FileTarget("printfile")
            {
                FileName = Path.Combine(StorageLogsDirectory, "print.log"),
                ArchiveFileName = Path.Combine(StorageLogsDirectory, "print.{#}.log"),
                MaxArchiveFiles = 3,
                ArchiveAboveSize = 3145728,
            };
            var asyncPrintTarget = new AsyncTargetWrapper("printfileasync", printLogTarget);
            config.AddTarget(asyncPrintTarget);

            var printDataLogTarget = new FileTarget("datafile")
            {
                FileName = Path.Combine(StorageLogsDirectory, "data.log"),
                ArchiveFileName = Path.Combine(StorageLogsDirectory, "data.{#}.log"),
                MaxArchiveFiles = 3,
                ArchiveAboveSize = 3145728,
            };
            var asyncDataTarget = new AsyncTargetWrapper("printdataasync", printDataLogTarget);
            config.AddTarget(asyncDataTarget);

            // Rule order matters: final on the Data and Print rules keeps those loggers, at every
            // level, out of messages.log, and other loggers below Info are dropped.
            config.AddRule(LogLevel.Trace, LogLevel.Fatal, printDataLogTarget, loggerNamePattern: "Data", final: true);
            config.AddRule(LogLevel.Trace, LogLevel.Fatal, printLogTarget, loggerNamePattern: "Print", final: true);
            config.AddRule(LogLevel.Info, LogLevel.Fatal, logTarget);

            LogManager.Configuration = config;
            NLogExtensions.ConfigureExceptionFormat();
        }

        public static void ClearLogs()
        {
            // Deletes everything in the folder, including a previous logs.zip; any file whose
            // deletion throws is skipped silently.
            foreach (var file in Directory.GetFiles(StorageLogsDirectory, "*.*"))
            {
                try
                {
                    File.Delete(file);
                }
                catch
                {
                }
            }
        }

        public static string GetLogs()
        {
            try
            {
                var result = Path.Combine(StorageLogsDirectory, "logs.zip");
                // File.OpenWrite does not truncate an existing file, so the old archive is deleted
                // first to avoid leftover bytes.
                if (File.Exists(result))
                {
                    File.Delete(result);
                }
                using (var fileStream = File.OpenWrite(result))
                {
                    // The archive is disposed at the end of the enclosing block, before the file
                    // stream, so the zip directory is written while the stream is still open.
                    using var archive = new ZipArchive(fileStream, ZipArchiveMode.Create);
                    // Only *.log files are packed, so logs.zip is never added to itself.
                    foreach (var file in Directory.GetFiles(StorageLogsDirectory, "*.log"))
                    {
                        archive.CreateEntryFromFile(file, Path.GetFileName(file));
                    }
                }
                return result;
            }
            catch
            {
                // Any failure, including a log folder that was never initialized, yields null
                // rather than an exception.
                return null;
            }
        }
    }
}
