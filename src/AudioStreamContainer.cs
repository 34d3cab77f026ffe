/*
 * Manages one named group of AudioStreams: their shared volume and mute, which are persisted in
 * PlayerPrefs, and a pool of AudioSources kept on one GameObject that survives scene loads.
 * GetEmpty reuses an idle pooled stream or creates a new one, which registers itself through
 * BindStream. Queries and stops by clip name first go over the bound streams, then let subscribers
 * of OnSoundPlayingRequest and OnStopSound add to a counter passed by reference. A null name in
 * those events means any sound. Volume changes reach streams through OnGroupVolume, either at once
 * or stepped by a realtime fade.
 */
using UnityEngine;
using System;
using System.Collections.Generic;

namespace OBTAVEL.Audio
{
    public sealed class AudioStreamContainer
    {
        private readonly GameObject src_parent;
        public readonly string stream_type_name;
        /// <summary>
        /// Each PlayerPrefs key is this prefix followed by the group name.
        /// </summary>
        private const string settings_volume_pref = "volume";
        private const string settings_muted_pref = "muted";
        public readonly AudioGroupSettings group_settings;
        private float volume = 1f;
        private bool mute = false;
        private bool solo_playing = false;
        private Coroutine fadeVolumeAction;

        /// <summary>
        /// Subscribers add to counter the sounds they handle under the name, or all of them when
        /// the name is null.
        /// </summary>
        public delegate void CounterCallback(string snd_name, ref int counter);
        private SafeEvent<Action<bool>> groupMuted;

        public event CounterCallback OnSoundPlayingRequest, OnStopSound;
        public event Action<bool> OnGroupMuted
        {
            add => groupMuted += value;
            remove => groupMuted -= value;
        }
        public event Action<float> OnGroupVolumeChanged;

        private List<AudioStream> elements = new List<AudioStream>();
        public AudioStreamContainer(AudioGroupSettings group_settings, string name)
        {
            stream_type_name = name;
            this.group_settings = group_settings;
            solo_playing = group_settings.isSoloGroup;
            // Saved settings load here, and defaults are full volume and unmuted.
            volume = PlayerPrefs.GetFloat(settings_volume_pref + name, 1f);
            mute = PlayerPrefs.GetInt(settings_muted_pref + name, 0) == 1;

            src_parent = new GameObject("[" + name + "] AudioSources");
            GameObject.DontDestroyOnLoad(src_parent);
        }

        public int StopSound(string snd_name, float fade_duration = 0f)
        {
            if (string.IsNullOrEmpty(snd_name))
                return 0;
            AudioControllerBase.LogMessage("StopSound " + snd_name);

            int counter = 0;
            // From the end, since a stopped custom-source stream leaves the list.
            for (int i = elements.Count - 1; i >= 0; i--)
            {
                if (elements[i].IsPlayingClip(snd_name))
                {
                    // With a fade, the stream is counted now but ends later.
                    elements[i].Stop(fade_duration);
                    counter++;
                }
            }

            if (OnStopSound != null)
            {
                try
                {
                    OnStopSound.Invoke(snd_name, ref counter);
                }
                catch (Exception e)
                {
                    Utils.LogException(e, "Audio group " + stream_type_name);
                }
            }
            // The stream matches plus whatever OnStopSound handlers added.
            return counter;
        }

        public bool IsSoundPlaying(string snd_name)
        {
            if (string.IsNullOrEmpty(snd_name))
                return false;

            int found = 0;
            for (int i = 0; i < elements.Count; i++)
            {
                // Returns at the first match, so event subscribers are asked only when no bound
                // stream plays the name.
                if (elements[i].IsPlayingClip(snd_name))
                    return true;
            }

            if (OnSoundPlayingRequest != null)
            {
                try
                {
                    OnSoundPlayingRequest.Invoke(snd_name, ref found);
                }
                catch (Exception e)
                {
                    Utils.LogException(e, "Audio group " + stream_type_name);
                }
            }
            return found > 0;
        }

        public bool IsSoundPlayingAny()
        {
            for (int i = 0; i < elements.Count; i++)
            {
                if (elements[i].IsPlaying())
                    return true;
            }

            int found = 0;
            if (OnSoundPlayingRequest != null)
            {
                try
                {
                    // A null name asks subscribers whether they play anything at all.
                    OnSoundPlayingRequest.Invoke(null, ref found);
                }
                catch (Exception e)
                {
                    Utils.LogException(e, "Audio group " + stream_type_name);
                }
            }
            return found > 0;
        }

        public void StopSounds(float fade_duration = 0f)
        {
            for (int i = elements.Count - 1; i >= 0; i--)
            {
                elements[i].Stop(fade_duration);
            }

            int counter = 0;
            if (OnStopSound != null)
            {
                try
                {
                    // The counter is not read afterwards. It only satisfies the delegate's ref
                    // parameter.
                    OnStopSound.Invoke(null, ref counter);
                }
                catch (Exception e)
                {
                    Utils.LogException(e, "Audio group " + stream_type_name);
                }
            }
        }

        [Obsolete("Use StopSounds() instead")]
        public void Release()
        {
            StopSounds();
        }

        public PlayingSound GetPlaying(string snd_name)
        {
            // Null for an empty name or no match. Only the first matching stream is returned.
            if (string.IsNullOrEmpty(snd_name))
                return null;
            for (int i = 0; i < elements.Count; i++)
                if (elements[i].IsPlayingClip(snd_name))
                    return new PlayingSound(elements[i]);
            return null;
        }

        public IEnumerable<PlayingSound> GetAllPlaying()
        {
            // Lazy: streams are checked while the caller enumerates, not when this is called.
            for (int i = 0; i < elements.Count; i++)
                if (elements[i].IsPlaying())
                    yield return new PlayingSound(elements[i]);
        }

        internal AudioStream GetEmpty()
        {
            for (int i = 0; i < elements.Count; i++)
            {
                // Only pooled streams that are idle are reused, and custom-source streams never
                // are.
                if (!elements[i].custom_source && !elements[i].IsPlaying())
                {
                    return elements[i];
                }
            }
            AudioControllerBase.LogMessage("Creating new stream on group " + stream_type_name);
            // The new stream binds itself in its constructor, so later calls see it. It stays idle
            // until Play.
            return new AudioStream(src_parent.AddComponent<AudioSource>(), this, false);
        }

        internal void BindStream(AudioStream stream)
        {
            elements.Add(stream);
        }

        internal void UnbindStream(AudioStream stream)
        {
            elements.Remove(stream);
        }

        public void Mute(bool param, bool save_settings = false)
        {
            mute = param;

            if (save_settings)
            {
                // Stored as 1 or 0, read back in the constructor.
                PlayerPrefs.SetInt(settings_muted_pref + stream_type_name, param ? 1 : 0);
                NextFrameCall.SavePrefs();
            }

            // Each stream keeps its own mute if it set one.
            for (int i = 0; i < elements.Count; i++)
                elements[i].OnGroupMute(param);

            groupMuted?.Invoke(param);
        }

        public bool IsMusicLike()
        {
            return group_settings.isMusicLike;
        }

        public bool IsMuted()
        {
            return mute;
        }

        public float Volume
        {
            get => volume;
            set => SetVolume(value);
        }

        public void SetVolume(float volume, bool save_settings = false)
        {
            // Setting at once ends a running fade, which would move the volume back to its target.
            CoroutineHandler.Stop(fadeVolumeAction);
            fadeVolumeAction = null;

            if (save_settings)
            {
                PlayerPrefs.SetFloat(settings_volume_pref + stream_type_name, volume);
                NextFrameCall.SavePrefs();
            }

            // Streams receive the raw volume times the group multiplier. For example, 0.5 with a
            // multiplier of 0.8 gives 0.4.
            float new_volume = volume * group_settings.volume_multiplier;
            for (int i = 0; i < elements.Count; i++)
                elements[i].OnGroupVolume(new_volume);

            if (OnGroupVolumeChanged != null)
            {
                try
                {
                    OnGroupVolumeChanged.Invoke(new_volume);
                }
                catch (Exception e)
                {
                    Utils.LogException(e, "Audio group " + stream_type_name);
                }
            }

            // Stored last, so OnGroupVolumeChanged handlers reading Volume still get the old
            // value.
            this.volume = volume;
        }

        public void SetVolume(float volume, float duration, bool save_settings = false)
        {
            if (duration > 0f)
            {
                // The target is saved before the fade runs, so prefs already hold the final
                // volume.
                if (save_settings)
                {
                    PlayerPrefs.SetFloat(settings_volume_pref + stream_type_name, volume);
                    NextFrameCall.SavePrefs();
                }
                CoroutineHandler.Stop(fadeVolumeAction);
                // Any running fade is replaced by the new one.
                fadeVolumeAction = CoroutineHandler.Start(FadeGroupVolume(volume, duration));
            }
            else
                SetVolume(volume, save_settings);
        }

        public float VolumeMultiplierForStreams()
        {
            // Factor that AudioStream.volume multiplies into the source volume.
            return volume * group_settings.volume_multiplier;
        }

        /// <summary>
        /// Only stored here. It starts from the group's isSoloGroup setting.
        /// </summary>
        public bool Solo { get => solo_playing; set=>solo_playing = value; }

        private System.Collections.IEnumerator FadeGroupVolume(float target, float duration)
        {
            target = Mathf.Clamp01(target);
            float multiplier = 1f / duration * Mathf.Abs(volume - target);
            // One step per 0.2 s realtime tick. For example, going from 1 to 0 over 1 s moves 0.2
            // per step, five steps in all. The first step lands before any wait.
            float step = multiplier*0.2f;
            while (volume != target)
            {
                volume = Mathf.MoveTowards(volume, target, step);
                float new_volume = volume * group_settings.volume_multiplier;
                for (int i = 0; i < elements.Count; i++)
                    elements[i].OnGroupVolume(new_volume);
                if (OnGroupVolumeChanged != null)
                {
                    try
                    {
                        OnGroupVolumeChanged.Invoke(new_volume);
                    }
                    catch (Exception e)
                    {
                        Utils.LogException(e, "Audio group " + stream_type_name);
                    }
                }
                // Realtime waits keep the fade running at zero time scale.
                yield return new WaitForSecondsRealtime(0.2f);
            }
            fadeVolumeAction = null;
        }
    }
}
