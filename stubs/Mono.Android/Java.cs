// Stand-in for the Java side of Mono.Android (Java.Lang, Java.IO, Java.Nio): the Android
// workload is not on this machine. Only the members the program calls.
using System;
using System.IO;

namespace Java.Lang
{
	/// <summary>Base of the Android objects: a wrapper that can be disposed.</summary>
	public class Object : IDisposable
	{
		public virtual void Dispose()
		{
		}
	}

	public static class JavaSystem
	{
		/// <summary>Ends the process with the code, as System.exit does on the phone.</summary>
		public static void Exit(int status)
		{
			Environment.Exit(status);
		}
	}
}

namespace Java.IO
{
	public class File : Java.Lang.Object
	{
		public File(string pathname)
		{
			Path = pathname;
		}

		public string Path { get; }

		public string AbsolutePath => System.IO.Path.GetFullPath(Path);

		/// <summary>Gives the owner read access; false when the file is not there.</summary>
		public bool SetReadable(bool readable)
		{
			if (!System.IO.File.Exists(Path))
				return false;
			if (!OperatingSystem.IsWindows())
			{
				var mode = System.IO.File.GetUnixFileMode(Path);
				mode = readable ? mode | UnixFileMode.UserRead : mode & ~UnixFileMode.UserRead;
				System.IO.File.SetUnixFileMode(Path, mode);
			}
			return true;
		}
	}
}

namespace Java.Nio
{
	/// <summary>A byte buffer in the device's (little-endian) order, as MediaCodec hands them out.</summary>
	public class ByteBuffer : Java.Lang.Object
	{
		private readonly byte[] _data;

		public ByteBuffer(int capacity)
		{
			_data = new byte[capacity];
		}

		public int Capacity => _data.Length;

		internal byte[] Array => _data;

		public sbyte Get(int index) => unchecked((sbyte)_data[index]);

		public short GetShort(int index) => BitConverter.ToInt16(_data, index);

		public float GetFloat(int index) => BitConverter.ToSingle(_data, index);
	}
}
