using System;
using System.IO;
using System.Text;
using Evdanex.AppStudio.Platform.Extensions;
using Xunit;

namespace Evdanex.AppStudio.Tests
{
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
    public class ConfigurationTests
    {
        [Fact]
        public void KeepsAnOptionAndTheDeviceIdAcrossInstances()
        {
            // On Linux the storage root (LocalApplicationData) is taken from XDG_DATA_HOME.
            var root = Path.Combine(Path.GetTempPath(), "evdanex-config-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(root);
            var old = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", root);
            try
            {
                var first = new Configuration();
                Assert.Equal(root, first.StorageRootDirectory);
                Assert.Null(first.Options["Theme"]);
                first.SetOption("Theme", "Dark mode");

                var second = new Configuration();
                Assert.Equal("Dark mode", second.Options["Theme"]);
                Assert.Equal(first.DeviceId, second.DeviceId);
                Assert.StartsWith("G", second.DeviceId);
            }
            finally
            {
                Environment.SetEnvironmentVariable("XDG_DATA_HOME", old);
                Directory.Delete(root, true);
            }
        }
    }
}
