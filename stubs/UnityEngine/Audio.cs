// Stand-in for the engine's audio types. No sound is output: a clip keeps its samples and length, a source
// keeps its state (clip, volume, pitch, loop, ...) and plays for the clip's length unless it loops.
using System;

namespace UnityEngine
{
    public sealed class AudioClip : Object
    {
        private float[] data;
        private int channels;
        private int frequency;

        public float length { get { return data == null ? 0f : data.Length / (float)Math.Max(1, channels) / Math.Max(1, frequency); } }

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
        {
            return new AudioClip { name = name, data = new float[lengthSamples * channels], channels = channels, frequency = frequency };
        }

        public bool SetData(float[] samples, int offsetSamples)
        {
            if (samples == null || offsetSamples < 0 || offsetSamples + samples.Length > data.Length) return false;
            Array.Copy(samples, 0, data, offsetSamples, samples.Length);
            return true;
        }
    }

    public sealed class AudioSource : Behaviour
    {
        private bool playing;
        private float playStartedAt;
        private float oneShotEndsAt = float.MinValue;

        public AudioClip clip { get; set; }
        public float volume { get; set; } = 1f;
        public float pitch { get; set; } = 1f;
        public bool loop { get; set; }
        public bool mute { get; set; }
        public bool playOnAwake { get; set; } = true;
        public float spatialBlend { get; set; }
        public bool ignoreListenerVolume { get; set; }
        public float time { get; set; }

        /// <summary>True while a looping clip plays, or until a played clip or one-shot has run its length.</summary>
        public bool isPlaying
        {
            get
            {
                bool clipPlaying = playing && clip != null && (loop || Time.time - playStartedAt < (clip.length - time) / Math.Max(0.01f, pitch));
                return clipPlaying || Time.time < oneShotEndsAt;
            }
        }

        public void Play() { playing = true; playStartedAt = Time.time; }
        public void Stop() { playing = false; oneShotEndsAt = float.MinValue; }

        public void PlayOneShot(AudioClip oneShot, float volumeScale)
        {
            if (oneShot != null) oneShotEndsAt = Math.Max(oneShotEndsAt, Time.time + oneShot.length / Math.Max(0.01f, pitch));
        }
    }

    public static class AudioListener
    {
        public static float volume { get; set; } = 1f;
    }
}
