using Evdanex.AppStudio.Runtime;
using System;
using System.Threading.Tasks;

namespace Evdanex.AppStudio.Model
{
	/// <summary>
	/// Result of EndEditMethod
	/// </summary>
	public class EndEditResult
	{
		/// <summary>
		/// (Optional)  Result of the EndEditMethod. True for success, false for an error.
		/// </summary>
		public bool Result { get; set; }


		/// <summary>
		/// (Optional) Function to execute after <see cref="DataItem.AcceptChangesAsync()"/>.
		/// </summary>
		public Func<Task> EditedTask { get; set; }

		/// <summary>
		/// Creates a new instance of the <see cref="EndEditResult"/> class.
		/// </summary>
		/// <param name="result"></param>
		public EndEditResult(bool result = true)
		{
			// Result defaults to true. EditedTask stays null when nothing must run afterwards.
			Result = result;
		}
	}
}
