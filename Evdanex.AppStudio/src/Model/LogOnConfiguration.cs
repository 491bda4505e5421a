/*
 * Configures logging on and registration through feature flags, tid strings, a data source, and
 * the user, user-role and role settings. DataSource is created lazily with fixed defaults, and
 * ClearDataForClient strips the user, role and user-role parts.
 */
using System.Runtime.Serialization;
using System.Threading;
using System.ComponentModel;

namespace Evdanex.AppStudio.Model {
	[DataContract]
	public class LogOnConfiguration {

		[DataMember]
		public bool IsWelcomeVisible { get; set; }
		[DataMember]
		public bool IsRegistrationAllowed { get; set; }
		[DataMember]
		public bool AutoLogonAfterRegistration { get; set; }
		[DataMember]
		public bool EmailMustBeUniqueAtRegistration { get; set; }
		[DataMember]
		public bool IsPasswordRecoveryAllowed { get; set; }
		[DataMember]
		public string[] RegistrationRoleNames { get; set; }

		/// <summary>
		/// Each tid property defaults to the string in its initializer; nothing here parses the
		/// leading ! or the braces.
		/// </summary>
		[DataMember]
		public string tidPasswordRecoveryMessageSubject { get; set; } = "!Email.Subject.PasswordRecovery";
		[DataMember]
		public string tidPasswordRecoveryMessageBody { get; set; } = "!Email.Body.PasswordRecovery{app,user,password}";
		[DataMember]
		public string tidPasswordRecoveryConfirmation { get; set; } = "!PasswordRecovery.Confirmation";
		[DataMember]
		public string tidRegistrationMessageSubject { get; set; } = "!Email.Subject.NewProfile";
		[DataMember]
		public string tidRegistrationMessageBody { get; set; } = "!Email.Body.NewProfile{3}";
		[DataMember]
		public string tidRegistrationConfirmation { get; set; } = "!SignUp.Confirmation";
		[DataMember]
		public string tidErrorUserExists { get; set; } = "!Error.User.Exists";
		[DataMember]
		public string tidErrorEmailExists { get; set; } = "!Error.Email.Exists";

		DataSource _dataSource;
		[DataMember]
		public DataSource DataSource {
			get {
				// Left unset or set to null, DataSource reads as a new default aimed at the
				// System.LogOn object, so a read never yields null.
				return LazyInitializer.EnsureInitialized(ref _dataSource, () => new DataSource() {
					Id = "EvdanexAppStudio",
					AdapterId = "~",
					UserNameParameterName = "UserName",
					WorkerAddress = "~",
					ObjectName = "System.LogOn"
				});
			}
			set {
				_dataSource = value;
			}
		}
		
		[DataMember]
		public UserConfiguration User { get; set; }

		/// <summary>
		/// DefaultValue(true) matches the initializer, so an omitted value reads back as true.
		/// </summary>
		[DataMember, DefaultValue(true)]
		public bool UserMustChangePasswordAfterRegistration { get; set; } = true;
	
		[DataMember]
		public UserRoleConfiguration UserRole { get; set; }

		[DataMember]
		public RoleConfiguration Role { get; set; }
		
		/// <summary>
		/// Reading DataSource here creates the default if it was unset. UserRole is swapped for an
		/// empty instance only when set, so a null UserRole stays null.
		/// </summary>
		public void ClearDataForClient() {
			DataSource?.ClearDataForClient();
			User = null;
			if (UserRole != null) UserRole = new UserRoleConfiguration();
			Role = null;
		}

	}
}
