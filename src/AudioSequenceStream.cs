/*
 * Plays a list of clips one after another on one AudioStream's source, running itself as a
 * coroutine that starts as soon as it is built. Each MoveNext step does one of four things: waits
 * out the interval before the current clip, starts that clip and waits for the source to finish,
 * rewinds for another pass, or completes the stream. The stream's pause flag holds the whole
 * sequence. Stopping goes through StopCoroutine, which AudioStream.Stop calls.
 */
using System.Collections;
using UnityEngine;

namespace OBTAVEL.Audio
{
    internal sealed class AudioSequenceStream : IEnumerator
    {
        public readonly AudioStream stream;
        public readonly AudioClip[] clips;
        public readonly float[] intervals;
        public readonly float length;

        /// <summary>
        /// Number of passes. Any negative value repeats forever, and 0 or 1 plays once. For
        /// example, 2 rewinds once (dropping to 1), then completes after the second pass.
        /// </summary>
        public int repeats;
        private int index = 0;
        private bool delayNow;
        private Coroutine coroutine;

        public AudioSequenceStream(AudioStream stream, AudioHandler handler)
        {
            this.stream = stream;
            this.clips = handler.audio_clips;
            this.intervals = handler.intervals;
            this.repeats = handler.repeats;
            // True at the start so the interval at a clip's index comes before that clip.
            this.delayNow = true;
            this.length = handler.CalculateFullLength();
            coroutine = CoroutineHandler.Start(this);
        }

        public void StopCoroutine()
        {
            CoroutineHandler.Stop(coroutine);
            coroutine = null;
        }

        
        public object Current { get; private set; }

        public bool MoveNext()
        {
            Current = null;
            // A paused stream holds the sequence, so no clip starts before it resumes.
            if (stream.IsPaused())
                return true;
            // The wait runs only when an interval exists for this index. Otherwise the clip at the
            // same index starts right away.
            if (delayNow && intervals!=null && index < intervals.Length)
            {
                // Realtime waits follow the source's ignoreListenerPause, so the gaps are not
                // stretched by time scale.
                if (stream.ignoreListenerPause)
                    Current = new WaitForSecondsRealtime(intervals[index]);
                else
                    Current = new WaitForSeconds(intervals[index]);
                delayNow = false;
            }
            else
            if (index < clips.Length)
            {
                // A null clip is skipped but still advances the index, so its slot costs one frame
                // and its following interval still applies.
                if (clips[index])
                {
                    stream.GetSource().clip = clips[index];
                    stream.GetSource().Play();
                    Current = new WaitForEndAudioSource(stream.GetSource());
                }
                index++;
                delayNow = true;
            }
            else
            if (repeats < 0 || repeats > 1)
            {
                // Reset rewinds only the index and the delay flag, so the next pass starts again
                // with interval 0.
                Reset();
                repeats --;
            }
            else
            {
                stream.CompleteStream();
                return false;
            }

            return true;
        }

        public void Reset()
        {
            index = 0;
            delayNow = true;
        }        
    }
}
