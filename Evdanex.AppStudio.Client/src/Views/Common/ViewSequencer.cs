/*
 * Tracks the current tab, section and item while a view is built and turns that position into
 * string ids tied to a data item or to an object name. Counters start at -1, meaning not yet
 * entered, and any counter still at -1 is left out of the ids.
 */
using System;
using System.Text;
using Evdanex.AppStudio.Runtime;

namespace Evdanex.AppStudio.Client.Views.Common
{
	public class ViewSequencer
	{
		private readonly int _dataItemId;
		private readonly string _objectName;
		private readonly string _prefix;
		private readonly string _prefixForSharedDataItem;

		public ViewSequencer(DataItem di = null, string prefix = null, string prefixForSharedDataItem = null)
		{
			_dataItemId = di?.Id ?? 0;
			_objectName = di?.ObjectName;
			_prefix = prefix;
			_prefixForSharedDataItem = prefixForSharedDataItem;
			Clear();
		}

		public int TabId { get; private set; }
		public int SectionId { get; private set; }
		public int ItemId { get; private set; }

		/// <summary>
		/// Field-wise copy; all state is numbers and strings, so the clone advances independently.
		/// </summary>
		public ViewSequencer Clone()
		{
			return (ViewSequencer)MemberwiseClone();
		}

		public void NextItem()
		{
			ItemId++;
		}

		public void NextSection()
		{
			SectionId++;
			ItemId = -1;
		}

		/// <summary>
		/// Entering a tab restarts both section and item numbering; NextSection restarts only
		/// items.
		/// </summary>
		public void NextTab()
		{
			TabId++;
			ItemId = SectionId = -1;
		}

		public string Id
		{
			// Null without a data item (id 0). Example: id 5, prefix "p", tab 0, section 1, item 2
			// gives "ItemId:5;p.T0.S1.I2".
			get
			{
				if (_dataItemId == 0)
					return null;

				StringBuilder sb = new StringBuilder();
				sb.Append("ItemId:").Append(_dataItemId).Append(';');
				if (_prefix != null)
					sb.Append(_prefix);
				AppendViewSelector(sb);
				return sb.ToString();
			}
		}

		public string SharedId
		{
			// Ignores the item id, so all data items of one object share it; the name is
			// URL-escaped, and null becomes empty.
			get
			{
				StringBuilder sb = new StringBuilder();
				sb.Append("Object:" + Uri.EscapeDataString(_objectName ?? "") + ";");
				if (_prefix != null)
					sb.Append(_prefix);
				AppendViewSelector(sb);
				return sb.ToString();
			}
		}

		private void AppendViewSelector(StringBuilder sb)
		{
			if (TabId >= 0)
				sb.Append(".T").Append(TabId);
			if (SectionId >= 0)
				sb.Append(".S").Append(SectionId);
			if (ItemId >= 0)
				sb.Append(".I").Append(ItemId);
		}

		public string SharedIdForDataItem
		{
			get
			{
				if (_prefixForSharedDataItem != null)
				{
					StringBuilder sb = new StringBuilder();
					sb.Append("ItemId:").Append(_dataItemId).Append(';');
					sb.Append(_prefixForSharedDataItem);
					if (TabId >= 0)
						sb.Append(".T").Append(TabId);
					if (SectionId >= 0)
						sb.Append(".S").Append(SectionId);
					if (ItemId >= 0)
						sb.Append(".I").Append(ItemId);
					return sb.ToString();
				}
				return null;
			}
		}

		internal void Clear()
		{
			TabId = SectionId = ItemId = -1;
		}
	}
}
