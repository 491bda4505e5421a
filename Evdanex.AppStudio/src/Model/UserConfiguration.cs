/*
 * Configures where user data comes from: a query, id and name strings, password fields, action
 * names, a property binding map and many MobileParameter settings. Each MobileParameter property
 * is created on first read, so it is never null when read, and serializing writes one for each.
 * The two static helpers list the names of a MobileObject's reference properties. One matches
 * against three fixed object names, the other against objects that the application gives a
 * certificate binding.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using System.Threading;

namespace Evdanex.AppStudio.Model {
	[DataContract]
	public class UserConfiguration : IConfigurationWithQuery {
		
		[DataMember]
		public MobileQuery Query { get; set; }

		[DataMember]
		public string Id { get; set; }

		[DataMember]
		public string Name { get; set; }

		/// <summary>
		/// EnsureInitialized without a factory builds the value with the type's parameterless
		/// constructor. Setting null makes the next read build a fresh one. Every MobileParameter
		/// property below works the same way.
		/// </summary>
		MobileParameter _fullName;
		[DataMember]
		public MobileParameter FullName {
			get {
				return LazyInitializer.EnsureInitialized(ref _fullName);
			}
			set {
				_fullName = value;
			}
		}
		
		MobileParameter _externalName;
		[DataMember]
		public MobileParameter ExternalName {
			get {
				return LazyInitializer.EnsureInitialized(ref _externalName);
			}
			set {
				_externalName = value;
			}
		}
		
		MobileParameter _email;
		[DataMember]
		public MobileParameter Email {
			get {
				return LazyInitializer.EnsureInitialized(ref _email);
			}
			set {
				_email = value;
			}
		}
		
		/// <summary>
		/// PasswordHash, RecoveryPassword and its expiration time are plain strings; nothing here
		/// hashes, checks or parses them.
		/// </summary>
		[DataMember]
		public string PasswordHash { get; set; }
		
		[DataMember]
		public string RecoveryPassword { get; set; }
		
		[DataMember]
		public string RecoveryPasswordExpirationTime { get; set; }

		MobileParameter _isEnabled;
		[DataMember]
		public MobileParameter IsEnabled {
			get {
				return LazyInitializer.EnsureInitialized(ref _isEnabled);
			}
			set {
				_isEnabled = value;
			}
		}
		
		MobileParameter _expirationTime;
		[DataMember]
		public MobileParameter ExpirationTime {
			get {
				return LazyInitializer.EnsureInitialized(ref _expirationTime);
			}
			set {
				_expirationTime = value;
			}
		}
		
		MobileParameter _roles;
		[DataMember]
		public MobileParameter Roles {
			get {
				return LazyInitializer.EnsureInitialized(ref _roles);
			}
			set {
				_roles = value;
			}
		}
		
		MobileParameter _lockMessage;
		[DataMember]
		public MobileParameter LockMessage {
			get {
				return LazyInitializer.EnsureInitialized(ref _lockMessage);
			}
			set {
				_lockMessage = value;
			}
		}
		
		/// <summary>
		/// The six action names are plain strings with no default and may be null.
		/// </summary>
		[DataMember]
		public string RegisteringAction { get; set; }
		[DataMember]
		public string RegisteredAction { get; set; }
		[DataMember]
		public string PasswordRecoveringAction { get; set; }
		[DataMember]
		public string PasswordRecoveredAction { get; set; }
		[DataMember]
		public string PasswordChangingAction { get; set; }
		[DataMember]
		public string PasswordChangedAction { get; set; }
		
		
		/// <summary>
		/// Unlike the parameters, PropertyBinding has no lazy default and reads as null until it is
		/// set.
		/// </summary>
		[DataMember]
		public Dictionary<string, string> PropertyBinding { get; set; }

		
		/// <summary>
		/// From here on, the parameter properties repeat the lazy pattern described at FullName.
		/// </summary>
		MobileParameter _nfzEwuśIsProduction;
		[DataMember]
		public MobileParameter NfzEwuśIsProduction {
			get {
				return LazyInitializer.EnsureInitialized(ref _nfzEwuśIsProduction);
			}
			set {
				_nfzEwuśIsProduction = value;
			}
		}
		
		MobileParameter _nfzEwuśDomain;
		[DataMember]
		public MobileParameter NfzEwuśDomain {
			get {
				return LazyInitializer.EnsureInitialized(ref _nfzEwuśDomain);
			}
			set {
				_nfzEwuśDomain = value;
			}
		}
		
		MobileParameter _nfzEwuśType;
		[DataMember]
		public MobileParameter NfzEwuśType {
			get {
				return LazyInitializer.EnsureInitialized(ref _nfzEwuśType);
			}
			set {
				_nfzEwuśType = value;
			}
		}
		
		MobileParameter _nfzEwuśId;
		[DataMember]
		public MobileParameter NfzEwuśId {
			get {
				return LazyInitializer.EnsureInitialized(ref _nfzEwuśId);
			}
			set {
				_nfzEwuśId = value;
			}
		}
		
		MobileParameter _nfzEwuśLogin;
		[DataMember]
		public MobileParameter NfzEwuśLogin {
			get {
				return LazyInitializer.EnsureInitialized(ref _nfzEwuśLogin);
			}
			set {
				_nfzEwuśLogin = value;
			}
		}
		
		MobileParameter _nfzEwuśPassword;
		[DataMember]
		public MobileParameter NfzEwuśPassword {
			get {
				return LazyInitializer.EnsureInitialized(ref _nfzEwuśPassword);
			}
			set {
				_nfzEwuśPassword = value;
			}
		}

		MobileParameter _eZdrowieRpwdlIsProduction;
		[DataMember]
		public MobileParameter EzdrowieRpwdlIsProduction {
			get {
				return LazyInitializer.EnsureInitialized(ref _eZdrowieRpwdlIsProduction);
			}
			set {
				_eZdrowieRpwdlIsProduction = value;
			}
		}

		/// <summary>
		/// CezCertificateTls, CezCertificateWss and CezPlace are plain strings, not lazy
		/// parameters, and may be null.
		/// </summary>
		[DataMember]
		public string CezCertificateTls { get; set; }

		[DataMember]
		public string CezCertificateWss { get; set; }

		[DataMember]
		public string CezPlace { get; set; }
		
		MobileParameter _cezFunction;
		[DataMember]
		public MobileParameter CezFunction {
			get {
				return LazyInitializer.EnsureInitialized(ref _cezFunction);
			}
			set {
				_cezFunction = value;
			}
		}
		
		MobileParameter _cezNumerPrawaWykonywaniaZawodu;
		[DataMember]
		public MobileParameter CezNumerPrawaWykonywaniaZawodu {
			get {
				return LazyInitializer.EnsureInitialized(ref _cezNumerPrawaWykonywaniaZawodu);
			}
			set {
				_cezNumerPrawaWykonywaniaZawodu = value;
			}
		}
		
		MobileParameter _pesel;
		[DataMember]
		public MobileParameter PESEL {
			get {
				return LazyInitializer.EnsureInitialized(ref _pesel);
			}
			set {
				_pesel = value;
			}
		}
		
		/// <summary>
		/// Returns null, not an empty list, for a null object. Otherwise it keeps, in the object's
		/// property order, each property whose ReferenceInfo names at least one of the three fixed
		/// objects by exact, case-sensitive match. A property with no ReferenceInfo is skipped.
		/// </summary>
		public static List<string> GetCezPlacePropertyNames(MobileObject obj) {
			string[] apiTables = new[] {
				"Api.RejestrPodmiotówWykonującychDziałalnośćLeczniczą.MiejsceSwiadczenPraktyki",
				"Api.RejestrPodmiotówWykonującychDziałalnośćLeczniczą.Jednostka",
				"Api.RejestrPodmiotówWykonującychDziałalnośćLeczniczą.Komorka"
			};
			if (obj == null) return null;
			return obj.Properties.Where(prop => prop.ReferenceInfo != null && prop.ReferenceInfo.ReferencedObjects.Any(ro => apiTables.Contains(ro.ObjectName))).Select(prop => prop.Name).ToList();
		}

		/// <summary>
		/// Each referenced object is looked up in app without throwing, and one that app doesn't
		/// know counts as unmatched. A property is kept only if some referenced object exists and
		/// has a non-null CertificateBinding. A null obj gives null.
		/// </summary>
		public static List<string> GetCezCertificatePropertyNames(MobileObject obj, MobileApplication app) {
			if (obj == null) return null;
			return obj.Properties.Where(prop => prop.ReferenceInfo != null && prop.ReferenceInfo.ReferencedObjects.Any(i => app.GetObject(i.ObjectName, throwIfNotFound:false)?.CertificateBinding != null)).Select(prop => prop.Name).ToList();
		}

		/// <summary>
		/// ZusCertificate is a plain string, while the two parameters below follow the lazy
		/// pattern.
		/// </summary>
		[DataMember]
		public string ZusCertificate { get; set; }
		
		MobileParameter _zusNumerPrawaWykonywaniaZawodu;
		[DataMember]
		public MobileParameter ZusNumerPrawaWykonywaniaZawodu {
			get {
				return LazyInitializer.EnsureInitialized(ref _zusNumerPrawaWykonywaniaZawodu);
			}
			set {
				_zusNumerPrawaWykonywaniaZawodu = value;
			}
		}
		
		MobileParameter _multiTenantId;
		[DataMember]
		public MobileParameter MultiTenantId {
			get {
				return LazyInitializer.EnsureInitialized(ref _multiTenantId);
			}
			set {
				_multiTenantId = value;
			}
		}
		
	}
}
