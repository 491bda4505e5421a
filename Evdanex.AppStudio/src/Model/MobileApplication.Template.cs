using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text;

namespace Evdanex.AppStudio.Model
{
	/// <summary>
	/// Template paths name any part of the definition with a string, so designers and saved page
	/// states can refer to it. A path is a chain of "/"-separated segments:
	/// <list type="bullet">
	/// <item>"ObjectKey" — an object (its TemplateKey, which is its escaped name), or
	/// "/Collection/key" — an item of an application-level collection;</item>
	/// <item>then pairs "Member/key" — the item with that key in the member collection of the
	/// previous item (the TemplateKey of an ITemplate item, the index in other lists, the escaped
	/// key in dictionaries, "." for a single nested part);</item>
	/// <item>under a view, "TSI/t", "TSI/t:s" and "TSI/t:s:i" name the tab, the section and the view
	/// item by their indexes.</item>
	/// </list>
	/// Each pair is one level: GetTemplateItem(path, 1) is the object a path starts at,
	/// GetTemplateItem(path, 2) the item below it, and so on.
	/// </summary>
	public partial class MobileApplication
	{
		private const string TabSectionItemSegment = "TSI";
		private const string SingleItemKey = ".";

		/// <summary>
		/// The path of an item of this definition, or null when the item is not part of it.
		/// </summary>
		public string GetTemplatePath(object item)
		{
			if (item == null)
				return null;
			if (item is MobileObject mo && Objects.Contains(mo))
				return mo.TemplateKey;

			var visited = new HashSet<object>(ReferenceEqualityComparer.Instance);
			foreach (var (segment, child) in GetApplicationTemplateChildren())
			{
				var path = FindTemplatePath(child, item, "/" + segment, visited);
				if (path != null)
					return path;
			}
			foreach (var obj in Objects)
			{
				var path = FindTemplatePath(obj, item, obj.TemplateKey, visited);
				if (path != null)
					return path;
			}
			return null;
		}

		/// <summary>
		/// The item a path names, cut after the given number of levels; null when the path does not
		/// lead to an item.
		/// </summary>
		public object GetTemplateItem(string path, int level = int.MaxValue)
		{
			if (string.IsNullOrEmpty(path) || level <= 0)
				return null;

			var segments = path.Split('/');
			object current;
			int i;
			if (segments[0].Length == 0)
			{
				// "/Collection/key": an application-level item.
				if (segments.Length < 3)
					return null;
				current = GetTemplateChild(this, segments[1], segments[2]);
				i = 3;
			}
			else
			{
				current = Objects.FirstOrDefault(o => o.IsTemplateKeyEqual(segments[0]));
				i = 1;
			}

			for (int lvl = 1; current != null && lvl < level && i + 1 < segments.Length; lvl++, i += 2)
			{
				current = GetTemplateChild(current, segments[i], segments[i + 1]);
			}
			return current;
		}

		private IEnumerable<(string segment, object child)> GetApplicationTemplateChildren()
		{
			foreach (var (member, key, child) in GetTemplateChildren(this))
			{
				if (member == nameof(Objects))
					continue;
				yield return (member + "/" + key, child);
			}
		}

		private static string FindTemplatePath(object node, object target, string path, HashSet<object> visited)
		{
			if (ReferenceEquals(node, target))
				return path;
			if (!visited.Add(node))
				return null;

			if (node is MobileObjectView view)
			{
				for (int t = 0; t < view.ViewTabs?.Count; t++)
				{
					var vt = view.ViewTabs[t];
					if (ReferenceEquals(vt, target))
						return $"{path}/{TabSectionItemSegment}/{t}";
					for (int s = 0; s < vt.ViewSections.Count; s++)
					{
						var vs = vt.ViewSections[s];
						if (ReferenceEquals(vs, target))
							return $"{path}/{TabSectionItemSegment}/{t}:{s}";
						for (int v = 0; v < vs.ViewItems.Count; v++)
						{
							var itemPath = FindTemplatePath(vs.ViewItems[v], target, $"{path}/{TabSectionItemSegment}/{t}:{s}:{v}", visited);
							if (itemPath != null)
								return itemPath;
						}
					}
				}
			}

			foreach (var (member, key, child) in GetTemplateChildren(node))
			{
				var childPath = FindTemplatePath(child, target, $"{path}/{member}/{key}", visited);
				if (childPath != null)
					return childPath;
			}
			return null;
		}

		private static object GetTemplateChild(object node, string member, string key)
		{
			if (member == TabSectionItemSegment && node is MobileObjectView view)
			{
				var idx = key.Split(':').Select(k => int.TryParse(k, NumberStyles.Integer, CultureInfo.InvariantCulture, out var n) ? n : -1).ToArray();
				if (idx.Length == 0 || idx.Any(n => n < 0) || idx[0] >= view.ViewTabs.Count)
					return null;
				var vt = view.ViewTabs[idx[0]];
				if (idx.Length == 1)
					return vt;
				if (idx[1] >= vt.ViewSections.Count)
					return null;
				var vs = vt.ViewSections[idx[1]];
				if (idx.Length == 2)
					return vs;
				return idx[2] < vs.ViewItems.Count ? vs.ViewItems[idx[2]] : null;
			}

			var pi = GetTemplateMember(node.GetType(), member);
			if (pi == null)
				return null;
			var value = pi.GetValue(node);
			switch (value)
			{
				case null:
					return null;
				case IDictionary dict:
					var dictKey = Uri.UnescapeDataString(key);
					return dict.Contains(dictKey) ? dict[dictKey] : null;
				case IList list:
					var byKey = list.OfType<ITemplate>().FirstOrDefault(t => t.IsTemplateKeyEqual(key));
					if (byKey != null)
						return byKey;
					return int.TryParse(key, NumberStyles.Integer, CultureInfo.InvariantCulture, out var index) && index >= 0 && index < list.Count && !(list[index] is ITemplate)
						? list[index]
						: null;
				default:
					return key == SingleItemKey ? value : null;
			}
		}

		/// <summary>
		/// The parts of a definition item below it: items of its model collections and dictionaries
		/// and its single nested model parts.
		/// </summary>
		private static IEnumerable<(string member, string key, object child)> GetTemplateChildren(object node)
		{
			foreach (var pi in GetTemplateMembers(node.GetType()))
			{
				object value;
				try
				{
					value = pi.GetValue(node);
				}
				catch (TargetInvocationException)
				{
					continue;
				}
				switch (value)
				{
					case null:
						break;
					case IDictionary dict:
						foreach (DictionaryEntry e in dict)
						{
							if (e.Value != null && IsTemplateNode(e.Value.GetType()))
								yield return (pi.Name, Uri.EscapeDataString(Convert.ToString(e.Key, CultureInfo.InvariantCulture)), e.Value);
						}
						break;
					case IList list:
						for (int i = 0; i < list.Count; i++)
						{
							var child = list[i];
							if (child == null || !IsTemplateNode(child.GetType()))
								continue;
							yield return (pi.Name, child is ITemplate t ? t.TemplateKey : i.ToString(CultureInfo.InvariantCulture), child);
						}
						break;
					default:
						if (IsTemplateNode(value.GetType()))
							yield return (pi.Name, SingleItemKey, value);
						break;
				}
			}
		}

		private static readonly Dictionary<Type, PropertyInfo[]> _templateMembers = new Dictionary<Type, PropertyInfo[]>();

		private static PropertyInfo[] GetTemplateMembers(Type type)
		{
			lock (_templateMembers)
			{
				if (!_templateMembers.TryGetValue(type, out var members))
				{
					members = type.GetProperties(BindingFlags.Public | BindingFlags.Instance)
						.Where(pi => pi.CanRead && pi.GetIndexParameters().Length == 0
							&& pi.GetCustomAttribute<System.Runtime.Serialization.DataMemberAttribute>() != null
							&& !(type == typeof(MobileObjectView) && pi.Name == nameof(MobileObjectView.ViewTabs))
							&& IsTemplateMemberType(pi.PropertyType))
						.ToArray();
					_templateMembers[type] = members;
				}
				return members;
			}
		}

		private static PropertyInfo GetTemplateMember(Type type, string name)
		{
			return GetTemplateMembers(type).FirstOrDefault(pi => pi.Name == name);
		}

		private static bool IsTemplateMemberType(Type type)
		{
			if (type.IsGenericType)
			{
				var def = type.GetGenericTypeDefinition();
				var args = type.GetGenericArguments();
				if (def == typeof(List<>))
					return IsTemplateNode(args[0]);
				if (def == typeof(Dictionary<,>))
					return IsTemplateNode(args[1]);
				return false;
			}
			return IsTemplateNode(type);
		}

		/// <summary>
		/// Parts of the model (classes of this namespace) are walked; values are not.
		/// </summary>
		private static bool IsTemplateNode(Type type)
		{
			return type.IsClass && type != typeof(string) && type.Namespace == typeof(MobileApplication).Namespace;
		}
	}
}
