/*
 * Generates short sound effects in code and plays them. SoundPalette.Samples renders a mono float
 * buffer at 22050 Hz for each GameCue: Dice is decaying noise, and the other cues are one to four
 * tones played in sequence. GameAudio builds each AudioClip on the first Play of its cue, caches
 * it, and plays it through one AudioSource. It stops playback on focus loss or pause and destroys
 * its clips when the component is destroyed.
 */
using System.Collections.Generic;
using UnityEngine;

namespace BraleMex
{
    /// <summary>Small music-box voices created in code; no imported audio asset or account service.</summary>
    public static class SoundPalette
    {
        public const int SampleRate = 22050;
        public static float[] Samples(GameCue cue)
        {
            // Durations in seconds. Every cue not named here, including Turn, Transfer and Place,
            // lasts 0.11 s.
            float duration = cue == GameCue.Victory ? .8f : cue == GameCue.Capture ? .42f
                : cue == GameCue.Trade ? .24f : cue == GameCue.Dice ? .3f : .11f;
            // The sample count rounds up: 0.11 s gives ceil(2425.5) = 2426 samples.
            var samples = new float[Mathf.CeilToInt(SampleRate * duration)];
            var notes = cue == GameCue.Victory ? new[] { 523.25f, 659.25f, 783.99f, 1046.50f }
                : cue == GameCue.Capture ? new[] { 523.25f, 659.25f, 783.99f }
                : cue == GameCue.Trade ? new[] { 440f, 659.25f }
                : cue == GameCue.Dice ? null
                : new[] { cue == GameCue.Turn ? 523.25f : cue == GameCue.Transfer ? 392f : cue == GameCue.Place ? 440f : 740f };
            // Fixed seed, so the Dice noise is the same every time it is generated.
            uint noiseState = 0x137AC5u;
            for (int i = 0; i < samples.Length; i++)
            {
                float time = i / (float)SampleRate;
                float normal = time / duration;
                if (cue == GameCue.Dice)
                {
                    noiseState = noiseState * 1664525u + 1013904223u;
                    // Takes the top 24 bits of the state and scales them to −1..1.
                    float unit = ((noiseState >> 8) / 16777215f) * 2f - 1f;
                    // (normal·5) % 1 restarts a sharp exponential decay every fifth of the sound,
                    // giving five bursts under an overall linear fade.
                    float envelope = Mathf.Exp(-((normal * 5f) % 1f) * 12f) * (1f - normal);
                    samples[i] = unit * envelope * .13f;
                    continue;
                }
                // Each note gets an equal slice of the sound. With 4 notes over 0.8 s, the sample
                // at 0.5 s has normal 0.625, so index 2 and localTime 0.5. Min keeps the index in
                // range.
                int index = Mathf.Min(notes.Length - 1, (int)(normal * notes.Length));
                float localTime = ((normal * notes.Length) % 1f);
                // Each note rises to full level over the first 5% of its slice (localTime·20
                // reaches 1 at 0.05), then fades to 0 by the end of the slice.
                float attack = Mathf.Min(1f, localTime * 20f);
                float decay = Mathf.Pow(1f - localTime, 1.5f);
                // A sine at the note frequency plus one at twice the frequency with 0.18
                // amplitude.
                float fundamental = Mathf.Sin(Mathf.PI * 2f * notes[index] * time) + 0.18f
                    * Mathf.Sin(Mathf.PI * 4f * notes[index] * time);
                samples[i] = fundamental * attack * decay * .15f;
            }
            return samples;
        }
    }

    public class GameAudio : MonoBehaviour
    {
        AudioSource source;
        readonly Dictionary<GameCue, AudioClip> clips = new Dictionary<GameCue, AudioClip>();
        void Awake()
        {
            source = gameObject.AddComponent<AudioSource>();
            source.playOnAwake = false;
            source.spatialBlend = 0f;
            source.dopplerLevel = 0f;
            source.priority = 192;
            // A listener is added only when the scene has none.
            if (FindFirstObjectByType<AudioListener>() == null)
            {
                gameObject.AddComponent<AudioListener>();
            }
        }
        public void Play(GameCue cue, float volume)
        {
            // A zero, negative or non-finite volume, or an unfocused app, plays nothing and
            // creates no clip.
            if (volume <= 0f || float.IsNaN(volume) || float.IsInfinity(volume)
                || !Application.isFocused) { return; }
            if (!clips.TryGetValue(cue, out var clip))
            {
                var data = SoundPalette.Samples(cue);
                clip = AudioClip.Create("Dünya " + cue, data.Length, 1, SoundPalette.SampleRate, false);
                clip.SetData(data, 0);
                clips[cue] = clip;
            }
            // PlayOneShot lets cues overlap on the single source. Volume is clamped to 0..1.
            source.PlayOneShot(clip, Mathf.Clamp01(volume));
        }
        void OnApplicationFocus(bool focused)
        {
            if (!focused && source != null) { source.Stop(); }
        }
        void OnApplicationPause(bool paused)
        {
            if (paused && source != null) { source.Stop(); }
        }
        void OnDestroy()
        {
            // Clips built with AudioClip.Create are owned by this component and released here.
            foreach (var clip in clips.Values) { Destroy(clip); }
        }
    }
}
