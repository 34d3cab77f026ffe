/*
 * Waits until an audio stream's remaining play time has passed and then runs a callback. The end
 * time is fixed at construction on a clock chosen by the stream's pause setting, and it is checked
 * on each keepWaiting read.
 */
using System;
using UnityEngine;

namespace OBTAVEL.Audio
{
    public class WaitForEndAudioClip : WaitForEndAudio
    {
        protected AudioStream stream;
        protected float timeEnd;

        protected bool ignorePause;

        protected Action callback;

        public WaitForEndAudioClip(AudioStream stream, Action callback) : base(stream)
        {
            this.stream = stream;
            this.ignorePause = stream.ignoreListenerPause;
            // Unscaled time keeps running while the listener is paused. For example, a time of 10
            // plus 3 seconds left gives an end time of 13.
            this.timeEnd = (this.ignorePause ? Time.unscaledTime : Time.time) + stream.timeLeft;
            this.callback = callback;
        }

        public override bool keepWaiting
        {
            get
            {
                // If playback is no longer active, the wait ends without invoking the callback.
                if (!this.isPlaying)
                    return false;

                if(timeEnd < (this.ignorePause ? Time.unscaledTime : Time.time))
                {
                    this.stream.OnStop -= this.OnStopStream;
                    callback?.Invoke();
                    return false;
                }

                return true;
            }
        }
    }
}
