// The host's part, as the Unity engine (here its stand-in in stubs/UnityEngine) would do it: the
// controller on a GameObject, clips made in memory, one played on a group, frames stepped.
using System;
using OBTAVEL.Audio;
using UnityEngine;

GameObject host = new GameObject("Audio");
AudioControllerBase controller = host.AddComponent<AudioControllerBase>();
AudioClip click = AudioClip.Create("click", 22050, 1, 44100, false);
AudioClip music = AudioClip.Create("music", 441000, 2, 44100, true);
Console.WriteLine("clips: " + click.name + " " + click.length + " s, " + music.name + " " + music.length + " s");

AudioHandler handler = new AudioHandler { audio_clips = new[] { click } };
handler.complete_action = () => Console.WriteLine("completed at " + Time.time + " s");
PlayingSound sound = controller.Play(controller.GetGroup("Effects"), handler);
Console.WriteLine("playing " + sound.stream.GetClipName() + " on " + sound.stream.GetName() + ", " + sound.stream.length + " s");

while (sound.IsPlaying())
    Time.Step(0.1f);
Console.WriteLine("stopped: " + !sound.IsPlaying());
