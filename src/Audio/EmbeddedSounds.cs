/*
 * Loads a named WAV resource embedded in the assembly, decodes it with PcmWave.Read into an
 * AudioClip, and caches the result by name so each name is decoded at most once until Clear. Clear
 * destroys every cached clip and empties the cache, so a later GetClip loads again.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using UnityEngine;

namespace Vampirizm.Audio
{
    internal static class EmbeddedSounds
    {
        private static readonly Dictionary<string, AudioClip> Clips = new Dictionary<string, AudioClip>();
        /// <summary>
        /// Looked up once by reflection for the SetData(float[], int) overload; GetClip invokes it
        /// and treats a false return as a failed load.
        /// </summary>
        private static readonly MethodInfo SetData =
            typeof(AudioClip).GetMethod("SetData", new[] { typeof(float[]), typeof(int) });

        internal static AudioClip GetClip(string name)
        {
            AudioClip clip;
            if (Clips.TryGetValue(name, out clip)) return clip;
            try
            {
                using (Stream stream = typeof(EmbeddedSounds).Assembly.GetManifestResourceStream(
                    "Vampirizm.Assets.sound." + name + ".wav"))
                {
                    if (stream == null) throw new FileNotFoundException("Embedded WAV was not found.");
                    int channels, sampleRate;
                    float[] samples = PcmWave.Read(stream, out channels, out sampleRate);
                    // The clip length is in frames, meaning samples per channel: 88200 interleaved
                    // stereo samples give 44100 frames.
                    clip = AudioClip.Create(name, samples.Length / channels, channels, sampleRate, false);
                    clip.hideFlags = HideFlags.DontUnloadUnusedAsset;
                    object loaded = SetData.Invoke(clip, new object[] { samples, 0 });
                    if (!(bool)loaded) throw new InvalidDataException("Unity rejected the audio samples.");
                }
            }
            catch (Exception exception)
            {
                // Destroys a clip that was created before the failure so no half-filled clip stays
                // alive.
                if (clip != null) UnityEngine.Object.Destroy(clip);
                clip = null;
                Plugin.Warn(string.Format("Could not load {0}: {1}", name, exception));
            }
            // A failed load is cached as null, so later calls return null at once without retrying
            // or warning again.
            Clips.Add(name, clip);
            return clip;
        }

        internal static void Clear()
        {
            foreach (AudioClip clip in Clips.Values)
                if (clip != null) UnityEngine.Object.Destroy(clip);
            Clips.Clear();
        }
    }
}
