using System.Threading.Tasks;

namespace Evdanex.AppStudio.Runtime
{
	/// <summary>
	/// A source of record values for the designer's views: its data context and typed reads by
	/// property name. DataItem implements it.
	/// </summary>
	public interface IHasDataItem
	{
		object DataContext { get; }
		MobileHost MobileHost { get; }
		Task<string> GetStringAsync(string name);
		Task<bool> GetBooleanAsync(string name);
	}
}
