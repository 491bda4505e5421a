/*
 * Carries a device's id, name, address and type; Type is a free string that starts as TypeOther,
 * and the constants give the named values.
 */
using System.Diagnostics;

namespace Evdanex.AppStudio.Runtime.Model
{
	[DebuggerDisplay("{Type}: {Name}")]
	public class DeviceInfo
	{
		public const string TypeOther = "Other";
		public const string TypeBuiltin = "Builtin";
		public const string TypeBluetooth = "Bluetooth";
		public const string TypeUsb = "Usb";
		public const string TypeHdmi = "Hdmi";

		public string Id { get; set; }
		public string Name { get; set; }
		public string Address { get; set; }
		public string Type { get; set; } = TypeOther;
	}
}
