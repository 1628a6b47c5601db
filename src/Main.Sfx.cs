/*
 * Holds one sound: clip and source names, raw samples with channels and rate, and the clip and
 * source built from them.
 */
using UnityEngine;

namespace AOTPack
{
    internal sealed class Sfx
    {
        public readonly string ClipName, SourceName;
        public float[] Raw;
        public int Channels, Rate;
        public AudioClip Clip;
        public AudioSource Source;
        public float GainScale = 1f, BuiltGain = -1f;
        public Sfx(string clipName, string sourceName) { ClipName = clipName; SourceName = sourceName; }
    }
}
