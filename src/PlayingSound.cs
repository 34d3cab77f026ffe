/*
 * A handle that forwards mute, volume, playing state, pause and stop to one AudioStream. Every
 * member first checks that stream for null, so the shared Empty instance, built without a stream,
 * can be called like any other.
 */
namespace OBTAVEL.Audio
{
    /// <summary>
    /// The handle of one playing sound; Empty, given when a play fails, does nothing and answers
    /// false or 0.
    /// </summary>
    public sealed class PlayingSound : IAudioStream
    {
        /// <summary>
        /// One instance, shared by every failed play; its readonly stream stays null for its whole
        /// life.
        /// </summary>
        public static readonly PlayingSound Empty = new PlayingSound(null);

        public readonly AudioStream stream;

        /// <summary>
        /// Internal, so only code in this assembly, such as AudioControllerBase.Play, can make a
        /// handle.
        /// </summary>
        internal PlayingSound(AudioStream stream)
        {
            this.stream = stream;
        }

        public bool mute
        {
            get => stream != null && stream.mute;
            set
            {
                if (stream != null)
                    stream.mute = value;
            }
        }

        public float volume
        {
            get => stream != null ? stream.volume : 0f;
            set
            {
                if (stream != null)
                    stream.volume = value;
            }
        }

        public bool IsPlaying()
        {
            return stream != null && stream.IsPlaying();
        }

        public void Pause(bool pause)
        {
            stream?.Pause(pause);
        }

        public void Stop()
        {
            stream?.Stop();
        }

        public void Stop(float fade_duration)
        {
            stream?.Stop(fade_duration);
        }
    }
}
