namespace Evdanex.AppStudio.Extensions
{
    public static partial class ClassExtensions
    {
        /// <summary>
        /// An unsigned 8-bit PCM sample as a float in -1..1 (<see cref="MediaPlayer.Pcm8ToFloat(byte)"/>).
        /// </summary>
        public static float Pcm8ToFloat(this byte pcm8) => MediaPlayer.Pcm8ToFloat(pcm8);

        /// <summary>
        /// A 16-bit PCM sample as a float in -1..1 (<see cref="MediaPlayer.Pcm16ToFloat(short)"/>).
        /// </summary>
        public static float Pcm16ToFloat(this short pcm16) => MediaPlayer.Pcm16ToFloat(pcm16);
    }
}
