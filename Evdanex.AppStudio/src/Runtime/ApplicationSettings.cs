/*
 * Holds the settings of one application entry and turns them into other forms. ToDataItemAsync
 * copies five of the values into a new data item built from the host's "Application" object.
 * StoragePath gives the entry's own storage folder, keyed by LocalId. FillDescription fills
 * Language, DescriptionHeader and DescriptionDetails from a translator.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Evdanex.AppStudio.Model;

namespace Evdanex.AppStudio.Runtime {
    public class ApplicationSettings {
        const string DefaultDirectoryForApplications = "Apps";

        public int LocalId { get; set; }
        public Uri ControllerAddress { get; set; }
        public Guid Id { get; set; }
        public string UserName { get; set; }
        public string Name { get; set; }
        public string PersistentParameters { get; set; }
        public bool IsOnline { get; set; } = true;
        public string Credentials { get; set; }
        public string Type { get; set; }
        public bool AllowOnline { get; set; }
        public bool AllowOffline { get; set; }
        public string DescriptionHeader { get; set; }
        public string DescriptionDetails { get; set; }
        public string Language { get; set; }
        public string Settings { get; set; }

        /// <summary>
        /// Only ControllerAddress, Id, UserName and the two description texts are copied.
        /// ControllerAddress must be set, because ToString is called on it. Each value is awaited
        /// in turn before the item is returned.
        /// </summary>
        public async Task<DataItem> ToDataItemAsync () {
            var host = ApplicationService.Browser.MobileHost;
            var di = await host.Application.GetObject("Application").CreateDataItemAsync(false, host).ConfigureAwait(false);
            di.IsFilled = true;

            await di["ControllerAddress"].SetValueAsync (ControllerAddress.ToString());
            await di["Id"].SetValueAsync (Id);
            await di["UserName"].SetValueAsync (UserName);
            await di["DescriptionHeader"].SetValueAsync (DescriptionHeader);
            await di["DescriptionDetails"].SetValueAsync (DescriptionDetails);
            return di;
        }

        public string StoragePath => GetStoragePath (LocalId);

        /// <summary>
        /// Builds the path as storage root, then "Apps", then the id, so LocalId 7 gives
        /// &lt;root&gt;/Apps/7. Two entries with the same LocalId share one folder.
        /// </summary>
        internal static string GetStoragePath(int localId) {
            return Path.Combine (MobileHost.Configuration.StorageRootDirectory, DefaultDirectoryForApplications, localId.ToString());
        }

        /// <summary>
        /// Call this before ToDataItemAsync if the copied description should be current, since that
        /// method reads DescriptionHeader and DescriptionDetails as they stand.
        /// </summary>
        public void FillDescription(Translator tr, MobileApplication application) {
            Language = tr.Language;
            DescriptionHeader = tr[application.tidDisplayName];
            StringBuilder sb = new StringBuilder();
            // A null UserName shows as "*", so the user line is always present in the details.
            sb.Append(tr["!LogOn.UserName"]).Append(": ").Append(UserName ?? "*");
            if (application.tidDescription != null) {
                sb.AppendLine();
                sb.Append(tr[application.tidDescription]);
            }
            // Trim removes leading and trailing whitespace. When there is no description, the
            // result is just the user line.
            var s = sb.ToString().Trim();
            DescriptionDetails = s;
        }
    }
}
