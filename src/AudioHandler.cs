using System;
using UnityEngine;
using UnityEngine.Audio;

namespace OBTAVEL.Audio
{
    /// <summary>
    /// What to play and how. intervals[i] is the wait before audio_clips[i]; repeats 0 or 1 plays
    /// once, n > 1 n times and a negative value until stopped.
    /// </summary>
    [Serializable]
    public class AudioHandler
    {
        public AudioClip[] audio_clips;
        public float[] intervals;
        public int repeats = 0;
        public float volume = 1f;
        public float pitch = 1f;
        public float start_time = 0f;
        public bool ignore_pause = false;
        public AudioMixerGroup mixer_group;
        /// <summary>
        /// A one-shot gets the end monitor that completes it.
        /// </summary>
        public bool managed_call_stop = true;
        public Action complete_action;
        public Action stop_action;

        public bool Loop()
        {
            return repeats < 0;
        }

        /// <summary>
        /// One round, each clip's length at the pitch plus every interval, times repeats where
        /// repeats > 1.
        /// </summary>
        public float CalculateFullLength()
        {
            float round = 0f;
            foreach (AudioClip clip in audio_clips)
            {
                if (clip)
                    round += clip.length / Mathf.Abs(pitch);
            }
            if (intervals != null)
            {
                foreach (float interval in intervals)
                    round += interval;
            }
            return repeats > 1 ? round * repeats : round;
        }
    }
}
