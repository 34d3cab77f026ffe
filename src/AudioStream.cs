/*
 * Wraps one AudioSource as a reusable playback slot, registered with its AudioStreamContainer from
 * construction on. Play sets the source up from an AudioHandler and either plays the first clip
 * alone or hands the clip list to an AudioSequenceStream. The busy flag marks the slot as taken,
 * and the container only reuses streams that are not busy. Stop tears down the fade coroutine, the
 * sequence, the end monitor and the source, then fires the stop handlers. CompleteStream runs Stop
 * and then OnComplete. Volume and mute combine the stream's own values with the container's group
 * settings.
 */
using UnityEngine;
using UnityEngine.Audio;
using System;
using System.Collections;

namespace OBTAVEL.Audio
{
    public sealed class AudioStream
    {
        internal readonly AudioSource src;
        internal readonly AudioStreamContainer container;
        /// <summary>
        /// A stream made with a custom source is removed from its container on Stop, and GetEmpty
        /// never hands it out again.
        /// </summary>
        internal readonly bool custom_source;

        private bool paused = false;
        private bool busy = false;
        private float volume_self = 1f;
        private bool mute_self = false;
        /// <summary>
        /// Cleared after each Stop, and replaced wholesale by the handler's stop action on every
        /// Play.
        /// </summary>
        private SafeEvent<Action> stop_event;
        private Coroutine sound_stop_monitor;

        public event Action OnComplete;
        public event Action OnStop
        {
            add => stop_event += value;
            remove => stop_event -= value;
        }

        /// <summary>
        /// Non-null only while a sequence plays. IsSequence, loop, length and Loops switch their
        /// behaviour on it.
        /// </summary>
        internal AudioSequenceStream sequence_playing;

        internal AudioStream(AudioSource src, AudioStreamContainer container, bool custom_source)
        {
            this.src = src;
            this.src.playOnAwake = false;

            this.custom_source = custom_source;
            this.container = container;
            container.BindStream(this);
        }

        internal PlayingSound Play(AudioHandler handler, bool firstOnly)
        {
            if (!src)
            {
                LogMessage("Play is called on null AudioSource", true);
                return PlayingSound.Empty;
            }

            // Replaces, rather than adds to, any completion and stop handlers left from an earlier
            // play.
            OnComplete = handler.complete_action;
            stop_event = handler.stop_action;
            src.ignoreListenerPause = handler.ignore_pause;
            src.outputAudioMixerGroup = handler.mixer_group;
            src.pitch = handler.pitch;
            // Starts from the group's mute state, since mute_self is reset below.
            src.mute = container.IsMuted();

            busy = true;
            paused = false;
            mute_self = false;
            // Goes through the property so the group multiplier is applied to the source volume.
            volume = handler.volume;

            float clip_playback_duration;
            if (firstOnly)
            {
                // Only the first clip is used here. A start time past the clip length wraps
                // around: for example, 7 s on a 3 s clip starts at 1 s.
                clip_playback_duration = handler.audio_clips[0].length;
                src.loop = handler.Loop();
                src.clip = handler.audio_clips[0];
                if (handler.start_time > 0)
                    src.time = handler.start_time % clip_playback_duration;
                else
                    src.time = 0f;
                src.Play();

                // Only a non-looping play with managed_call_stop gets a monitor that calls
                // CompleteStream when the source ends. A looping source never ends on its own.
                if (!handler.Loop() && handler.managed_call_stop)
                {
                    StartSoundStopMonitor();
                }

                LogClip("Play");
            }
            else
            {
                // The sequence handles its own repeats, so the source must not loop.
                src.loop = false;
                src.time = 0f;
                sequence_playing = new AudioSequenceStream(this, handler);
                if (OBTAVELSettings.settings.audio_controller_debug)
                    LogMessage("Playing sequence " + Utils.ConvertToString(handler.audio_clips));
            }

            return new PlayingSound(this);
        }

        public bool ignoreListenerPause { get { return src.ignoreListenerPause; } }

        public float timeLeft
        {
            get
            {
                if (!busy)
                    return 0f;
                // Remaining time of the clip now on the source, scaled by pitch. For example, a 10
                // s clip at 4 s with pitch 2 leaves 3 s.
                return (src.clip.length - src.time) / src.pitch;
            }
        }

        Coroutine smooth_volume_change_action;

        public float volume
        {
            get => volume_self;
            set
            {
                volume_self = value;
                if (container == null)
                    src.volume = value;
                else
                    src.volume = container.VolumeMultiplierForStreams() * value;
            }
        }

        public bool loop
        {
            get
            {
                if (IsSequence())
                    return sequence_playing.repeats < 0;
                return src.loop;
            }
            set
            {
                if (IsPlaying())
                {
                    if (IsSequence())
                    {
                        // 0 lets the current pass finish and then complete the stream.
                        sequence_playing.repeats = value ? -1 : 0;
                        src.loop = false;
                        return;
                    }

                    src.loop = value;
                    // Turning the loop on while playing drops the end monitor. Turning it off
                    // starts one, so the single clip still completes once it ends.
                    if (src.loop)
                        KillSoundStopMonitor();
                    else
                        StartSoundStopMonitor();
                }
                else
                    src.loop = value;
            }
        }

        public bool mute
        {
            get => src.mute;
            set
            {
                mute_self = value;
                if (container != null)
                    src.mute = mute_self || container.IsMuted();
                else
                    src.mute = mute_self;
            }
        }

        public AudioMixerGroup outputMixerGroup
        {
            get => src.outputAudioMixerGroup;
            set => src.outputAudioMixerGroup = value;
        }

        public float time
        {
            get => src.time;
            set => src.time = value;
        }

        public float length
        {
            get
            {
                if (IsSequence())
                    return sequence_playing.length;

                if (src.clip)
                    return src.clip.length/Mathf.Abs(src.pitch);
                return 0f;
            }
        }

        public void Loops(int repetitions)
        {
            if (IsSequence())
            {
                src.loop = false;
                sequence_playing.repeats = repetitions;
            }
            else
            {
                // A single clip cannot count repetitions once started: a negative value loops it,
                // and any other value ends the loop and logs an error.
                if (repetitions < 0)
                    loop = true;
                else
                {
                    loop = false;
                    LogClip("Set repetitions not supported for started single play. Try set number of repetitions before Start playback.", true);
                }
            }
        }

        public bool IsSequence()
        {
            return sequence_playing != null;
        }

        public bool IsPlaying() { return busy; }
        public bool IsPaused() { return paused; }

        public bool IsPlayingClip(string clip_name)
        {
            if (IsPlaying())
            {
                if (IsSequence())
                {
                    // A sequence matches if any clip in its list has the name, not only the one
                    // now playing. The comparison ignores case.
                    for (int i = 0; i < sequence_playing.clips.Length; i++)
                    {
                        AudioClip clip = sequence_playing.clips[i];
                        if (clip && clip_name.Equals(clip.name, StringComparison.OrdinalIgnoreCase))
                            return true;
                    }
                }
                else if (clip_name.Equals(GetClipName(), StringComparison.OrdinalIgnoreCase))
                    return true;
            }
            return false;
        }

        private void KillSoundStopMonitor()
        {
            CoroutineHandler.Stop(sound_stop_monitor);
            sound_stop_monitor = null;
        }

        private void StartSoundStopMonitor()
        {
            // The null check keeps at most one monitor per stream.
            if (sound_stop_monitor == null)
            {
                sound_stop_monitor = CoroutineHandler.Start(new WaitForEndAudioSource(src), CompleteStream);
            }
        }

        public void Stop(float fade_duration)
        {
            if (fade_duration <= 0f)
            {
                Stop();
                return;
            }

            // Fades the source volume to zero and then calls the plain Stop. The stream stays busy
            // until the fade ends.
            smooth_volume_change_action = CoroutineHandler.Start(SmoothVolumeAction(fade_duration, 0f, Stop));
        }

        public void Stop()
        {
            // Acts only on a busy stream, so a second call does nothing.
            if (busy)
            {
                // The coroutines are stopped first so neither can touch the source or call back
                // after teardown.
                CoroutineHandler.Stop(smooth_volume_change_action);
                if (sequence_playing != null)
                {
                    sequence_playing.StopCoroutine();
                    sequence_playing = null;
                }
                smooth_volume_change_action = null;

                if (custom_source)
                    container.UnbindStream(this);
                KillSoundStopMonitor();

                busy = false;
                paused = false;

                if (src)
                {
                    LogClip("Stopped");
                    src.Stop();
                    src.clip = null;
                }
                else
                    LogMessage("Stop is called on null AudioSource");

                // Fired last, so handlers already see IsPlaying false. InvokeAndClear fires each
                // handler only once.
                if (stop_event != null)
                {
                    stop_event.InvokeAndClear();
                }
            }
        }

        public void Pause(bool pause)
        {
            if (!src)
            {
                LogMessage("Pause is called on null AudioSource", true);
                return;
            }
            if (!busy)
            {
                LogMessage("Pause is called on non-playing AudioStream", true);
                return;
            }

            // Only a real change reaches the source. The paused flag also holds an
            // AudioSequenceStream, which checks IsPaused on each step.
            if (paused != pause)
            {
                paused = pause;
                if (pause)
                {
                    src.Pause();
                }
                else
                {
                    src.UnPause();
                }
            }
        }

        public AudioClip GetClip()
        {
            AudioClip clip = null;
            if (src)
                clip = src.clip;
            return clip;
        }

        public string GetClipName()
        {
            string clip_name = "";
            AudioClip clip = GetClip();
            if (clip)
                clip_name = clip.name;
            return clip_name;
        }

        public string GetName()
        {
            if (!src)
                return "source is missing";
            return src.gameObject.name;
        }

        internal void CompleteStream()
        {
            if (busy)
            {
                // Stop runs before the completion handler, so the handler sees an idle stream.
                Stop();
                LogClip("Completed");

                if (OnComplete != null)
                {
                    Action action = OnComplete;
                    // Cleared before invoking, so a handler that plays this stream again keeps the
                    // new OnComplete that Play assigns.
                    OnComplete = null;
                    try
                    {
                        action.Invoke();
                    }
                    catch (Exception e)
                    {
                        Utils.LogException(e, "Audio On Complete");
                    }
                }
            }
        }

        internal AudioSource GetSource()
        {
            return src;
        }

        internal void OnGroupMute(bool mute)
        {
            // A stream muted on its own stays muted whatever the group does.
            if (!mute_self)
                src.mute = mute;
        }

        internal void OnGroupVolume(float volume)
        {
            // The value passed in is the group volume already multiplied by the group's
            // multiplier.
            src.volume = volume_self * volume;
        }

        private IEnumerator SmoothVolumeAction(float duration, float target, Action callback)
        {

            if (duration > 0f)
            {
                // A non-looping fade is shortened to the time left, so it finishes no later than
                // the clip does.
                if (!loop)
                    duration = Math.Min(duration, timeLeft);

                target = Mathf.Clamp01(target);
                // Rate per second. For example, fading from 0.8 to 0 over 2 s moves 0.4 per
                // second.
                float multiplier = 1f / duration * Mathf.Abs(src.volume - target);
                while (src.volume != target)
                {
                    // Unscaled time is used when the source ignores listener pause, matching how
                    // the source itself keeps playing.
                    src.volume = Mathf.MoveTowards(src.volume, target, (ignoreListenerPause ? Time.unscaledDeltaTime : Time.deltaTime) * multiplier);
                    yield return null;
                }
            }
            else
                src.volume = target;

            callback?.Invoke();
            smooth_volume_change_action = null;
        }

        private void LogClip(string msg, bool error = false)
        {
            // Errors are always logged. Other messages appear only with the audio debug setting.
            if (!error && !OBTAVELSettings.settings.audio_controller_debug)
                return;
            msg = "Audio " + GetName() + " [" + GetClipName() + "] " + msg;
            if (error)
                Debug.LogError(msg);
            else
                Debug.Log(msg);
        }

        private static void LogMessage(string msg, bool error = false)
        {
            msg = "AudioStream: " + msg;
            if (error)
                Debug.LogError(msg);
            else if (OBTAVELSettings.settings.audio_controller_debug)
                Debug.Log(msg);
        }

        /// <summary>
        /// True only for a non-null stream whose AudioSource still exists by Unity's object check.
        /// </summary>
        public static implicit operator bool (AudioStream stream) { return stream != null && stream.src; }
    }
}
