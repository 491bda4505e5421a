using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Threading;
using System.Threading.Tasks;

using Evdanex.AppStudio.Runtime;
using Evdanex.AppStudio.Security;

namespace Evdanex.AppStudio.Model
{
	/// <summary>
	/// The root of a designed application: objects, actions, users, roles, images, localization,
	/// log-on configuration and data sources. The server sends it and the designer saves it through
	/// the binary serializer, so every designed member is a [DataMember] with a lazy collection.
	/// </summary>
	[DataContract]
	[DebuggerDisplay("MobileApplication: {Name}")]
	public partial class MobileApplication
	{
		/// <summary>
		/// The model version this build reads and writes; UpgradeModelVersion lifts older
		/// definitions to it.
		/// </summary>
		public const int CurrentModelVersion = 1;

		public MobileApplication()
		{
		}

		/// <summary>
		/// With isNew the definition starts at the current model version with an empty data source,
		/// ready for the generator to fill in.
		/// </summary>
		public MobileApplication(bool isNew)
		{
			if (isNew)
			{
				ModelVersion = CurrentModelVersion;
				DataSource = new DataSource();
				ModifiedDate = DateTime.UtcNow;
			}
		}

		#region // Id, Name, Version
		[DataMember]
		public Guid Id { get; set; }

		[DataMember]
		public string Name { get; set; }

		[DataMember]
		public string tidDisplayName { get; set; }

		[DataMember]
		public string tidDescription { get; set; }

		[DataMember]
		public Version Version { get; set; }

		[DataMember]
		public int ModelVersion { get; set; }

		[DataMember]
		public DateTime ModifiedDate { get; set; }

		[DataMember]
		public int CustomerId { get; set; }

		[DataMember]
		public string Copyright { get; set; }

		[DataMember]
		public string SupportEmail { get; set; }

		[DataMember]
		public string PrivacyPolicyUrl { get; set; }

		/// <summary>
		/// The help the log-on page offers when the application runs for the first time.
		/// </summary>
		[DataMember]
		public string FirstRunHelp { get; set; }

		[DataMember]
		public string TokenSecret { get; set; }

		/// <summary>
		/// Marks a definition as fixed; the designer clears it when it opens a definition.
		/// </summary>
		[DataMember, DefaultValue(false)]
		public bool IsDefinitionFixed { get; set; }

		[DataMember]
		public ApplicationDefinitionPart ApplicationDefinitionPart { get; set; }

		[DataMember]
		public SynchronizationConflictAction SynchronizationConflictAction { get; set; }

		[DataMember, DefaultValue(false)]
		public bool UseNativePrintManager { get; set; }

		/// <summary>
		/// True once the definition holds objects.
		/// </summary>
		public bool IsInitialized => _objects != null && _objects.Count > 0;

		private List<string> _buildWarnings;
		[DataMember]
		public List<string> BuildWarnings
		{
			get => LazyInitializer.EnsureInitialized(ref _buildWarnings, () => new List<string>());
			set => _buildWarnings = value;
		}

		/// <summary>
		/// A definition is newer when its version is higher, or equal with a later modification.
		/// </summary>
		public bool IsNewerThen(MobileApplication app)
		{
			if (app == null)
				return true;
			if (this.Version != null && app.Version != null && this.Version != app.Version)
				return this.Version > app.Version;
			return this.ModifiedDate > app.ModifiedDate;
		}
		#endregion

		#region // Objects
		private List<MobileObject> _objects;
		[DataMember]
		public List<MobileObject> Objects
		{
			get => LazyInitializer.EnsureInitialized(ref _objects, () => new List<MobileObject>());
			set => _objects = value;
		}

		/// <summary>
		/// The object of that name; a null name (no object, e.g. the owner of an application's
		/// own script) gives null.
		/// </summary>
		public MobileObject GetObject(string name, bool throwIfNotFound = true)
		{
			var obj = name == null ? null : Objects.FirstOrDefault(o => o.Name == name);
			if (obj == null && name != null && throwIfNotFound)
				throw new ArgumentException($"Object '{name}' not found in application '{Name}'.", nameof(name));
			return obj;
		}

		/// <summary>
		/// The application's system object of that kind; null when it has none (callers such as
		/// the tab control and the root menu test for it), unless throwIfNotFound.
		/// </summary>
		public MobileObject GetObject(MobileSystemObjectName systemName, bool throwIfNotFound = false)
		{
			var obj = Objects.FirstOrDefault(o => o.SystemName == systemName);
			if (obj == null && throwIfNotFound)
				throw new ArgumentException($"System object '{systemName}' not found in application '{Name}'.", nameof(systemName));
			return obj;
		}

		/// <summary>
		/// Returns the object for a validation; a missing object is reported through action.
		/// </summary>
		public MobileObject GetObjectForValidate(string name, Action<MobileApplicationValidationResultItem> action)
		{
			var obj = GetObject(name, false);
			if (obj == null)
			{
				action?.Invoke(new MobileApplicationValidationResultItem
				{
					Code = MobileApplicationValidationCode.Missing,
					Message = name,
				});
			}
			return obj;
		}

		public IEnumerable<string> GetObjectNames(ObjType type)
		{
			return Objects
				.Where(o => (type.HasFlag(ObjType.Mobile) && o.IsVirtual) || (type.HasFlag(ObjType.Business) && !o.IsVirtual))
				.Select(o => o.Name);
		}

		/// <summary>
		/// The query that reads the record of a key.
		/// </summary>
		public MobileQuery BuildQuery(DataItemKey key)
		{
			var obj = GetObject(key.ObjectName);
			return new MobileQuery
			{
				ObjectName = obj.Name,
				Criteria = obj.GetFilterForKey(key),
			};
		}

		/// <summary>
		/// Takes the named objects from a definition generated again from the data source. With
		/// addMissing, objects this definition lacks are added. With keepDesign, objects it has
		/// keep their design and only gain the properties they lack; without, they are replaced.
		/// Returns whether anything changed.
		/// </summary>
		public bool Refresh(MobileApplication source, IEnumerable<string> objectNames, bool addMissing, bool keepDesign)
		{
			var changed = false;
			foreach (var name in objectNames)
			{
				var src = source.GetObject(name, false);
				if (src == null)
					continue;
				var dst = GetObject(name, false);
				if (dst == null)
				{
					if (addMissing)
					{
						Objects.Add(DataCryptor.CloneUsingSerialization(src));
						changed = true;
					}
				}
				else if (!keepDesign)
				{
					Objects[Objects.IndexOf(dst)] = DataCryptor.CloneUsingSerialization(src);
					changed = true;
				}
				else
				{
					foreach (var op in src.Properties.Where(p => dst.GetProperty(p.Name, false) == null).ToList())
					{
						dst.Properties.Add(DataCryptor.CloneUsingSerialization(op));
						changed = true;
					}
				}
			}
			if (changed)
				ClearCache();
			return changed;
		}

		public MobileObject GetBuildApplicationSettingsObject()
		{
			return GetObject(MobileSystemObjectName.BuildApplicationSettings, false);
		}
		#endregion

		#region // Actions
		public const string Scripts = nameof(Actions);

		private Dictionary<string, MobileAction> _actions;
		[DataMember]
		public Dictionary<string, MobileAction> Actions
		{
			get => LazyInitializer.EnsureInitialized(ref _actions, () => new Dictionary<string, MobileAction>());
			set => _actions = value;
		}

		/// <summary>
		/// The content of the named application action on the given side (by default that of
		/// MobileAction.DefaultMobileHostSide), or null when there is none.
		/// </summary>
		public string GetActionContent(string name, bool? isClient = null)
		{
			if (name != null && Actions.TryGetValue(name, out var ma) && ma != null)
				return isClient.HasValue ? ma.GetContent(isClient.Value) : ma.Content;
			return null;
		}
		#endregion

		#region // Users, Roles
		private List<MobileUser> _users;
		[DataMember]
		public List<MobileUser> Users
		{
			get => LazyInitializer.EnsureInitialized(ref _users, () => new List<MobileUser>());
			set => _users = value;
		}

		[DataMember]
		public MobileUser UserTemplate { get; set; }

		private List<MobileUserRole> _roles;
		[DataMember]
		public List<MobileUserRole> Roles
		{
			get => LazyInitializer.EnsureInitialized(ref _roles, () => new List<MobileUserRole>());
			set => _roles = value;
		}

		public MobileUserRole GetRole(string name)
		{
			return name == null ? null : Roles.FirstOrDefault(r => r.Name == name);
		}

		/// <summary>
		/// Finds a user by name; with create a missing one is made from the user template and added.
		/// </summary>
		public Task<MobileUser> GetUserAsync(string userName, MobileHost mh, bool create)
		{
			var user = Users.FirstOrDefault(u => string.Equals(u.Name, userName, StringComparison.OrdinalIgnoreCase));
			if (user == null && create && userName != null)
			{
				user = UserTemplate != null ? DataCryptor.CloneUsingSerialization(UserTemplate) : new MobileUser();
				user.Name = userName;
				user.IsTemplate = false;
				Users.Add(user);
			}
			return Task.FromResult(user);
		}
		#endregion

		#region // Images
		private List<MobileImage> _images;
		[DataMember]
		public List<MobileImage> Images
		{
			get => LazyInitializer.EnsureInitialized(ref _images, () => new List<MobileImage>());
			set => _images = value;
		}

		/// <summary>
		/// Finds an image by name; an empty name finds none. With throwIfMissing a missing image
		/// is an error, else null.
		/// </summary>
		public MobileImage GetImage(string name, bool throwIfMissing = false)
		{
			if (string.IsNullOrEmpty(name))
				return null;
			var image = Images.FirstOrDefault(i => i.Name == name);
			if (image == null && throwIfMissing)
				throw new ArgumentException($"Image '{name}' not found in application '{Name}'.", nameof(name));
			return image;
		}
		#endregion

		#region // Localization, themes
		private MobileApplicationLocalization _localization;
		[DataMember]
		public MobileApplicationLocalization Localization
		{
			get => LazyInitializer.EnsureInitialized(ref _localization, () => new MobileApplicationLocalization());
			set => _localization = value;
		}

		public string GetLanguage(string language)
		{
			return language != null && Localization.CheckLanguage(language)
				? language
				: Localization.DefaultMobileUserLocalization.Language ?? MobileApplicationLocalization.CoreLanguage;
		}

		/// <summary>
		/// Points the roles' permissions and refusals that name <paramref name="oldName"/> at the
		/// renamed object.
		/// </summary>
		public void RepairPermissions(MobileObject obj, string oldName)
		{
			foreach (var mp in Roles.SelectMany(r => r.Permissions.Concat(r.Refusals)).Where(mp => mp.ObjectName == oldName))
				mp.ObjectName = obj.Name;
		}

		/// <summary>
		/// A record of the key's object that holds only the key's values.
		/// </summary>
		public async Task<DataItem> GetDataItemKeyFromValueAsync(DataItemKey key)
		{
			var obj = GetObject(key.ObjectName);
			var di = await obj.CreateDataItemAsync(false, null).ConfigureAwait(false);
			var names = key.PropertyNames ?? obj.KeyProperties.Select(kp => kp.Name).ToArray();
			for (int i = 0; i < key.Values.Length; i++)
				await di.GetProperty(names[i]).SetSerializedValueAsync(key.Values[i]).ConfigureAwait(false);
			return di;
		}

		/// <summary>
		/// A new translation id, unique in this application's dictionaries.
		/// </summary>
		public string CreateTranslationId()
		{
			return Localization.CreateNewTranslationId(false, Guid.NewGuid().ToString("N"));
		}

		/// <summary>
		/// Copies the texts of a translation id to a new id and returns the new one.
		/// </summary>
		public string CloneTranslation(string tid)
		{
			var newTid = CreateTranslationId();
			foreach (var md in Localization.Messages.Values)
			{
				if (tid != null && md.Items.TryGetValue(tid, out var text))
					md.Items[newTid] = text;
			}
			return newTid;
		}

		private List<MobileTheme> _themes;
		[DataMember]
		public List<MobileTheme> Themes
		{
			get => LazyInitializer.EnsureInitialized(ref _themes, () => new List<MobileTheme>());
			set => _themes = value;
		}

		public MobileTheme GetDefaultTheme()
		{
			return Themes.FirstOrDefault();
		}
		#endregion

		#region // Log-on, data sources, configurations
		private LogOnConfiguration _logOnConfiguration;
		[DataMember]
		public LogOnConfiguration LogOnConfiguration
		{
			get => LazyInitializer.EnsureInitialized(ref _logOnConfiguration, () => new LogOnConfiguration());
			set => _logOnConfiguration = value;
		}

		[DataMember]
		public DataSource DataSource { get; set; }

		private List<DataSource> _otherDataSources;
		[DataMember]
		public List<DataSource> OtherDataSources
		{
			get => LazyInitializer.EnsureInitialized(ref _otherDataSources, () => new List<DataSource>());
			set => _otherDataSources = value;
		}

		private List<NotificationConfiguration> _notificationConfigurations;
		[DataMember]
		public List<NotificationConfiguration> NotificationConfigurations
		{
			get => LazyInitializer.EnsureInitialized(ref _notificationConfigurations, () => new List<NotificationConfiguration>());
			set => _notificationConfigurations = value;
		}

		private List<EmailServerConfiguration> _emailServerConfigurations;
		[DataMember]
		public List<EmailServerConfiguration> EmailServerConfigurations
		{
			get => LazyInitializer.EnsureInitialized(ref _emailServerConfigurations, () => new List<EmailServerConfiguration>());
			set => _emailServerConfigurations = value;
		}

		public EmailServerConfiguration GetEmailServerConfiguration(string name)
		{
			return EmailServerConfigurations.FirstOrDefault(c => c.Id == name);
		}

		private List<EmailServiceConfiguration> _emailServiceConfigurations;
		[DataMember]
		public List<EmailServiceConfiguration> EmailServiceConfigurations
		{
			get => LazyInitializer.EnsureInitialized(ref _emailServiceConfigurations, () => new List<EmailServiceConfiguration>());
			set => _emailServiceConfigurations = value;
		}

		private List<DocumentServiceConfiguration> _documentServiceConfigurations;
		[DataMember]
		public List<DocumentServiceConfiguration> DocumentServiceConfigurations
		{
			get => LazyInitializer.EnsureInitialized(ref _documentServiceConfigurations, () => new List<DocumentServiceConfiguration>());
			set => _documentServiceConfigurations = value;
		}

		private List<PaymentServiceConfiguration> _paymentServiceConfigurations;
		[DataMember]
		public List<PaymentServiceConfiguration> PaymentServiceConfigurations
		{
			get => LazyInitializer.EnsureInitialized(ref _paymentServiceConfigurations, () => new List<PaymentServiceConfiguration>());
			set => _paymentServiceConfigurations = value;
		}

		/// <summary>
		/// The settings record the application was built with (the BuildApplicationSettings
		/// object).
		/// </summary>
		[DataMember]
		public DataItemContract BuildApplicationSettings { get; set; }

		[DataMember]
		public BulkImportSettings InitialBulkImportSettings { get; set; }

		[DataMember]
		public BulkImportSettings DefaultBulkImportSettings { get; set; }

		[DataMember]
		public MetadataCounterInfo MetadataCounter { get; set; } = new MetadataCounterInfo();

		/// <summary>
		/// The last object and property ids handed out, so new objects and properties get ids no
		/// earlier definition used.
		/// </summary>
		[DataContract]
		public class MetadataCounterInfo
		{
			[DataMember]
			public int ObjectIdCounter { get; set; }

			[DataMember]
			public int PropertyIdCounter { get; set; }
		}

		private Database.Metadata _metadata;
		/// <summary>
		/// The database metadata of this definition, built on first use.
		/// </summary>
		public Database.Metadata Metadata => LazyInitializer.EnsureInitialized(ref _metadata, () => new Database.Metadata(this));

		public void ClearCache()
		{
			_metadata = null;
		}
		#endregion

		#region // Parameters
		private Dictionary<string, List<MobileParameter>> _parameters;
		/// <summary>
		/// Application parameters grouped by name (the Settings object's edit views read their
		/// property names from the group named after the view).
		/// </summary>
		[DataMember]
		public Dictionary<string, List<MobileParameter>> Parameters
		{
			get => LazyInitializer.EnsureInitialized(ref _parameters, () => new Dictionary<string, List<MobileParameter>>());
			set => _parameters = value;
		}

		public List<MobileParameter> GetParameters(string groupName)
		{
			return groupName != null && Parameters.TryGetValue(groupName, out var list) ? list : new List<MobileParameter>();
		}
		#endregion

		#region // Transform
		/// <summary>
		/// Prepares the definition for the side that will use it. The client sides (LogOn,
		/// Execute, View) lose the server-side data of the log-on configuration and of every data
		/// source (adapter payloads, stored credentials); Full, Worker and Bridge keep it. A given
		/// user leaves only that user in Users; given object names leave only those objects.
		/// </summary>
		public void Transform(MobileApplicationTransformTarget target, MobileUser user, string[] objectNames)
		{
			if (target == MobileApplicationTransformTarget.LogOn || target == MobileApplicationTransformTarget.Execute || target == MobileApplicationTransformTarget.View)
			{
				LogOnConfiguration?.ClearDataForClient();
				DataSource?.ClearDataForClient();
				foreach (var ds in OtherDataSources)
					ds.ClearDataForClient();
			}
			if (user != null)
				Users = Users.Where(u => u == user).ToList();
			if (objectNames != null)
				Objects = Objects.Where(o => objectNames.Contains(o.Name)).ToList();
		}
		#endregion

		#region // Validate
		/// <summary>
		/// Checks the whole definition: duplicate object names, then each object (its properties,
		/// references, navigation paths and list views). With autoRepair the problems that can be
		/// mended carry an AutoRepairAction, which AutoRepairAll runs.
		/// </summary>
		public MobileApplicationValidation Validate(MobileHost mh, bool autoRepair = false)
		{
			var mav = new MobileApplicationValidation(mh)
			{
				Application = this,
				AutoRepair = autoRepair,
				IsFullApplicationValidation = true,
			};

			foreach (var g in Objects.GroupBy(o => o.Name).Where(g => g.Count() > 1))
			{
				mav.Items.Add(new MobileApplicationValidationResultItem
				{
					Code = MobileApplicationValidationCode.Duplicated,
					Object = g.Last(),
					Message = g.Key,
				});
			}

			foreach (var obj in Objects.ToList())
			{
				obj.Validate(mav);
			}
			return mav;
		}

		/// <summary>
		/// Checks that the two properties of a join can be compared: both exist and have the same
		/// type. A missing property was already reported by GetPropertyForValidate.
		/// </summary>
		public static void Validate(string leftObjectName, MobileObjectProperty leftProperty, string rightObjectName, MobileObjectProperty rightProperty, Action<MobileApplicationValidationResultItem> action)
		{
			if (leftProperty == null || rightProperty == null)
				return;
			if (leftProperty.Type != rightProperty.Type)
			{
				action?.Invoke(new MobileApplicationValidationResultItem
				{
					Code = MobileApplicationValidationCode.BadDefinition,
					Object = rightProperty,
					Message = $"{leftObjectName}.{leftProperty.Name} ({leftProperty.Type}) <> {rightObjectName}.{rightProperty.Name} ({rightProperty.Type})",
				});
			}
		}
		#endregion

		#region // Tailoring
		/// <summary>
		/// A tailoring rule is a ';'-separated list of "Key:Value" conditions ("Platform:iOS;
		/// Size:Medium;Size:Large"). Conditions with the same key are alternatives; every key of
		/// the rule must match one of the current values. An empty rule always matches.
		/// </summary>
		public static bool IsTailoringRuleMatch(string rule, IDictionary<string, string> current)
		{
			if (string.IsNullOrWhiteSpace(rule))
				return true;
			var groups = rule.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries)
				.Select(c => c.Split(new[] { ':' }, 2))
				.Where(kv => kv.Length == 2)
				.GroupBy(kv => kv[0].Trim(), kv => kv[1].Trim(), StringComparer.OrdinalIgnoreCase);
			foreach (var g in groups)
			{
				if (current == null || !current.TryGetValue(g.Key, out var value) || value == null)
					return false;
				if (!g.Any(v => string.Equals(v, value, StringComparison.OrdinalIgnoreCase)))
					return false;
			}
			return true;
		}

		/// <summary>
		/// The rule against current values written as a tailoring string ("Size:Small;
		/// Orientation:Horizontal;Platform:Windows", as Tailor.FrameProperties).
		/// </summary>
		public static bool IsTailoringRuleMatch(string tailoringData, string rule)
		{
			var current = (tailoringData ?? "").Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries)
				.Select(c => c.Split(new[] { ':' }, 2))
				.Where(kv => kv.Length == 2)
				.GroupBy(kv => kv[0].Trim(), StringComparer.OrdinalIgnoreCase)
				.ToDictionary(g => g.Key, g => g.Last()[1].Trim(), StringComparer.OrdinalIgnoreCase);
			return IsTailoringRuleMatch(rule, current);
		}
		#endregion

		#region // Load, save, clone
		/// <summary>
		/// Reads a definition written by SaveAsync.
		/// </summary>
		public static async Task<MobileApplication> LoadAsync(Stream stream, string password = null)
		{
			return await DataCryptor.ReadObjectAsync<MobileApplication>(null, stream, password).ConfigureAwait(false);
		}

		/// <summary>
		/// Writes the definition to the stream and returns the hash of what was written, which
		/// GetMemoryHashAsync compares against to see whether anything changed since.
		/// </summary>
		public async Task<byte[]> SaveAsync(Stream stream, string password = null, bool compress = true, IProgress<byte> progress = null)
		{
			var data = await DataCryptor.SerializeAsync(this, password, compress).ConfigureAwait(false);
			progress?.Report(50);
			await stream.WriteAsync(data, 0, data.Length).ConfigureAwait(false);
			await stream.FlushAsync().ConfigureAwait(false);
			progress?.Report(100);
			return DataCryptor.ComputeHash(data);
		}

		/// <summary>
		/// The name of the definition file in an exported bundle: the same file SaveAsync writes
		/// and LoadAsync reads.
		/// </summary>
		public const string BundleDefinitionFileName = "application.mcapp";

		/// <summary>
		/// Exports the definition into a bundle folder (a folder or a zip archive). Inside an
		/// archive the definition need not be compressed twice.
		/// </summary>
		public async Task ExportBundleAsync(IO.SmartFolder folder, bool compress)
		{
			using (var s = folder.CreateFile(BundleDefinitionFileName))
			{
				await SaveAsync(s, null, compress).ConfigureAwait(false);
			}
		}

		public async Task<byte[]> GetMemoryHashAsync()
		{
			var data = await DataCryptor.SerializeAsync(this, null, true).ConfigureAwait(false);
			return DataCryptor.ComputeHash(data);
		}

		public MobileApplication CloneUsingSerialization()
		{
			return DataCryptor.CloneUsingSerialization(this);
		}

		public MobileApplication Clone(bool resetId)
		{
			var app = CloneUsingSerialization();
			if (resetId)
				app.Id = Guid.NewGuid();
			return app;
		}

		/// <summary>
		/// Lifts an older definition to CurrentModelVersion.
		/// </summary>
		public void UpgradeModelVersion()
		{
			if (ModelVersion < CurrentModelVersion)
				ModelVersion = CurrentModelVersion;
		}
		#endregion
	}
}
