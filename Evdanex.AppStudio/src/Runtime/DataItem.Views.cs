using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

using Evdanex.AppStudio.Model;

namespace Evdanex.AppStudio.Runtime
{
	/// <summary>
	/// Which view shows the record: by its state, by name, dynamic ("System.Dynamic:…") views and
	/// views tailored to the frame (platform, size).
	/// </summary>
	public partial class DataItem
	{
		const string DynamicViewPrefix = "System.Dynamic:";

		/// <summary>
		/// The view type for the record's state: the read view (the record page's) of a record
		/// being edited becomes the edit view, or the new view for a record not yet stored.
		/// </summary>
		public MobileObjectViewType GetViewTypeFromState(MobileObjectViewType type, string viewName = null)
		{
			if (type != MobileObjectViewType.View || !_isEditing)
				return type;
			var editType = IsPersistent ? MobileObjectViewType.Edit : MobileObjectViewType.New;
			if (MobileObject?.GetView(editType, viewName) != null || GetIsViewDynamic(editType, viewName))
				return editType;
			return type;
		}

		public bool GetIsViewDynamic(MobileObjectViewType type, string viewName)
		{
			return viewName != null && viewName.StartsWith(DynamicViewPrefix, StringComparison.Ordinal);
		}

		IEnumerable<MobileObjectView> GetCandidateViews(MobileObjectViewType type, string viewName)
		{
			var views = MobileObject?.Views;
			if (views == null)
				return Enumerable.Empty<MobileObjectView>();
			return views.Where(v => v.ViewType == type && (viewName == null || v.Name == viewName));
		}

		/// <summary>
		/// True when one of the views with that type and name carries a tailoring rule, so the
		/// view must be chosen again when the frame changes.
		/// </summary>
		public bool GetIsViewTailoring(MobileObjectViewType type, string viewName)
		{
			return GetCandidateViews(type, viewName).Any(v => !string.IsNullOrEmpty(v.TailoringRule));
		}

		public Task<MobileObjectView> GetMobileObjectViewAsync(MobileObjectViewType type, string viewName, string frameProperties)
		{
			return GetViewAsync(type, viewName, frameProperties);
		}

		/// <summary>
		/// The view of that type and name: a dynamic one is built for the record, else the
		/// object's view whose tailoring rule matches the frame, else its untailored view.
		/// </summary>
		public async Task<MobileObjectView> GetViewAsync(MobileObjectViewType type, string name = null, string frameProperties = null)
		{
			if (GetIsViewDynamic(type, name))
				return await GetDynamicViewAsync(type, name).ConfigureAwait(false);
			var candidates = GetCandidateViews(type, name).ToList();
			if (frameProperties != null)
			{
				var tailored = candidates.FirstOrDefault(v => !string.IsNullOrEmpty(v.TailoringRule) && MobileApplication.IsTailoringRuleMatch(frameProperties, v.TailoringRule));
				if (tailored != null)
					return tailored;
			}
			return candidates.FirstOrDefault(v => string.IsNullOrEmpty(v.TailoringRule))
				?? MobileObject?.GetView(type, name);
		}

		static IEnumerable<ViewItem> GetViewItems(MobileObjectView view)
		{
			var tabs = view?.ViewTabs;
			if (tabs == null)
				yield break;
			foreach (var tab in tabs)
			{
				if (tab?.ViewSections == null)
					continue;
				foreach (var section in tab.ViewSections)
				{
					if (section?.ViewItems == null)
						continue;
					foreach (var vi in section.ViewItems)
						yield return vi;
				}
			}
		}

		/// <summary>
		/// The item showing the property in the view for the record's state; null when the view
		/// does not show it.
		/// </summary>
		public ViewItemData GetPropertyViewItem(string propertyName)
		{
			var view = MobileObject?.GetView(GetViewTypeFromState(MobileObjectViewType.View));
			return GetViewItems(view).OfType<ViewItemData>().FirstOrDefault(vi => vi.PropertyName == propertyName);
		}

		/// <summary>
		/// The partial-view item of the object's views that shows the named view.
		/// </summary>
		public ViewItemPartialView GetViewItemPartialView(string viewName, MobileObjectViewType viewType)
		{
			var views = MobileObject?.Views;
			if (views == null)
				return null;
			return views.SelectMany(GetViewItems).OfType<ViewItemPartialView>().FirstOrDefault(vip => vip.ViewName == viewName && vip.ViewType == viewType);
		}
	}
}
