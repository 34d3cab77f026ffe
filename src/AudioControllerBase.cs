using System;
using System.Collections.Generic;
using UnityEngine;

namespace OBTAVEL.Audio
{
    /// <summary>
    /// The module's start: the host adds it to a GameObject, and it plays handlers on the groups it
    /// holds by name.
    /// </summary>
    public class AudioControllerBase : MonoBehaviour
    {
        private static AudioControllerBase running;
        private readonly Dictionary<string, AudioStreamContainer> groups = new Dictionary<string, AudioStreamContainer>();

        private void Awake()
        {
            running = this;
        }

        /// <summary>
        /// True while the running controller exists.
        /// </summary>
        public static bool IsValidPlay()
        {
            return running;
        }

        public static void LogMessage(string msg)
        {
            if (OBTAVELSettings.settings.audio_controller_debug)
                Debug.Log("AudioController: " + msg);
        }

        /// <summary>
        /// The group of that name, made on first call with these settings (defaults when null).
        /// </summary>
        public AudioStreamContainer GetGroup(string name, AudioGroupSettings settings = null)
        {
            if (!groups.TryGetValue(name, out AudioStreamContainer group))
            {
                group = new AudioStreamContainer(settings ?? new AudioGroupSettings(), name);
                groups.Add(name, group);
            }
            return group;
        }

        /// <summary>
        /// Plays on an idle pooled stream of the group, or on the caller's own source. One clip with
        /// no intervals and repeats <= 1 plays on its own (looping natively when repeats < 0);
        /// anything else plays as a sequence.
        /// </summary>
        public PlayingSound Play(AudioStreamContainer group, AudioHandler handler, AudioSource source = null)
        {
            if (handler.audio_clips == null || !Array.Exists(handler.audio_clips, clip => clip))
            {
                Debug.LogError("AudioController: no clip to play on group " + group.stream_type_name);
                return PlayingSound.Empty;
            }
            if (group.Solo)
                group.StopSounds();

            AudioStream stream = source ? new AudioStream(source, group, true) : group.GetEmpty();
            bool firstOnly = handler.audio_clips.Length == 1 && (handler.intervals == null || handler.intervals.Length == 0) && handler.repeats <= 1;
            return stream.Play(handler, firstOnly);
        }
    }
}
