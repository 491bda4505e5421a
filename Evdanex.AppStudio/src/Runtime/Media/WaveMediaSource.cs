/*
 * Parses a RIFF/WAVE file held in a byte array. The constructor checks the headers, reads the PCM
 * format chunk into a MediaInfo, skips other chunks up to the data chunk, and records where the
 * samples start and how many bytes they span. FillBufferAsync then converts samples to floats on
 * demand and wraps to the start of the data at its end, so the source plays in a loop. Reset
 * rewinds to the first sample. Only 8- and 16-bit samples are decoded; for other sizes each value
 * is 0 and the position does not move.
 */
using System;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using Evdanex.AppStudio.Extensions;

namespace Evdanex.AppStudio.Runtime.Media
{
    public class WaveMediaSource : MediaSource
    {
        private readonly int _dataSize;
        private readonly int _dataStart;
        private int _dataIndex;

        private readonly byte[] _data;

        public WaveMediaSource(byte[] data)
        {
            _data = data;

            var mi=new MediaInfo();

            using (var mem = new MemoryStream(data))
            {
                using (var br = new BinaryReader(mem, Encoding.ASCII))
                {
                    if (new string(br.ReadChars(4)) != "RIFF")
                    {
                        throw new InvalidOperationException("'RIFF' expected");
                    }
                    var fileSize=br.ReadInt32();
                    // The RIFF size counts everything after its own 8-byte header.
                    if (fileSize != data.Length-8)
                    {
                        throw new InvalidOperationException("invalid fileSize");
                    }
                    if (new string(br.ReadChars(4)) != "WAVE")
                    {
                        throw new InvalidOperationException("'WAVE' expected");
                    }

                    if (new string(br.ReadChars(4)) != "fmt ")
                    {
                        throw new InvalidOperationException("'fmt ' expected");
                    }

                    var fmtSize = br.ReadInt32();
                    var audioFormat=br.ReadInt16();
                    // Format code 1 is uncompressed PCM; any other code is rejected.
                    if (audioFormat != 1)
                    {
                        throw new InvalidOperationException("PCM expected");
                    }

                    mi.ChannelCount = br.ReadInt16();
                    mi.SampleRate = br.ReadInt32();
                    mi.BytesPerSecond = br.ReadInt32();
                    // This is the WAVE block-align field: the bytes in one frame across all
                    // channels.
                    mi.BytesPerSample = br.ReadInt16();
                    mi.BitsPerSample = br.ReadInt16();
                    // Skip any format bytes beyond the 16 read above, plus the pad byte of an odd size.
                    br.BaseStream.Seek(fmtSize - 16 + (fmtSize & 1), SeekOrigin.Current);

                    if (mi.ChannelCount <= 0 || mi.SampleRate <= 0 || mi.BytesPerSample <= 0 || mi.BitsPerSample <= 0
                        || mi.ChannelCount * mi.SampleRate > int.MaxValue)
                    {
                        throw new InvalidOperationException("invalid format");
                    }

                    // Skip any chunks that come before the data chunk.
                    var chunkId = new string(br.ReadChars(4));
                    while (chunkId.Length == 4 && chunkId != "data")
                    {
                        var chunkSize = br.ReadInt32();
                        // The chunk size is read as unsigned and rounded up to an even number, as
                        // RIFF chunks are padded to an even length.
                        br.BaseStream.Seek((long)(uint)chunkSize + (chunkSize & 1), SeekOrigin.Current);
                        chunkId = new string(br.ReadChars(4));
                    }
                    if (chunkId != "data")
                    {
                        throw new InvalidOperationException("'data' expected");
                    }

                    _dataSize = br.ReadInt32();

                    // The data must hold at least one sample and fit in the bytes after the
                    // data chunk header.
                    if (_dataSize < (mi.BitsPerSample + 7) / 8 || _dataSize > data.Length - br.BaseStream.Position)
                    {
                        throw new InvalidOperationException("invalid dataSize");
                    }

                    // The samples start right after the data chunk header.
                    _dataStart = (int)br.BaseStream.Position;
                    _dataIndex = 0;
                }
            }
            // For example, 176400 data bytes with a block align of 4 at 44100 Hz give 176400 / (4
            // × 44100) = 1 second.
            mi.Duration = TimeSpan.FromSeconds(_dataSize / (mi.BytesPerSample * mi.SampleRate));
            MediaInfo = mi;

            // Counts every channel's sample separately, to match the interleaved count
            // AdvanceSample uses. For example, 176400 bytes × 2 channels / 4 = 88200.
            DurationInSamples = _dataSize * mi.ChannelCount / mi.BytesPerSample;
        }

        protected override Task FillBufferAsync(float[] buffer)
        {
            for (var i = 0; i < buffer.Length; i++)
            {
                float x = 0;
                switch (MediaInfo.BitsPerSample)
                {
                    case 8:
                        // Reads one byte and relies on the check after the switch to wrap the
                        // position.
                        x = _data[_dataStart + _dataIndex++].Pcm8ToFloat();
                        break;
                    case 16:
                        // Wraps before the read when fewer than two bytes remain, so an odd data
                        // size never reads past the data.
                        if (_dataIndex + 2 > _dataSize)
                        {
                            _dataIndex = 0;
                        }
                        var pcm16 = BitConverter.ToInt16(_data, _dataStart + _dataIndex);
                        _dataIndex += 2;
                        x = pcm16.Pcm16ToFloat();
                        break;
                }
                // Wraps after the last sample so the next call starts the data again.
                if (_dataIndex >= _dataSize)
                {
                    _dataIndex = 0;
                }
                buffer[i] = x;
            }
            return Task.CompletedTask;
        }

        public override void Reset()
        {
            base.Reset();
            _dataIndex = 0;
        }
    }
}
