/*
 * Plays audio on Android by streaming 32-bit float samples into an AudioTrack, and reports the
 * device's audio outputs. OnLoaded rebuilds the track for the loaded media's sample rate and
 * channel count. OnPlay, OnPause and OnStop drive that track and open or close an async gate. A
 * single background loop, started on the first play, waits on the gate, fills a pooled buffer and
 * writes it to whichever track is current. One lock guards the track and the started flag across
 * the callbacks and the loop.
 */
using Android.Media;
using Evdanex.AppStudio.Extensions;
using System;
using System.Buffers;
using System.Linq;
using System.Threading.Tasks;
using Evdanex.AppStudio.IO;
using NLog;
using Application = Android.App.Application;
using MediaPlayer = Evdanex.AppStudio.Extensions.MediaPlayer;
using MediaSource = Evdanex.AppStudio.Runtime.Media.MediaSource;
using Evdanex.AppStudio.Threading;
using DeviceInfo = Evdanex.AppStudio.Runtime.Model.DeviceInfo;

namespace Evdanex.AppStudio.Platform.Extensions
{
    internal class PlatformMediaPlayer : MediaPlayer
    {
        /// <summary>
        /// Shared between the play, pause, stop and load callbacks and the background write loop,
        /// so the track can be swapped while the loop runs.
        /// </summary>
        private readonly object _lockAudio = new object();
        private AudioTrack _at;
        /// <summary>
        /// Starts closed. It is set while playing and reset on pause or stop, so the write loop
        /// waits instead of writing.
        /// </summary>
        private readonly AsyncManualResetEvent _allowPlay = new AsyncManualResetEvent(false);    
        private static readonly Logger Log = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Makes sure PlayActionAsync is launched only once per instance; after that, the loop is
        /// never stopped, only gated.
        /// </summary>
        private bool _isPlayTaskStarted;
        private int _minBuffSize;

        public PlatformMediaPlayer(MediaManager mm, string name) : base(mm, name)
        {
        }

        protected override Task<MediaSource> ConvertFileAsync(SmartFile smartFile)
        {
            // No conversion is done; the file is wrapped directly as a source.
            return Task.FromResult((MediaSource)new FileMediaSource(smartFile));
        }

        protected override void OnLoaded()
        {  
            lock (_lockAudio)
            {
                // Releases the previous track before building one that matches the newly loaded
                // media's format.
                _at?.Release();


                // One to eight channels map to a channel mask; any other count gives
                // ChannelOut.None.
                var audioChannelCount = MediaInfo.ChannelCount switch
                {
                    1 => ChannelOut.Mono,
                    2 => ChannelOut.Stereo,
                    3 => ChannelOut.Stereo | ChannelOut.FrontCenter,
                    4 => ChannelOut.Quad,
                    5 => ChannelOut.Quad | ChannelOut.FrontCenter,
                    6 => ChannelOut.FivePointOne,
                    7 => ChannelOut.FivePointOne | ChannelOut.BackCenter,
                    8 => ChannelOut.SevenPointOneSurround,
                    _ => ChannelOut.None
                };
                var encoding = Encoding.PcmFloat;

                // Android reports the smallest byte size a streaming track of this rate, mask and
                // float encoding needs, for example for 44100 Hz stereo; the track is built with
                // exactly that size.
                _minBuffSize = AudioTrack.GetMinBufferSize((int)MediaInfo.SampleRate, audioChannelCount, Encoding.PcmFloat);

                _at = new AudioTrack.Builder()
                    .SetTransferMode(AudioTrackMode.Stream)
                    .SetAudioAttributes(new AudioAttributes.Builder()
                        .SetUsage(AudioUsageKind.Media)
                        .SetContentType(AudioContentType.Music)
                        .Build())
                    .SetAudioFormat(new AudioFormat.Builder()
                        .SetEncoding(encoding)
                        .SetSampleRate((int)MediaInfo.SampleRate)
                        .SetChannelMask(audioChannelCount)
                        .Build())
                    .SetBufferSizeInBytes(_minBuffSize)
                    .Build();

                var state = _at.State;
            }
        }

        private async Task PlayActionAsync()
        {
            // 500 frames of interleaved samples per write, so stereo gives 1000 floats and 5.1
            // gives 3000.
            var writeBuffSize = 500 * MediaInfo.ChannelCount;
            while (true)
            {
                await _allowPlay.WaitAsync().ConfigureAwait(false);
                // Rent may hand back a longer array; only the first writeBuffSize entries are
                // filled and written.
                var writeBuff = ArrayPool<float>.Shared.Rent(writeBuffSize);
                try
                {
                    FillOutputBuffer(writeBuff, writeBuffSize);

                    AudioTrack at;
                    // Reads the track under the lock so that a track replaced by OnLoaded is
                    // picked up on the next pass; the write itself runs outside the lock and does
                    // not hold up the callbacks.
                    lock (_lockAudio)
                    {
                        at = _at;
                    }

                    // Blocking mode returns only once the whole chunk is queued, which paces the
                    // loop to the playback rate.
                    await at.WriteAsync(writeBuff, 0, writeBuffSize, WriteMode.Blocking).ConfigureAwait(false);
                }
                finally
                {
                    ArrayPool<float>.Shared.Return(writeBuff);
                }
            }
        }

        protected override void OnPlay()
        {
            lock (_lockAudio)
            {
                // Nothing can play until OnLoaded has built a track.
                if (_at == null)
                    return;

                _at.Play();
                _allowPlay.Set();

                StartBuffering();
                // A later play only reopens the gate, and the existing loop resumes from its wait.
                if (_isPlayTaskStarted) return;

                _isPlayTaskStarted = true;
                SmartDispatcher.RunDetachedTask(PlayActionAsync);
            }
        }

        protected override void OnPause()
        {
            lock (_lockAudio)
            {
                if (_at == null)
                    return;

                _at.Pause();
                // Closing the gate parks the loop at its next WaitAsync; a write already in
                // progress still finishes.
                _allowPlay.Reset();
            }
        }

        protected override void OnStop()
        {
            lock (_lockAudio)
            {
                if (_at == null)
                    return;

                _at.Stop();
                _allowPlay.Reset();
            }
        }

        #region Device

        public override async Task<DeviceInfo> GetOutputDeviceAsync()
        {
            // Awaiting a task that is already complete only satisfies the async signature; the
            // work below runs synchronously.
            await Task.CompletedTask.ConfigureAwait(false);
            var devices = GetOutputDevices();
            if (devices == null)
            {
                return null;
            }
            // Prefers the last listed output that is not built in, such as USB or HDMI, over the
            // speaker. If there is none, it falls back to the last output of any kind, or null
            // when the list is empty.
            var device = devices.LastOrDefault(i => i.Type != "Builtin");
            if (device != null)
            {
                return device;
            }

            device = devices.LastOrDefault();
            return device;
        }

        public static DeviceInfo[] GetOutputDevices()
        {
            var service = Application.Context.GetSystemService(Android.Content.Context.AudioService);

            // The manager wrapper is disposed when the method returns.
            using var manager = (AudioManager)service;
            var outputs = manager?.GetDevices(Android.Media.GetDevicesTargets.Outputs);

            if (outputs == null)
            {
                // The message names whichever was null: the AudioManager itself or its device
                // list.
                Log.Info($"OutputDevice: {(manager == null ? "AudioManager" : "Devices")} == null");
                return null;
            }

            var list = new System.Collections.Generic.List<DeviceInfo>();
            foreach (var output in outputs)
            {
                var device = new DeviceInfo
                {
                    Id = output.Id.ToString(),
                    Address = output.Address,
                    Name = output.ProductName ?? ""
                };

                Log.Info($"OutputDevice: Id={output.Id}, Type={output.Type}, ProductName='{output.ProductName}', Address='{output.Address}'");
                // Output types not listed here leave Type unassigned, but the device is still
                // added.
                switch (output.Type)
                {
                    case AudioDeviceType.BuiltinEarpiece:
                    case AudioDeviceType.BuiltinSpeaker:
                    case AudioDeviceType.BuiltinSpeakerSafe:
                        device.Type = "Builtin";
                        break;
                    case AudioDeviceType.BluetoothA2dp:
                        device.Type = "Bluetooth";
                        break;
                    case AudioDeviceType.BluetoothSco:
                    case AudioDeviceType.Telephony:
                        // Bluetooth SCO and telephony outputs are skipped and never returned.
                        continue;
                    case AudioDeviceType.UsbAccessory:
                    case AudioDeviceType.UsbDevice:
                    case AudioDeviceType.UsbHeadset:
                        device.Type = "Usb";
                        break;
                    case AudioDeviceType.Hdmi:
                    case AudioDeviceType.HdmiArc:
                        device.Type = "Hdmi";
                        break;
                }

                list.Add(device);
            }

            return list.ToArray();
        }

        #endregion	
    }
}
