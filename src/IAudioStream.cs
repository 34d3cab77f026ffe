/*
 * Declares the controls an audio stream offers: mute, volume, play-state query, pausing, and
 * stopping.
 */
namespace OBTAVEL.Audio
{
    public interface IAudioStream
    {
        bool mute { get; set; }
        float volume { get; set; }
        bool IsPlaying();
        void Pause(bool pause);
        void Stop();
        void Stop(float fade_duration);
    }
}
