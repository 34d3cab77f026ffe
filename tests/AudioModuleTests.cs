using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using OBTAVEL;
using OBTAVEL.Audio;
using UnityEngine;
using UnityEngine.Audio;
using Xunit;
using Object = UnityEngine.Object;

// The engine's stand-in keeps one clock, one frame loop and one PlayerPrefs for the process.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace OBTAVEL.Audio.Tests
{
    /// <summary>
    /// One test a job of the module, run as the host runs it: the controller on a GameObject, clips
    /// from AudioClip.Create, frames stepped. Each test has group names of its own.
    /// </summary>
    public class AudioModuleTests
    {
        /// <summary>
        /// xUnit builds a new instance for every test, so each test gets its own controller, made
        /// the running one by the Awake that AddComponent calls.
        /// </summary>
        private readonly AudioControllerBase controller = new GameObject("Audio").AddComponent<AudioControllerBase>();

        private static AudioClip Clip(string name, float seconds)
        {
            // At 1000 samples a second the length is samples / 1000, e.g. 0.5 s → 500 samples →
            // 0.5 s.
            return AudioClip.Create(name, (int)(seconds * 1000), 1, 1000, false);
        }

        private static AudioHandler Handler(params AudioClip[] clips)
        {
            return new AudioHandler { audio_clips = clips };
        }

        private static void Step(float seconds, int frames = 1)
        {
            for (int i = 0; i < frames; i++)
                Time.Step(seconds);
        }

        /// <summary>
        /// The old writer is put back in finally, so a throwing action cannot leave the console
        /// redirected; the stub's Debug.Log writes to Out and Debug.LogError to Error.
        /// </summary>
        private static string Capture(Action action, bool errors = false)
        {
            TextWriter old = errors ? Console.Error : Console.Out;
            StringWriter writer = new StringWriter();
            if (errors)
                Console.SetError(writer);
            else
                Console.SetOut(writer);
            try
            {
                action();
            }
            finally
            {
                if (errors)
                    Console.SetError(old);
                else
                    Console.SetOut(old);
            }
            return writer.ToString();
        }

        [Fact]
        public void StartIsValidUntilDestroyedAndGroupsReadPlayerPrefs()
        {
            // The keys are "volume" or "muted" plus the group name, set before the first GetGroup
            // of that name.
            PlayerPrefs.SetFloat("volumeStartSaved", 0.5f);
            PlayerPrefs.SetInt("mutedStartSaved", 1);
            AudioStreamContainer saved = controller.GetGroup("StartSaved");
            AudioStreamContainer fresh = controller.GetGroup("StartFresh");

            Assert.True(AudioControllerBase.IsValidPlay());
            Assert.Same(saved, controller.GetGroup("StartSaved"));
            Assert.Equal(0.5f, saved.Volume);
            Assert.True(saved.IsMuted());
            Assert.Equal(1f, fresh.Volume);
            Assert.False(fresh.IsMuted());

            // Destroy marks the GameObject's components destroyed too, so the static reference
            // converts to false.
            Object.Destroy(controller.gameObject);
            Assert.False(AudioControllerBase.IsValidPlay());
        }

        [Fact]
        public void OneClipPlaysWithItsSettingsCompletesOnceAndReusesTheSource()
        {
            AudioStreamContainer group = controller.GetGroup("One", new AudioGroupSettings { volume_multiplier = 0.5f });
            group.Volume = 0.8f;
            AudioMixerGroup mixer = new AudioMixerGroup();
            List<string> calls = new List<string>();
            AudioHandler handler = new AudioHandler
            {
                audio_clips = new[] { Clip("one", 1f) },
                volume = 0.5f,
                pitch = 2f,
                start_time = 1.25f,
                mixer_group = mixer,
                stop_action = () => calls.Add("stop"),
                complete_action = () => calls.Add("complete"),
            };

            PlayingSound sound = controller.Play(group, handler);
            AudioSource source = sound.stream.GetSource();
            // Handler volume × group volume × multiplier: 0.5 × 0.8 × 0.5 = 0.2, compared to five
            // decimal places.
            Assert.Equal(0.2f, source.volume, 5);
            Assert.Equal(2f, source.pitch);
            Assert.Same(mixer, source.outputAudioMixerGroup);
            // A start_time of 1.25 s on a 1 s clip is expected to land at 0.25 s.
            Assert.Equal(0.25f, source.time, 5);

            // At pitch 2 each frame moves the source 0.2 s: 0.85 after three frames, then 1.05 on
            // the fourth, where the stub stops it; only then are stop_action and complete_action
            // expected, in that order.
            Step(0.1f, 3);
            Assert.True(sound.IsPlaying());
            Step(0.1f, 3);
            Assert.False(sound.IsPlaying());
            Assert.Equal(new[] { "stop", "complete" }, calls);

            // The finished stream's source comes back from the pool; a stop by hand runs
            // stop_action but not complete_action.
            PlayingSound next = controller.Play(group, handler);
            Assert.Same(source, next.stream.GetSource());
            next.Stop();
            Assert.Equal(new[] { "stop", "complete", "stop" }, calls);
        }

        [Fact]
        public void LoopRunsUntilTurnedOffAndLoopsSetsRepeatsOnlyOnSequences()
        {
            AudioStreamContainer group = controller.GetGroup("Loop");
            bool completed = false;
            AudioHandler handler = Handler(Clip("loop", 0.5f));
            // One clip, no intervals and repeats -1 is the case Play hands to the source's own
            // looping.
            handler.repeats = -1;
            handler.complete_action = () => completed = true;
            PlayingSound looping = controller.Play(group, handler);

            // Twelve frames are 1.2 s, more than two lengths of the 0.5 s clip; the stub wraps a
            // looping source instead of stopping it.
            Step(0.1f, 12);
            Assert.True(looping.IsPlaying());
            // With loop cleared the source sits near 0.2 s, so the third of the next six frames
            // passes 0.5 s and ends it.
            looping.stream.loop = false;
            Step(0.1f, 6);
            Assert.False(looping.IsPlaying());
            Assert.True(completed);

            PlayingSound single = controller.Play(group, Handler(Clip("single", 1f)));
            // Loops above 1 on a one-clip stream is expected to log "not supported" and leave loop
            // off.
            Assert.Contains("not supported", Capture(() => single.stream.Loops(3), true));
            Assert.False(single.stream.loop);
            single.stream.Loops(-1);
            Assert.True(single.stream.loop);
            single.Stop();

            // Two clips make a sequence, so Loops(2) gives two 1 s rounds: playing at 1.5 s, ended
            // by 2.5 s.
            PlayingSound sequence = controller.Play(group, Handler(Clip("roundA", 0.5f), Clip("roundB", 0.5f)));
            sequence.stream.Loops(2);
            Step(0.1f, 15);
            Assert.True(sequence.IsPlaying());
            Step(0.1f, 10);
            Assert.False(sequence.IsPlaying());
        }

        [Fact]
        public void SequencePlaysEachClipAfterItsIntervalForEveryRound()
        {
            AudioStreamContainer group = controller.GetGroup("Sequence");
            bool completed = false;
            // The null entry adds only the 0.2 s wait before it; no clip start is expected for it.
            AudioHandler handler = Handler(Clip("seqA", 0.5f), null, Clip("seqB", 0.3f));
            handler.intervals = new[] { 0f, 0.2f, 0.2f };
            handler.repeats = 2;
            handler.complete_action = () => completed = true;

            PlayingSound sound = controller.Play(group, handler);
            Assert.True(sound.stream.IsSequence());
            Assert.True(sound.stream.IsPlayingClip("SEQB"));
            // One round is 0.5 + 0.3 for the clips plus 0 + 0.2 + 0.2 of intervals, 1.2 s; repeats
            // 2 doubles it to 2.4 s.
            Assert.Equal(2.4f, sound.stream.length, 4);

            AudioSource source = sound.stream.GetSource();
            List<string> started = new List<string>();
            List<float> times = new List<float>();
            // Each change of the source's clip name is logged with the clock's time, so a clip
            // repeated back to back would count once.
            for (int frame = 0; frame < 40; frame++)
            {
                Step(0.1f);
                string clip = source.clip ? source.clip.name : null;
                if (clip != null && clip != started.LastOrDefault())
                {
                    started.Add(clip);
                    times.Add(Time.time);
                }
            }
            Assert.Equal(new[] { "seqA", "seqB", "seqA", "seqB" }, started);
            // seqB should start 0.5 + 0.2 + 0.2 = 0.9 s after seqA; the upper bound allows for
            // starts seen only on frame boundaries.
            Assert.InRange(times[1] - times[0], 0.89f, 1.21f);
            Assert.True(completed);
            Assert.False(sound.IsPlaying());

            // Pausing during the new 0.3 s wait before the first clip is expected to hold the
            // wait: no clip on the source after 0.5 s, and playing within one frame of unpausing.
            handler.intervals = new[] { 0.3f };
            PlayingSound paused = controller.Play(group, handler);
            paused.Pause(true);
            Step(0.1f, 5);
            Assert.Null(paused.stream.GetSource().clip);
            paused.Pause(false);
            Step(0.1f);
            Assert.True(paused.stream.GetSource().isPlaying);
        }

        [Fact]
        public void OwnSourceBelongsToTheGroupOnlyWhilePlayingAndIsNeverReused()
        {
            AudioStreamContainer group = controller.GetGroup("Own");
            AudioSource own = new GameObject("own").AddComponent<AudioSource>();

            PlayingSound sound = controller.Play(group, Handler(Clip("mine", 0.3f)), own);
            Assert.Same(own, sound.stream.GetSource());
            Assert.True(group.IsSoundPlaying("mine"));
            Step(0.1f, 4);
            Assert.False(sound.IsPlaying());

            // The 0.3 s clip ended by 0.4 s, so a group mute must not reach the caller's source,
            // and the next play must take a pooled one.
            group.Mute(true);
            Assert.False(own.mute);
            PlayingSound pooled = controller.Play(group, Handler(Clip("pooled", 0.3f)));
            Assert.NotSame(own, pooled.stream.GetSource());
        }

        [Fact]
        public void SoloGroupStopsWhatItPlayedForANewSound()
        {
            AudioStreamContainer group = controller.GetGroup("Solo", new AudioGroupSettings { isSoloGroup = true });
            bool first_stopped = false;
            AudioHandler first = Handler(Clip("soloA", 1f));
            first.stop_action = () => first_stopped = true;
            controller.Play(group, first);

            // Play stops everything on a solo group before taking a stream, so the first
            // stop_action runs.
            controller.Play(group, Handler(Clip("soloB", 1f)));
            Assert.True(first_stopped);
            Assert.False(group.IsSoundPlaying("soloA"));
            Assert.True(group.IsSoundPlaying("soloB"));
        }

        [Fact]
        public void HandleControlsVolumeMutePauseAndStopsOnceWithAFade()
        {
            AudioStreamContainer group = controller.GetGroup("Handle");
            int stops = 0;
            AudioHandler handler = Handler(Clip("handle", 2f));
            handler.stop_action = () => stops++;
            IAudioStream sound = controller.Play(group, handler);
            AudioSource source = ((PlayingSound)sound).stream.GetSource();

            sound.volume = 0.5f;
            sound.mute = true;
            // In a fresh group the value set on the handle is expected unscaled on the source.
            Assert.Equal(0.5f, source.volume);
            Assert.True(source.mute);

            // While paused the source's position must not move, yet IsPlaying should still answer
            // true.
            Step(0.1f, 3);
            sound.Pause(true);
            float paused_at = source.time;
            Step(0.1f, 3);
            Assert.Equal(paused_at, source.time);
            Assert.True(sound.IsPlaying());
            sound.Pause(false);
            Step(0.1f);
            Assert.True(source.time > paused_at);

            // Part way through the 0.5 s fade the volume is between the ends and the sound still
            // plays; by 0.6 s it has stopped at 0. Later Stop calls must not run stop_action
            // again.
            sound.Stop(0.5f);
            Step(0.1f, 3);
            Assert.InRange(source.volume, 0.01f, 0.49f);
            Assert.True(sound.IsPlaying());
            Step(0.1f, 3);
            Assert.False(sound.IsPlaying());
            Assert.Equal(0f, source.volume);
            sound.Stop();
            sound.Stop(0.2f);
            Step(0.1f, 3);
            Assert.Equal(1, stops);

            // Through the interface the setter is ignored, so volume reads 0 after being set to 1.
            IAudioStream empty = PlayingSound.Empty;
            empty.volume = 1f;
            empty.Pause(true);
            empty.Stop(1f);
            Assert.False(empty.IsPlaying());
            Assert.Equal(0f, empty.volume);
        }

        [Fact]
        public void FindsAndStopsSoundsByNameInAnyCaseWithOutsideHandlers()
        {
            AudioStreamContainer group = controller.GetGroup("Find");
            controller.Play(group, Handler(Clip("Boom", 1f)));
            controller.Play(group, Handler(Clip("boom", 1f)));
            controller.Play(group, Handler(Clip("hiss", 1f)));
            // An outside handler gets the name and a counter by ref; adding to it makes the group
            // answer true for "far", which no stream plays.
            group.OnSoundPlayingRequest += (string name, ref int counter) => counter += name == "far" ? 1 : 0;
            group.OnStopSound += (string name, ref int counter) => counter += 10;

            Assert.True(group.IsSoundPlaying("BOOM"));
            Assert.True(group.IsSoundPlaying("far"));
            Assert.False(group.IsSoundPlaying("near"));
            Assert.Equal("hiss", group.GetPlaying("HISS").stream.GetClipName());
            Assert.Equal(3, group.GetAllPlaying().Count());

            // "Boom" and "boom" both match, 2 streams, and the stop handler adds 10: 12.
            Assert.Equal(12, group.StopSound("boom", 0.3f));
            Step(0.1f, 5);
            Assert.False(group.IsSoundPlaying("boom"));
            Assert.True(group.IsSoundPlayingAny());
            group.StopSounds();
            Assert.False(group.IsSoundPlayingAny());

            // An empty or null name is expected to give 0, so the outside handler's 10 is not
            // added.
            Assert.Equal(0, group.StopSound(""));
            Assert.Equal(0, group.StopSound(null));
            Assert.False(group.IsSoundPlaying(null));
            Assert.Null(group.GetPlaying(""));
        }

        [Fact]
        public void MutedGroupMutesItsStreamsAndASavedMuteOutlivesTheGroup()
        {
            AudioStreamContainer group = controller.GetGroup("Mute");
            PlayingSound alone = controller.Play(group, Handler(Clip("alone", 2f)));
            PlayingSound other = controller.Play(group, Handler(Clip("other", 2f)));
            alone.mute = true;
            List<bool> heard = new List<bool>();
            group.OnGroupMuted += muted => heard.Add(muted);

            // The second argument saves the mute as key "muted" plus the group name, value 1.
            group.Mute(true, true);
            Assert.True(other.stream.GetSource().mute);
            Assert.Equal(1, PlayerPrefs.GetInt("mutedMute"));
            group.Mute(false);
            Assert.False(other.stream.GetSource().mute);
            // Unmuting the group leaves the stream muted through its own handle muted.
            Assert.True(alone.stream.GetSource().mute);
            Assert.Equal(new[] { true, false }, heard);

            // A new controller has no groups, so "Mute" is made afresh and must take the saved
            // mute.
            AudioControllerBase restarted = new GameObject("Audio").AddComponent<AudioControllerBase>();
            Assert.True(restarted.GetGroup("Mute").IsMuted());
        }

        [Fact]
        public void GroupVolumeIsSetAtOnceOrFadedInRealTimeSteps()
        {
            AudioStreamContainer group = controller.GetGroup("Volume", new AudioGroupSettings { volume_multiplier = 0.5f });
            AudioHandler handler = Handler(Clip("volume", 10f));
            handler.volume = 0.8f;
            AudioSource source = controller.Play(group, handler).stream.GetSource();
            float heard = -1f;
            group.OnGroupVolumeChanged += volume => heard = volume;

            group.SetVolume(0.5f, true);
            // Source: 0.8 × 0.5 × 0.5 = 0.2; the event reports group volume × multiplier, 0.25;
            // the saved value is the group volume, 0.5.
            Assert.Equal(0.2f, source.volume, 5);
            Assert.Equal(0.25f, heard, 5);
            Assert.Equal(0.5f, new GameObject("Audio").AddComponent<AudioControllerBase>().GetGroup("Volume").Volume);

            // Fading from 0.5 toward 1 over 1 s: 0.6 at once, unchanged after one frame, 0.7 after
            // two.
            group.SetVolume(1f, 1f);
            Assert.Equal(0.6f, group.Volume, 4);
            Step(0.1f);
            Assert.Equal(0.6f, group.Volume, 4);
            Step(0.1f);
            Assert.Equal(0.7f, group.Volume, 4);

            List<float> replaced = new List<float>();
            group.OnGroupVolumeChanged += volume => replaced.Add(volume);
            // The new fade replaces the running one: the volume reaches 0, and each reported value
            // must be no higher than the one before.
            group.SetVolume(0f, 0.4f);
            Step(0.2f, 5);
            Assert.Equal(0f, group.Volume);
            Assert.Equal(0f, source.volume);
            Assert.Equal(replaced.OrderByDescending(volume => volume), replaced);

            group.SetVolume(1f, 1f);
            Step(0.2f);
            // A duration of 0 sets 0.3 at once; the fade started 0.2 s earlier must not move it
            // afterwards.
            group.SetVolume(0.3f, 0f);
            Step(0.2f, 3);
            Assert.Equal(0.3f, group.Volume);
        }

        [Fact]
        public void WaitsEndWithTheSourceTheStreamOrTheClipsEndTime()
        {
            AudioStreamContainer group = controller.GetGroup("Wait");
            PlayingSound once = controller.Play(group, Handler(Clip("once", 0.5f)));
            AudioHandler looping_handler = Handler(Clip("looping", 0.5f));
            looping_handler.repeats = -1;
            PlayingSound looping = controller.Play(group, looping_handler);
            PlayingSound stopped = controller.Play(group, looping_handler);
            bool source_ended = false, stream_ended = false;
            int clip_ends = 0, stopped_clip_ends = 0;

            // Each wait runs as a coroutine, and the action follows when it ends.
            CoroutineHandler.Start(new WaitForEndAudioSource(once.stream.GetSource()), () => source_ended = true);
            CoroutineHandler.Start(new WaitForEndAudio(once.stream), () => stream_ended = true);
            CoroutineHandler.Start(new WaitForEndAudioClip(looping.stream, () => clip_ends++), () => { });
            CoroutineHandler.Start(new WaitForEndAudioClip(stopped.stream, () => stopped_clip_ends++), () => { });
            Step(0.1f, 4);
            stopped.Stop();
            // At 0.4 s no 0.5 s clip has ended, and `stopped` was stopped before its clip's end.
            Assert.False(source_ended || stream_ended || clip_ends > 0);

            Step(0.1f, 3);
            Assert.True(source_ended && stream_ended);
            Assert.True(looping.IsPlaying());
            Step(0.1f, 10);
            // The looping clip passes its end three times in 1.7 s, yet one call is expected; the
            // stream stopped early gives none.
            Assert.Equal(1, clip_ends);
            Assert.Equal(0, stopped_clip_ends);

            Object.Destroy(controller.gameObject);
            bool ended_without_controller = false;
            CoroutineHandler.Start(new WaitForEndAudio(looping.stream), () => ended_without_controller = true);
            // No frame is stepped: the stub resumes a new coroutine at once, so a wait that
            // finishes straight away runs the action inside Start.
            Assert.True(ended_without_controller);
            looping.Stop();
        }

        [Fact]
        public void PlayingStreamReportsItsTimeLengthAndNames()
        {
            AudioStreamContainer group = controller.GetGroup("Read");
            AudioHandler handler = Handler(Clip("Reading", 2f));
            handler.pitch = 2f;
            AudioStream stream = controller.Play(group, handler).stream;

            Step(0.1f, 5);
            // At pitch 2, 0.5 s moves the source 1 s into the 2 s clip; length is 2 / 2 = 1 s, and
            // timeLeft is the remaining 1 s of clip at pitch 2, 0.5 s.
            Assert.Equal(1f, stream.time, 3);
            Assert.Equal(1f, stream.length, 3);
            Assert.Equal(0.5f, stream.timeLeft, 3);
            Assert.True(stream.IsPlayingClip("READING"));
            Assert.False(stream.IsPlayingClip("other"));
            Assert.Equal("Reading", stream.GetClipName());
            Assert.Equal("[Read] AudioSources", stream.GetName());
            Assert.False(stream.IsSequence());
            stream.Pause(true);
            Assert.True(stream.IsPaused());
        }

        [Fact]
        public void DebugLogsPlaysStopsCompletionsAndSequencesOnlyWhenOn()
        {
            // Plays a 0.2 s clip to its end in 0.3 s, then starts a two-clip sequence and stops it
            // at once.
            Action<string> play = name =>
            {
                AudioStreamContainer group = controller.GetGroup(name);
                controller.Play(group, Handler(Clip("debugOne", 0.2f)));
                Step(0.1f, 3);
                controller.Play(group, Handler(Clip("debugA", 1f), Clip("debugB", 1f))).Stop();
            };

            // The switch is process-wide, so finally puts it back even if Capture throws.
            OBTAVELSettings.settings.audio_controller_debug = true;
            string log;
            try
            {
                log = Capture(() => play("DebugOn"));
            }
            finally
            {
                OBTAVELSettings.settings.audio_controller_debug = false;
            }
            Assert.Contains("[debugOne] Play", log);
            Assert.Contains("[debugOne] Stopped", log);
            Assert.Contains("] Completed", log);
            Assert.Contains("Playing sequence [debugA, debugB]", log);

            Assert.Contains("Creating new stream", log);
            Assert.Equal("", Capture(() => play("DebugOff")));
        }

        [Fact]
        public void Faults_PlayWithNoClipLogsAnErrorAndGivesEmpty()
        {
            AudioStreamContainer group = controller.GetGroup("NoClip");
            PlayingSound sound = null;
            // A handler with no clip array logs an error to Console.Error and returns the shared
            // Empty handle.
            Assert.Contains("no clip", Capture(() => sound = controller.Play(group, new AudioHandler()), true));
            Assert.Same(PlayingSound.Empty, sound);
            // An array holding only null has no clip either, since a null clip converts to false.
            Assert.Same(PlayingSound.Empty, controller.Play(group, Handler(new AudioClip[] { null })));
            Assert.False(group.IsSoundPlayingAny());
        }

        [Fact]
        public void Faults_ThrowingStopHandlerIsLoggedAndTheNextStillRuns()
        {
            PlayingSound sound = controller.Play(controller.GetGroup("Throw"), Handler(Clip("throw", 1f)));
            bool next_ran = false;
            // The throwing handler's message is expected on Console.Error, with the second handler
            // still run.
            sound.stream.OnStop += () => throw new InvalidOperationException("handler broke");
            sound.stream.OnStop += () => next_ran = true;

            Assert.Contains("handler broke", Capture(sound.Stop, true));
            Assert.True(next_ran);
        }

        [Fact]
        public void Faults_OwnSourceStoppedBeforeAPooledOneStopsBoth()
        {
            AudioStreamContainer group = controller.GetGroup("Order");
            AudioSource own = new GameObject("own").AddComponent<AudioSource>();

            controller.Play(group, Handler(Clip("order", 1f)), own);
            PlayingSound pooled = controller.Play(group, Handler(Clip("order", 1f)));
            // The caller's source and a pooled one both play "order"; both should stop, counting
            // 2.
            Assert.Equal(2, group.StopSound("order"));
            Assert.False(pooled.IsPlaying());

            AudioStreamContainer other_group = controller.GetGroup("OrderAll");
            controller.Play(other_group, Handler(Clip("order", 1f)), own);
            controller.Play(other_group, Handler(Clip("order", 1f)));
            other_group.StopSounds();
            Assert.False(other_group.IsSoundPlayingAny());
        }
    }
}
