// Plain stand-in for the Unity engine, written from this project's callers: audio that holds its samples and records what plays.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum AudioRolloffMode { Custom }
    public enum AudioSourceCurveType { CustomRolloff }
    public enum AudioSpeakerMode { Mono, Stereo, Prologic }

    public static class AudioSettings
    {
        // The audio clock follows the engine's unscaled time.
        public static double dspTime => Time.unscaledTimeAsDouble;
        public static AudioSpeakerMode speakerMode = AudioSpeakerMode.Stereo;
        public static string GetSpatializerPluginName() => "";
    }

    public sealed class AudioClip : Object
    {
        float[] data = Array.Empty<float>();
        public int samples { get; private set; }
        public int channels { get; private set; }
        public int frequency { get; private set; }
        public float length => frequency > 0 ? samples / (float)frequency : 0f;

        /// <summary>
        /// The stream argument is ignored in this stub; the clip always gets a full sample buffer,
        /// unlike Unity's streamed clips.
        /// </summary>
        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream) =>
            new AudioClip { name = name, samples = lengthSamples, channels = channels, frequency = frequency, data = new float[lengthSamples * channels] };

        public bool SetData(float[] data, int offsetSamples)
        {
            int start = offsetSamples * channels, count = Math.Min(data.Length, this.data.Length - start);
            if (start < 0 || count < 0) return false;
            Array.Copy(data, 0, this.data, start, count);
            return true;
        }
    }

    public sealed class AudioListener : Behaviour { }

    public sealed class AudioLowPassFilter : Behaviour
    {
        public float cutoffFrequency = 5000f;
        public float lowpassResonanceQ = 1f;
    }

    public sealed class AudioSource : Behaviour
    {
        // Every Play and PlayScheduled call, in order, for the host to read.
        public static readonly List<(AudioSource source, AudioClip clip, double dspStart)> Played = new();

        public AudioClip clip;
        public bool playOnAwake = true, spatialize;
        public float spatialBlend, spread, dopplerLevel = 1f, minDistance = 1f, maxDistance = 500f;
        public AudioRolloffMode rolloffMode;
        public Audio.AudioMixerGroup outputAudioMixerGroup;
        float _volume = 1f, position;
        bool playing;
        double dspStart;
        AnimationCurve rolloff;

        public float volume { get => _volume; set => _volume = Mathf.Clamp01(value); }

        /// <summary>
        /// The curve is stored but never shapes volume or distance here, since this stub produces
        /// no sound.
        /// </summary>
        public void SetCustomCurve(AudioSourceCurveType type, AnimationCurve curve) => rolloff = curve;

        public void Play() => PlayScheduled(AudioSettings.dspTime);

        public void PlayScheduled(double time)
        {
            if (!clip) return;
            if (playing) position = 0f;
            playing = true; dspStart = time;
            Played.Add((this, clip, time));
        }

        public void Stop() { playing = false; position = 0f; }

        // Playback runs from the start position once dspStart is reached and ends with the clip.
        void Settle()
        {
            if (playing && (!clip || !isActiveAndEnabled || Elapsed() >= clip.length)) Stop();
        }

        float Elapsed() => position + (float)Math.Max(0d, AudioSettings.dspTime - dspStart);

        public bool isPlaying { get { Settle(); return playing; } }

        public float time
        {
            get { Settle(); return playing ? Elapsed() : position; }
            set { position = Mathf.Max(0f, value); if (playing) dspStart = Math.Max(dspStart, AudioSettings.dspTime); }
        }

        public int timeSamples
        {
            get => clip ? (int)(time * clip.frequency) : 0;
            set => time = clip ? value / (float)clip.frequency : 0f;
        }
    }
}

namespace UnityEngine.Audio
{
    public sealed class AudioMixerGroup : Object { }

    public sealed class AudioMixer : Object
    {
        public readonly List<AudioMixerGroup> groups = new();

        public AudioMixerGroup[] FindMatchingGroups(string subPath) =>
            groups.FindAll(g => g.name.IndexOf(subPath ?? "", StringComparison.OrdinalIgnoreCase) >= 0).ToArray();
    }
}
