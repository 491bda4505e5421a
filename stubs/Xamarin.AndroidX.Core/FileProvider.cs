// Stand-in for AndroidX.Core.Content.FileProvider of Xamarin.AndroidX.Core: the Android workload
// is not on this machine. Only the members the program calls.
using System;
using System.Linq;

namespace AndroidX.Core.Content
{
	public class FileProvider : Java.Lang.Object
	{
		/// <summary>The content URI under which the provider of the authority shares the file.</summary>
		public static Android.Net.Uri GetUriForFile(Android.Content.Context context, string authority, Java.IO.File file)
		{
			if (string.IsNullOrEmpty(authority))
				throw new ArgumentException("Couldn't find meta-data for provider with authority " + authority);
			var path = file.AbsolutePath.Replace('\\', '/').TrimStart('/');
			return Android.Net.Uri.Parse("content://" + authority + "/" + string.Join("/", path.Split('/').Select(Uri.EscapeDataString)));
		}
	}
}
