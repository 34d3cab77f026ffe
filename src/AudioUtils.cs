/*
 * Holds two coroutine waits for the audio code. One waits on a raw AudioSource and ends once it is
 * neither playing nor positioned mid-clip. The other waits on an AudioStream and ends when the
 * stream's stop event fires or IsValidPlay turns false.
 */
using System.Collections;
using UnityEngine;

namespace OBTAVEL.Audio
{
    public class WaitForEndAudioSource : IEnumerator
    {
        readonly AudioSource source;
        public object Current { get { return null; } }

        public WaitForEndAudioSource(AudioSource source)
        {
            this.source = source;
        }
        public bool MoveNext()
        {
            try
            {
                // A paused source is not playing but keeps a nonzero sample position, so the wait
                // holds through a pause. Any exception, such as from a destroyed source, ends the
                // wait.
                return source.isPlaying || source.timeSamples != 0;
            }catch{}
            return false;
        }
        public void Reset() { }
    }

    public class WaitForEndAudio : IEnumerator
    {
        protected bool isPlaying;        

        public WaitForEndAudio(AudioStream stream)
        {
            // A stream that is not playing yet leaves isPlaying false, so the wait ends at once.
            if (stream!=null && stream.IsPlaying())
            {
                isPlaying = true;
                stream.OnStop += OnStopStream;                
            }            
        }

        protected void OnStopStream()
        {
            isPlaying = false;
        }

        public virtual bool keepWaiting
        {
            get
            {
                return isPlaying && AudioControllerBase.IsValidPlay();
            }
        }

        public bool MoveNext()
        {
            return keepWaiting;
        }

        public void Reset() { }

        public object Current { get { return null; } }
    }


}
