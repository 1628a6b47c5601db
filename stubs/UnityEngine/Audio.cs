// Stand-in for the engine's audio: clips that keep their samples, sources that keep their settings and count plays (no sound device).
using System;
using System.Collections.Generic;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine.Audio;

namespace UnityEngine.Audio
{
    public class AudioMixerGroup : Object { }
}

namespace UnityEngine
{
    public enum AudioRolloffMode { Logarithmic, Linear, Custom }

    public sealed class AudioClip : Object
    {
        float[] _data = new float[0];
        public int samples { get; private set; }
        public int channels { get; private set; }
        public int frequency { get; private set; }
        public float length => frequency > 0 ? (float)samples / frequency : 0f;

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
        {
            if (lengthSamples <= 0 || channels <= 0 || frequency <= 0) throw new ArgumentException("Invalid clip length, channel count or frequency.");
            return new AudioClip { name = name, samples = lengthSamples, channels = channels, frequency = frequency, _data = new float[lengthSamples * channels] };
        }

        // Writes interleaved samples starting at the sample frame offsetSamples.
        public bool SetData(Il2CppStructArray<float> data, int offsetSamples)
        {
            if (data == null || offsetSamples < 0 || offsetSamples >= samples) return false;
            // Samples that run past the clip's end are dropped in this stub: with 100 mono
            // samples, offset 90 and 20 given, only 10 are written. Unity instead wraps the rest
            // around to the clip's start.
            int start = offsetSamples * channels, n = Math.Min(data.Length, _data.Length - start);
            Array.Copy(data.Items, 0, _data, start, n);
            return true;
        }
    }

    public class AudioSource : Behaviour
    {
        public AudioClip clip { get; set; }
        public bool playOnAwake { get; set; } = true;
        public bool loop { get; set; }
        public float volume { get; set; } = 1f;
        public float spatialBlend { get; set; }
        public int priority { get; set; } = 128;
        public float dopplerLevel { get; set; } = 1f;
        public bool bypassReverbZones { get; set; }
        public bool ignoreListenerPause { get; set; }
        public AudioRolloffMode rolloffMode { get; set; } = AudioRolloffMode.Logarithmic;
        public float minDistance { get; set; } = 1f;
        public float maxDistance { get; set; } = 500f;
        public AudioMixerGroup outputAudioMixerGroup { get; set; }

        // Stand-in only: every PlayOneShot, with its clip and volume scale, for tests to read.
        [NonSerialized] public readonly List<(AudioClip Clip, float Volume)> OneShots = new List<(AudioClip, float)>();

        [NonSerialized] bool _playing;
        [NonSerialized] AudioClip _playingClip;
        [NonSerialized] float _startedAt;

        // Playing from Play until Stop; a clip that does not loop also ends once its length has played.
        public bool isPlaying =>
            _playing && _playingClip && enabled && gameObject.activeInHierarchy &&
            (loop || Time.unscaledTime - _startedAt < _playingClip.length);

        public void Play()
        {
            _playing = clip;
            _playingClip = clip;
            _startedAt = Time.unscaledTime;
        }

        public void Stop() { _playing = false; }

        public void PlayOneShot(AudioClip clip, float volumeScale = 1f)
        {
            if (!clip) throw new ArgumentNullException(nameof(clip));
            OneShots.Add((clip, volumeScale));
        }
    }
}
