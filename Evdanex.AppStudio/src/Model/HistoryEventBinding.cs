using Evdanex.AppStudio.Runtime;
using System;
using System.Runtime.Serialization;
using System.Threading.Tasks;

namespace Evdanex.AppStudio.Model
{
	/// <summary>
	/// Defines the property bindings in the target History Entry table Mobile Object used in History Capture to store event information.
	/// </summary>
	[DataContract]
	public class HistoryEventBinding
	{

		/// <summary>
		/// <see cref="System.DateTime.UtcNow"/>.
		/// </summary>
		[DataMember]
		public string DateTimeUtc { get; set; }

		/// <summary>
		/// <see cref="System.DateTime.Now"/>.
		/// </summary>
		[DataMember]
		public string DateTime { get; set; }

		/// <summary>
		/// The name of the User.
		/// </summary>
		[DataMember]
		public string UserName { get; set; }

		/// <summary>
		/// The full name of the user.
		/// </summary>
		[DataMember]
		public string UserFullName { get; set; }

		/// <summary>
		/// The ExternalName (aka. unique name).
		/// </summary>
		[DataMember]
		public string UserExternalName { get; set; }

		/// <summary>
		/// Reason for, and details to, change.
		/// </summary>
		[DataMember]
		public string Reason { get; set; }

		/// <summary>
		/// Name of the device.
		/// </summary>
		[DataMember]
		public string DeviceName { get; set; }

		/// <summary>
		/// Fills a subset of values in <paramref name="di"/> according to rules.
		/// </summary>
		/// <param name="di"></param>
		/// <param name="reason">The value written to the property bound by <see cref="Reason"/>.</param>
		/// <returns></returns>
		public async Task FillEntryAsync(DataItem di, string reason = null)
		{
			// Only bound properties (non-null names) are written. The step tracks the last stage
			// reached, so the wrapped exception names where filling failed.
			if (di == null) throw new ArgumentNullException("di");
			var step = "";
			try
			{
				step = "Reason";
				if (Reason != null)
					await di.SetValueAsync(Reason, reason).ConfigureAwait(false);

				step = "DeviceName";
				if (DeviceName != null)
					await di.SetValueAsync(DeviceName, MobileHost.Configuration.DeviceName).ConfigureAwait(false);

				// User values are written only when a current user exists. Otherwise those
				// properties keep their values.
				if (UserName != null || UserFullName != null || UserExternalName != null)
				{
					step = "User";
					// get the current user
					var mh = di.MobileHost;
					step = "CurrentUser";
					var mu = mh?.CurrentUser;
					if (mu != null)
					{
						step = "User.set";
						if (UserName != null)
							await di.SetValueAsync(UserName, mu.Name).ConfigureAwait(false);
						if (UserFullName != null)
							await di.SetValueAsync(UserFullName, mu.FullName).ConfigureAwait(false);
						if (UserExternalName != null)
							await di.SetValueAsync(UserExternalName, mu.ExternalName).ConfigureAwait(false);
					}
				}

				if (DateTimeUtc != null || DateTime != null)
				{
					step = "DateTime.set";
					// Both stamps come from one clock read, so the UTC and local values describe
					// the same instant.
					var utc = System.DateTime.UtcNow;
					if (DateTimeUtc != null)
						await di.SetValueAsync(DateTimeUtc, utc).ConfigureAwait(false);
					if (DateTime != null)
						await di.SetValueAsync(DateTime, utc.ToLocalTime()).ConfigureAwait(false);
				}
			}
			catch (Exception ex)
			{
				throw MobileException.CreateException("Fill history entry '" + di?.ObjectName + "', step: " + step, ex);
			}
		}

		/// <summary>
		/// Sets the initial value of dip when its name matches a binding. Reason starts null. UTC
		/// and local times are read separately here, so they can differ slightly.
		/// </summary>
		public async Task FillPropertyDefaultAsync(DataItemProperty dip) 
		{
			if (dip.Metadata.Name == Reason)
				await dip.SetInternalInitialValueAsync(null).ConfigureAwait(false);

			if (dip.Metadata.Name == DeviceName)
				await dip.SetInternalInitialValueAsync(MobileHost.Configuration.DeviceName).ConfigureAwait(false);

			if (dip.Metadata.Name == UserName || dip.Metadata.Name == UserFullName || dip.Metadata.Name == UserExternalName)
			{
				var mh = dip.DataItem.MobileHost;
				var mu = mh?.CurrentUser;
				if (mu != null)
				{
					if (dip.Metadata.Name == UserName)
						await dip.SetInternalInitialValueAsync(mu.Name).ConfigureAwait(false);
					if (dip.Metadata.Name == UserFullName)
						await dip.SetInternalInitialValueAsync(mu.FullName).ConfigureAwait(false);
					if (dip.Metadata.Name == UserExternalName)
						await dip.SetInternalInitialValueAsync(mu.ExternalName).ConfigureAwait(false);
				}
			}

			if (dip.Metadata.Name == DateTimeUtc)
				await dip.SetInternalInitialValueAsync( System.DateTime.UtcNow).ConfigureAwait(false);
			if (dip.Metadata.Name == DateTime)
				await dip.SetInternalInitialValueAsync(System.DateTime.Now).ConfigureAwait(false);
		}

		/// <summary>
		/// Clears values in <paramref name="di"/> according to rules.
		/// </summary>
		/// <param name="di"></param>
		/// <returns></returns>
		public async Task ClearEntryAsync(DataItem di)
		{
			// Sets every bound property to null and leaves unbound ones untouched.
			if (di == null) throw new ArgumentNullException("di");

			if (Reason != null)
				await di.SetValueAsync(Reason, null).ConfigureAwait(false);

			if (DeviceName != null)
				await di.SetValueAsync(DeviceName, null).ConfigureAwait(false);

			if (UserName != null)
				await di.SetValueAsync(UserName, null).ConfigureAwait(false);

			if (UserFullName != null)
				await di.SetValueAsync(UserFullName, null).ConfigureAwait(false);

			if (UserExternalName != null)
				await di.SetValueAsync(UserExternalName, null).ConfigureAwait(false);

			if (DateTimeUtc != null)
				await di.SetValueAsync(DateTimeUtc, null).ConfigureAwait(false);

			if (DateTime != null)
				await di.SetValueAsync(DateTime, null).ConfigureAwait(false);
		}

		/// <summary>
		/// Check if all event data is empty, i.e. does not bind to any property.
		/// </summary>
		public bool IsEmpty
		{
			// True when no binding names a property; filling and clearing then write nothing.
			get { return DateTimeUtc == null && DateTime == null &&
						 UserName == null && UserFullName == null && UserExternalName == null &&
						 Reason == null &&
						 DeviceName == null;
			}
		}

	}
}
