using Evdanex.AppStudio.Runtime;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using System.Threading;
using System.Threading.Tasks;

namespace Evdanex.AppStudio.Model
{
	/// <summary>
	/// Defines the structure of a target History Table (entity? record?) used to store history data 
	/// </summary>
	[DataContract]
	public class HistoryBinding
	{
		#region Properties

		/// <summary>
		/// The Name of the Mobile Object used to store History data
		/// </summary>
		[DataMember]
		public string Name { get; set; }

		/// <summary>
		/// The name of the property in the Mobile Object used to store History data that specifies the Version (Mandatory)
		/// </summary>
		[DataMember]
		public string Version { get; set; }

		/// <summary>
		/// After the creation of the History Entry, if the number of history entries for the current on are greater than this parameter some history entries are purged
		/// </summary>
		[DataMember]
		public int MaxNumberOfVersions { get; set; }

		/// <summary>
		/// The Binding with the Event Information.
		/// </summary>
		[DataMember]
		public HistoryEventBinding EventBinding
		{
			// Created on first read, so callers never see null, even when deserialization leaves
			// the field unset.
			get { return LazyInitializer.EnsureInitialized(ref _eventBinding, () => new HistoryEventBinding()); }
			set { _eventBinding = value; }
		}
		private HistoryEventBinding _eventBinding;

		/// <summary>
		///After the creation of the history entry, if the Date of the current History Entry minus (-) this value (MaxNumberOfDays) is greater than the Date of one (or more) version(s) some "old" history entries are deleted.
		/// </summary>
		[DataMember]
		public int MaxNumberOfDays { get; set; }

		/// <summary>
		/// The translaion Identifier of the Reason Updated
		/// </summary>
		[DataMember]
		public string tidReasonUpdated { get; set; }

		/// <summary>
		/// The translation Identifier of the Reason Deleted
		/// </summary>
		[DataMember]
		public string tidReasonDeleted { get; set; }

		/// <summary>
		/// A collection of names of properties in the Target Mobile Object that are exluded from History Capture.
		/// </summary>
		[DataMember]
		public List<string> ExcludedProperties
		{
			get { return LazyInitializer.EnsureInitialized(ref _excludedProperties, () => new List<string>() ); }
			set { _excludedProperties = value; }
		}
		private List<string> _excludedProperties;

		/// <summary>
		/// A collection of names of properties in the Target Mobile Object that Indicate whether a Property from the Source Mobile Object was changed.
		/// Optionaly defined.
		/// </summary>
		[DataMember]
		public List<ChangeIndicatorBinding> ChangeIndicators
		{
			get { return LazyInitializer.EnsureInitialized(ref _changeIndicators, () => new List<ChangeIndicatorBinding>()); }
			set { _changeIndicators = value; }
		}
		private List<ChangeIndicatorBinding> _changeIndicators;


		#endregion Properties

		#region Methods

		/// <summary>
		/// Creates / initializes a Mobile Object used to store History Data.
		/// </summary>
		/// <param name="item">The current (to be changed or deleted) Data Item. The history data should be created (if required).</param>
		/// <returns></returns>
		public async Task<DataItem> CreateEntryAsync(DataItem item)
		{
			// Returns an unsaved history entry, or null when none is needed. That is the case when
			// the item is neither deleted nor updated, or when only excluded or non-history
			// properties changed.
			var mh = item.MobileHost;

			// Deleted items copy their current values. Updates replace this with the original
			// values below.
			var originalItem = item;

			DataItem diHistory;
			string reason = null;
			List<string> changedPropertyNames = null;

			if (item.IsDeleted)
			{
				// Without a configured translation id, a default id is used.
				reason = mh.Translator[this.tidReasonDeleted ?? "!History.Default.tidReasonDeleted"];
			}
			else if (item.IsUpdated)
			{
				var changedProperties = await item.GetEditedPersistentPropertiesAsync().ConfigureAwait(false);

				changedPropertyNames =
					changedProperties.
						Where(p => p.Metadata.IsAffectingHistory && !this.ExcludedProperties.Contains(p.Metadata.Name)).
						Select(p => p.Metadata.Name).ToList();

				if (changedPropertyNames.Count > 0)
				{
					// Names are joined as "[a], [b]", with "]" doubled inside a name, so "x]y"
					// becomes "[x]]y]".
					var propertiesString = "[" + String.Join("], [", changedPropertyNames.Select(s => s.Replace("]", "]]"))) + "]";
					reason = mh.Translator[this.tidReasonUpdated ?? "!History.Default.tidReasonUpdated{1}", propertiesString];
					// An update entry records the values from before the edit, not the new ones.
					originalItem = await item.GetOriginalDataAsDataItemAsync().ConfigureAwait(false);
				}
			}

			// reason is null if updated but nothing changed
			if (reason == null) return null;

			// create & initialize the history data item
			diHistory = await mh.Application.GetObject(this.Name).CreateDataItemAsync(false, mh).ConfigureAwait(false);
			// Marks the entry as a new record.
			diHistory.IsCreated = true;

			// build a list of propertynames that make up the primary key
			var separatedByProperties = new List<string>();

			// copy all values from item to the newly created item in the target object (properties with identical name
			foreach (var p in originalItem.Properties)
			{
				var pmName = p.Metadata.Name;
				var phName = this.GetEntryPropertyName(pmName);

				// Primary key names are collected regardless of the history flags, so versions are
				// numbered per source record.
				if (p.Metadata.IsPrimaryKey)
					separatedByProperties.Add(phName);

				// copy all original values, but only those that make sense. Excludes the mandatory id (primary key in source MobileObject)
				if (p.Metadata.IsAffectingHistory && !this.ExcludedProperties.Contains(pmName))
				{
					// HistoryEventBinding stores propery names, however the properties might be renamed
					// entirely in case of silent upgrade, so we must be quite lenient when looking for
					// and double check persist:none
					var hp = diHistory.GetProperty(phName);
					// A property missing in the history object is tolerated only when the source
					// property is pure virtual. Otherwise creation fails.
					if (hp != null)
					{
						await hp.SetValueAsync(await p.GetValueAsync().ConfigureAwait(false)).ConfigureAwait(false);
					}
					else if (!p.Metadata.IsPureVirtual)
					{
						throw MobileException.CreateError("Missing property in history: " + phName);
					}
				}
			}

			// fill event information
			await EventBinding.FillEntryAsync(diHistory, reason).ConfigureAwait(false);

			// fill change indicators
			if (changedPropertyNames != null)
			{
				// Runs only for updates. Each indicator is true when any of its listed properties
				// changed.
				foreach (var ci in ChangeIndicators)
				{
					var b = ci.ChangedProperties.Intersect(changedPropertyNames).Any();
					await diHistory[ci.Name].SetValueAsync(b).ConfigureAwait(false);
				}
			}

			// Get next version
			var seq = new MobileSequenceBinding
			{
				SeparatedByProperties = separatedByProperties,
				Sequence = new MobileSequence()
				{
					SequenceType = MobileSequenceType.Numeric,
					NumericStart = 1,
					Increment = 1,
				}
			};

			// Versions start at 1 and rise by 1 within each group of equal primary key values.
			object nextval = await seq.CalculateAsync(mh, diHistory.GetProperty(this.Version)).ConfigureAwait(false);

			await diHistory.SetValueAsync(this.Version, nextval).ConfigureAwait(false);

			return diHistory;
		}

		/// <summary>
		/// Returns the property name of the entry in the target object. Used specially if History Data is not stored and persisted in a
		/// seperate mobile object (i.e. in a common table, json folder, etc.).
		/// </summary>
		/// <param name="itemPropertyName"></param>
		/// <returns></returns>
		public string GetEntryPropertyName(string itemPropertyName)
		{
			// Names currently map one to one.
			return itemPropertyName;
		}
		#endregion Methods

	}
}
