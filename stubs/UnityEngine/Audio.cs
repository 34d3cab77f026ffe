// A stand-in for the Unity engine's audio, which is not rebuilt here: no device is driven and no
// sound is heard; a source only keeps the position and state that Time.Step moves on.
using System.Collections.Generic;
using UnityEngine.Audio;

namespace UnityEngine
{
    public sealed class AudioClip : Object
    {
        internal int frequency;

        public float length { get; private set; }

        /// <summary>
        /// Makes a clip of lengthSamples at frequency; it holds no sample data.
        /// </summary>
        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
        {
            return new AudioClip { name = name, frequency = frequency, length = (float)lengthSamples / frequency };
        }
    }

    public sealed class AudioSource : Component
    {
        private static readonly List<AudioSource> sources = new List<AudioSource>();
        private bool paused;

        public AudioClip clip;
        public float volume = 1f;
        public float pitch = 1f;
        public bool mute;
        public bool loop;
        public bool playOnAwake = true;
        public bool ignoreListenerPause;
        public AudioMixerGroup outputAudioMixerGroup;
        public float time;

        public bool isPlaying { get; private set; }

        /// <summary>
        /// Non-zero while the source stands mid-clip, paused or not.
        /// </summary>
        public int timeSamples { get { return clip ? (int)(time * clip.frequency) : 0; } }

        public AudioSource()
        {
            sources.Add(this);
        }

        /// <summary>
        /// Plays the clip from the time set before.
        /// </summary>
        public void Play()
        {
            isPlaying = clip;
            paused = false;
        }

        public void Stop()
        {
            isPlaying = false;
            paused = false;
            time = 0f;
        }

        public void Pause()
        {
            paused = isPlaying;
            isPlaying = false;
        }

        public void UnPause()
        {
            isPlaying |= paused;
            paused = false;
        }

        /// <summary>
        /// One frame of playback: each playing source moves on by seconds × pitch; at the clip's
        /// end a looping source wraps and any other stops.
        /// </summary>
        internal static void Advance(float seconds)
        {
            foreach (AudioSource source in sources)
            {
                if (!source.isPlaying)
                    continue;
                source.time += seconds * source.pitch;
                if (source.time < source.clip.length)
                    continue;
                if (source.loop)
                    source.time %= source.clip.length;
                else
                    source.Stop();
            }
        }
    }
}

namespace UnityEngine.Audio
{
    public class AudioMixerGroup : Object
    {
    }
}
