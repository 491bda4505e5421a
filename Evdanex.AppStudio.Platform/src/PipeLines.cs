using System.Linq;
using System.Threading.Tasks;
using Evdanex.AppStudio.IO;
using Xamarin.Essentials;

namespace Evdanex.AppStudio.Platform.Extensions
{
	/// <summary>
	/// Hand-offs to the phone's own apps that come back with a result.
	/// </summary>
	internal static class PipeLines
	{
		/// <summary>
		/// Opens the phone's file picker over the activity for one file of the content types (any
		/// file when none are given). Gives null when the user cancels.
		/// </summary>
		public static async Task<SmartFile> GetSingleFile(string[] contentTypes, Android.App.Activity activity)
		{
			var types = contentTypes?.Where(ct => !string.IsNullOrEmpty(ct)).ToArray();
			var options = new PickOptions
			{
				FileTypes = types == null || types.Length == 0 ? null : new FilePickerFileType(types),
			};
			var result = await FilePicker.PickAsync(options).ConfigureAwait(false);
			if (result == null)
				return null;
			return SmartFile.CreateFromPath(result.FullPath, result.FileName);
		}
	}
}
