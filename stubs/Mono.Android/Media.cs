// Stand-in for Android.Media of Mono.Android: the Android workload is not on this machine.
// A plain audio device: MediaExtractor reads PCM WAV files (other formats fail as on a phone
// without the codec), MediaCodec passes raw PCM through, and AudioTrack plays in real time to
// nowhere, or, when AudioTrack.RecordingDirectory is set, also into a WAV file there.
// Only the members the program calls.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Java.Nio;

namespace Android.Media
{
	public enum Encoding
	{
		Invalid = 0,
		Default = 1,
		Pcm16bit = 2,
		Pcm8bit = 3,
		PcmFloat = 4,
	}

	public enum ChannelOut
	{
		None = 0,
		Mono = 4,
		Stereo = 12,
		FrontCenter = 16,
		Quad = 204,
		FivePointOne = 252,
		BackCenter = 1024,
		SevenPointOneSurround = 6396,
	}

	public enum AudioTrackMode
	{
		Static = 0,
		Stream = 1,
	}

	public enum AudioTrackState
	{
		Uninitialized = 0,
		Initialized = 1,
	}

	public enum AudioUsageKind
	{
		Unknown = 0,
		Media = 1,
	}

	public enum AudioContentType
	{
		Unknown = 0,
		Music = 2,
	}

	public enum WriteMode
	{
		Blocking = 0,
		NonBlocking = 1,
	}

	[Flags]
	public enum GetDevicesTargets
	{
		Inputs = 1,
		Outputs = 2,
		All = 3,
	}

	public enum AudioDeviceType
	{
		Unknown = 0,
		BuiltinEarpiece = 1,
		BuiltinSpeaker = 2,
		BluetoothSco = 7,
		BluetoothA2dp = 8,
		Hdmi = 9,
		HdmiArc = 10,
		UsbDevice = 11,
		UsbAccessory = 12,
		Telephony = 18,
		UsbHeadset = 22,
		BuiltinSpeakerSafe = 24,
	}

	public enum MediaExtractorSeekTo
	{
		PreviousSync = 0,
		NextSync = 1,
		ClosestSync = 2,
	}

	[Flags]
	public enum MediaCodecBufferFlags
	{
		None = 0,
		KeyFrame = 1,
		CodecConfig = 2,
		EndOfStream = 4,
	}

	public class AudioDeviceInfo : Java.Lang.Object
	{
		public int Id { get; set; }
		public AudioDeviceType Type { get; set; }
		public string ProductName { get; set; }
		public string Address { get; set; }
	}

	public class AudioManager : Java.Lang.Object
	{
		/// <summary>The device's outputs: a built-in speaker unless the device lists others.</summary>
		public static List<AudioDeviceInfo> OutputDevices { get; } = new List<AudioDeviceInfo>
		{
			new AudioDeviceInfo { Id = 1, Type = AudioDeviceType.BuiltinSpeaker, ProductName = "Speaker", Address = "" },
		};

		public AudioDeviceInfo[] GetDevices(GetDevicesTargets flags)
		{
			return flags.HasFlag(GetDevicesTargets.Outputs) ? OutputDevices.ToArray() : new AudioDeviceInfo[0];
		}
	}

	public class AudioAttributes : Java.Lang.Object
	{
		public AudioUsageKind Usage { get; private set; }
		public AudioContentType ContentType { get; private set; }

		public class Builder : Java.Lang.Object
		{
			private readonly AudioAttributes _a = new AudioAttributes();

			public Builder SetUsage(AudioUsageKind usage)
			{
				_a.Usage = usage;
				return this;
			}

			public Builder SetContentType(AudioContentType contentType)
			{
				_a.ContentType = contentType;
				return this;
			}

			public AudioAttributes Build() => _a;
		}
	}

	public class AudioFormat : Java.Lang.Object
	{
		public Encoding Encoding { get; private set; } = Encoding.Pcm16bit;
		public int SampleRate { get; private set; }
		public ChannelOut ChannelMask { get; private set; } = ChannelOut.Stereo;

		public int ChannelCount => System.Numerics.BitOperations.PopCount((uint)ChannelMask);

		public class Builder : Java.Lang.Object
		{
			private readonly AudioFormat _f = new AudioFormat();

			public Builder SetEncoding(Encoding encoding)
			{
				_f.Encoding = encoding;
				return this;
			}

			public Builder SetSampleRate(int sampleRate)
			{
				_f.SampleRate = sampleRate;
				return this;
			}

			public Builder SetChannelMask(ChannelOut channelMask)
			{
				_f.ChannelMask = channelMask;
				return this;
			}

			public AudioFormat Build() => _f;
		}
	}

	public class AudioTrack : Java.Lang.Object
	{
		private static int _trackCounter;

		/// <summary>When set, each track also writes what it plays to a WAV file in this folder.</summary>
		public static string RecordingDirectory { get; set; }

		private readonly AudioFormat _format;
		private readonly int _bufferSizeInBytes;
		private readonly object _lock = new object();
		private readonly Stopwatch _clock = new Stopwatch();
		private long _framesPlayed;
		private FileStream _recording;
		private long _recordedBytes;
		private bool _released;

		private AudioTrack(AudioFormat format, int bufferSizeInBytes)
		{
			_format = format;
			_bufferSizeInBytes = bufferSizeInBytes;
		}

		public AudioTrackState State => _released ? AudioTrackState.Uninitialized : AudioTrackState.Initialized;

		public static int GetMinBufferSize(int sampleRateInHz, ChannelOut channelConfig, Encoding audioFormat)
		{
			if (sampleRateInHz <= 0 || channelConfig == ChannelOut.None)
				return -2; // ERROR_BAD_VALUE
			var channels = System.Numerics.BitOperations.PopCount((uint)channelConfig);
			var bytes = audioFormat == Encoding.PcmFloat ? 4 : audioFormat == Encoding.Pcm8bit ? 1 : 2;
			// 20 ms of audio.
			return sampleRateInHz / 50 * channels * bytes;
		}

		public void Play()
		{
			lock (_lock)
			{
				if (_recording == null && RecordingDirectory != null)
				{
					Directory.CreateDirectory(RecordingDirectory);
					var path = Path.Combine(RecordingDirectory, $"track-{Interlocked.Increment(ref _trackCounter)}.wav");
					_recording = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.Read);
					WriteWavHeader();
				}
				_framesPlayed = 0;
				_clock.Restart();
			}
		}

		public void Pause()
		{
			lock (_lock)
				_clock.Stop();
		}

		public void Stop()
		{
			lock (_lock)
			{
				_clock.Stop();
				_recording?.Flush();
			}
		}

		public void Release()
		{
			lock (_lock)
			{
				_released = true;
				_clock.Stop();
				if (_recording != null)
				{
					WriteWavHeader();
					_recording.Dispose();
					_recording = null;
				}
			}
		}

		public override void Dispose()
		{
			Release();
		}

		/// <summary>
		/// Every float is taken, even in non-blocking mode, and the encoding is not checked;
		/// Android may take fewer and rejects float data on a track that is not PCM float.
		/// </summary>
		public async Task<int> WriteAsync(float[] audioData, int offsetInFloats, int sizeInFloats, WriteMode writeMode)
		{
			TimeSpan ahead;
			lock (_lock)
			{
				if (_released)
					return -3; // ERROR_INVALID_OPERATION
				if (_recording != null)
				{
					var bytes = new byte[sizeInFloats * 4];
					Buffer.BlockCopy(audioData, offsetInFloats * 4, bytes, 0, bytes.Length);
					_recording.Write(bytes, 0, bytes.Length);
					_recordedBytes += bytes.Length;
					WriteWavHeader();
				}
				_framesPlayed += sizeInFloats / Math.Max(1, _format.ChannelCount);
				var played = TimeSpan.FromSeconds((double)_framesPlayed / Math.Max(1, _format.SampleRate));
				var buffered = TimeSpan.FromSeconds((double)_bufferSizeInBytes / 4 / Math.Max(1, _format.ChannelCount) / Math.Max(1, _format.SampleRate));
				ahead = played - _clock.Elapsed - buffered;
			}
			// A blocking write returns once the device's buffer has room again: in real time.
			if (writeMode == WriteMode.Blocking && ahead > TimeSpan.Zero)
				await Task.Delay(ahead).ConfigureAwait(false);
			return sizeInFloats;
		}

		private void WriteWavHeader()
		{
			var channels = (short)_format.ChannelCount;
			var rate = _format.SampleRate;
			var end = _recording.Position;
			_recording.Position = 0;
			using (var w = new BinaryWriter(_recording, System.Text.Encoding.ASCII, true))
			{
				w.Write(System.Text.Encoding.ASCII.GetBytes("RIFF"));
				w.Write((int)(36 + _recordedBytes));
				w.Write(System.Text.Encoding.ASCII.GetBytes("WAVEfmt "));
				w.Write(16);
				w.Write((short)3); // IEEE float
				w.Write(channels);
				w.Write(rate);
				w.Write(rate * channels * 4);
				w.Write((short)(channels * 4));
				w.Write((short)32);
				w.Write(System.Text.Encoding.ASCII.GetBytes("data"));
				w.Write((int)_recordedBytes);
			}
			_recording.Position = Math.Max(end, 44);
		}

		public class Builder : Java.Lang.Object
		{
			private AudioFormat _format = new AudioFormat();
			private int _bufferSizeInBytes;

			/// <summary>
			/// The mode is ignored in this stub, so a static track streams like any other; Android
			/// keeps the mode it is given.
			/// </summary>
			public Builder SetTransferMode(AudioTrackMode mode) => this;

			/// <summary>
			/// The attributes are dropped in this stub; Android applies them to the track.
			/// </summary>
			public Builder SetAudioAttributes(AudioAttributes attributes) => this;

			public Builder SetAudioFormat(AudioFormat format)
			{
				_format = format;
				return this;
			}

			public Builder SetBufferSizeInBytes(int bufferSizeInBytes)
			{
				_bufferSizeInBytes = bufferSizeInBytes;
				return this;
			}

			public AudioTrack Build()
			{
				// An unset rate or buffer size throws in this stub, unlike Android, which falls
				// back to the device's rate and a minimum buffer.
				if (_format.SampleRate <= 0 || _bufferSizeInBytes <= 0)
					throw new InvalidOperationException("Invalid audio buffer size or sample rate.");
				return new AudioTrack(_format, _bufferSizeInBytes);
			}
		}
	}

	public class MediaFormat : Java.Lang.Object
	{
		public const string KeyMime = "mime";

		private readonly Dictionary<string, object> _values = new Dictionary<string, object>();

		internal void Set(string name, object value) => _values[name] = value;

		public bool ContainsKey(string name) => _values.ContainsKey(name);

		public int GetInteger(string name) => Convert.ToInt32(Get(name));

		public long GetLong(string name) => Convert.ToInt64(Get(name));

		public string GetString(string name) => _values.TryGetValue(name, out var v) ? (string)v : null;

		private object Get(string name)
		{
			// A missing key throws InvalidCastException in this stub; Android throws
			// NullPointerException there.
			if (!_values.TryGetValue(name, out var v))
				throw new InvalidCastException("No value for " + name);
			return v;
		}
	}

	/// <summary>Reads the PCM track of a RIFF WAVE file.</summary>
	public class MediaExtractor : Java.Lang.Object
	{
		private byte[] _data;
		private int _position;
		private int _lastReadSize;
		private int _frameSize;
		private int _sampleRate;
		private MediaFormat _format;
		private int _selectedTrack = -1;

		public int TrackCount => _format == null ? 0 : 1;

		public long SampleTime => _data == null || _position >= _data.Length || _selectedTrack < 0 ? -1 : (long)(_position / _frameSize) * 1000000L / _sampleRate;

		public void SetDataSource(string path)
		{
			var bytes = File.ReadAllBytes(path);
			if (bytes.Length < 12 || System.Text.Encoding.ASCII.GetString(bytes, 0, 4) != "RIFF" || System.Text.Encoding.ASCII.GetString(bytes, 8, 4) != "WAVE")
				throw new IOException("Failed to instantiate extractor.");
			short formatTag = 0, channels = 0, bits = 0;
			int rate = 0;
			var p = 12;
			while (p + 8 <= bytes.Length)
			{
				var id = System.Text.Encoding.ASCII.GetString(bytes, p, 4);
				var size = BitConverter.ToInt32(bytes, p + 4);
				var body = p + 8;
				if (id == "fmt ")
				{
					formatTag = BitConverter.ToInt16(bytes, body);
					channels = BitConverter.ToInt16(bytes, body + 2);
					rate = BitConverter.ToInt32(bytes, body + 4);
					bits = BitConverter.ToInt16(bytes, body + 14);
				}
				else if (id == "data")
				{
					var length = Math.Min(size, bytes.Length - body);
					_data = new byte[length];
					Array.Copy(bytes, body, _data, 0, length);
				}
				p = body + size + (size & 1);
			}
			Encoding encoding;
			if (formatTag == 1 && bits == 16)
				encoding = Encoding.Pcm16bit;
			else if (formatTag == 1 && bits == 8)
				encoding = Encoding.Pcm8bit;
			else if (formatTag == 3 && bits == 32)
				encoding = Encoding.PcmFloat;
			else
				throw new IOException("Failed to instantiate extractor.");
			if (_data == null || channels <= 0 || rate <= 0)
				throw new IOException("Failed to instantiate extractor.");
			_frameSize = channels * bits / 8;
			_sampleRate = rate;
			_format = new MediaFormat();
			_format.Set(MediaFormat.KeyMime, "audio/raw");
			_format.Set("sample-rate", rate);
			_format.Set("channel-count", (int)channels);
			_format.Set("pcm-encoding", (int)encoding);
			_format.Set("durationUs", (long)(_data.Length / _frameSize) * 1000000L / rate);
		}

		public MediaFormat GetTrackFormat(int index)
		{
			if (index != 0 || _format == null)
				throw new ArgumentOutOfRangeException(nameof(index));
			return _format;
		}

		public void SelectTrack(int index)
		{
			GetTrackFormat(index);
			_selectedTrack = index;
		}

		public int ReadSampleData(ByteBuffer byteBuf, int offset)
		{
			if (_selectedTrack < 0 || _position >= _data.Length)
			{
				_lastReadSize = 0;
				return -1;
			}
			// One read hands out as many whole frames as fit the buffer, where a phone's extractor
			// hands out one sample per read.
			var size = Math.Min(byteBuf.Capacity - offset, _data.Length - _position);
			size -= size % _frameSize;
			Array.Copy(_data, _position, byteBuf.Array, offset, size);
			_lastReadSize = size;
			return size;
		}

		public bool Advance()
		{
			_position += _lastReadSize;
			_lastReadSize = 0;
			return _position < _data.Length;
		}

		public void SeekTo(long timeUs, MediaExtractorSeekTo mode)
		{
			// The mode is ignored: the position lands on the exact frame for the time, clamped to
			// the data's end.
			var frame = timeUs * _sampleRate / 1000000L;
			_position = (int)Math.Min(frame * _frameSize, _data?.Length ?? 0);
			_lastReadSize = 0;
		}
	}

	/// <summary>A decoder for raw PCM ("audio/raw"): the queued input comes out unchanged.</summary>
	public class MediaCodec : Java.Lang.Object
	{
		private const int BufferCount = 4;
		private const int BufferSize = 16384;

		private readonly ByteBuffer[] _buffers = new ByteBuffer[BufferCount];
		private readonly Queue<int> _free = new Queue<int>();
		private readonly Queue<(int Index, BufferInfo Info)> _output = new Queue<(int, BufferInfo)>();
		private readonly object _lock = new object();
		private MediaFormat _format;
		private bool _started;

		private MediaCodec()
		{
			for (var i = 0; i < BufferCount; i++)
				_buffers[i] = new ByteBuffer(BufferSize);
		}

		public static MediaCodec CreateDecoderByType(string type)
		{
			if (type != "audio/raw")
				throw new IOException("No decoder for " + type);
			return new MediaCodec();
		}

		public void Configure(MediaFormat format, object surface, object crypto, int flags)
		{
			_format = format;
		}

		public void Start()
		{
			lock (_lock)
			{
				_free.Clear();
				_output.Clear();
				for (var i = 0; i < BufferCount; i++)
					_free.Enqueue(i);
				_started = true;
			}
		}

		public void Stop()
		{
			lock (_lock)
			{
				_started = false;
				Monitor.PulseAll(_lock);
			}
		}

		/// <summary>Drops the queued input and output: every buffer is the codec's again.</summary>
		public void Flush()
		{
			lock (_lock)
			{
				_free.Clear();
				_output.Clear();
				for (var i = 0; i < BufferCount; i++)
					_free.Enqueue(i);
				Monitor.PulseAll(_lock);
			}
		}

		/// <summary>A free input buffer, waiting up to the timeout for one; -1 when none comes.</summary>
		public int DequeueInputBuffer(long timeoutUs)
		{
			lock (_lock)
			{
				if (_started && _free.Count == 0 && timeoutUs != 0)
					Monitor.Wait(_lock, timeoutUs < 0 ? Timeout.Infinite : (int)Math.Max(1, timeoutUs / 1000));
				// After Stop this gives -1 in this stub, unlike Android, which throws
				// IllegalStateException.
				return _started && _free.Count > 0 ? _free.Dequeue() : -1;
			}
		}

		public ByteBuffer GetInputBuffer(int index) => _buffers[index];

		public void QueueInputBuffer(int index, int offset, int size, long presentationTimeUs, MediaCodecBufferFlags flags)
		{
			lock (_lock)
			{
				_output.Enqueue((index, new BufferInfo { Offset = offset, Size = size, PresentationTimeUs = presentationTimeUs, Flags = flags }));
				Monitor.PulseAll(_lock);
			}
		}

		/// <summary>The next output buffer, waiting up to the timeout for one; -1 (try again later) when none comes.</summary>
		public int DequeueOutputBuffer(BufferInfo info, long timeoutUs)
		{
			lock (_lock)
			{
				if (_started && _output.Count == 0 && timeoutUs != 0)
					Monitor.Wait(_lock, timeoutUs < 0 ? Timeout.Infinite : (int)Math.Max(1, timeoutUs / 1000));
				if (!_started || _output.Count == 0)
					return -1; // INFO_TRY_AGAIN_LATER
				var o = _output.Dequeue();
				info.Offset = o.Info.Offset;
				info.Size = o.Info.Size;
				info.PresentationTimeUs = o.Info.PresentationTimeUs;
				info.Flags = o.Info.Flags;
				// An empty output buffer goes back to the free queue here already, unlike Android,
				// where only ReleaseOutputBuffer returns it.
				if (o.Info.Size == 0)
				{
					_free.Enqueue(o.Index);
					Monitor.PulseAll(_lock);
				}
				return o.Index;
			}
		}

		public ByteBuffer GetOutputBuffer(int index) => _buffers[index];

		public MediaFormat GetOutputFormat(int index) => _format;

		public void ReleaseOutputBuffer(int index, bool render)
		{
			lock (_lock)
			{
				_free.Enqueue(index);
				Monitor.PulseAll(_lock);
			}
		}

		public class BufferInfo : Java.Lang.Object
		{
			public int Offset { get; set; }
			public int Size { get; set; }
			public long PresentationTimeUs { get; set; }
			public MediaCodecBufferFlags Flags { get; set; }
		}
	}
}
