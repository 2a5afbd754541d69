// Stand-in for the Unity engine's audio (AudioClip samples kept in memory, AudioSource playback tracked in time, nothing heard).
using System;

namespace UnityEngine
{
    public sealed partial class AudioClip : Object
    {
        private float[] _data = new float[0];

        public int samples { get; private set; }
        public int channels { get; private set; }
        public int frequency { get; private set; }
        public float length => frequency > 0 ? (float)samples / frequency : 0f;

        // lengthSamples is in frames (samples per channel).
        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
        {
            if (lengthSamples <= 0 || channels <= 0 || frequency <= 0) throw new ArgumentException("Invalid audio clip format.");
            return new AudioClip
            {
                name = name, samples = lengthSamples, channels = channels, frequency = frequency,
                _data = new float[lengthSamples * channels]
            };
        }

        // Writes interleaved samples from the frame offset on; false when they do not fit.
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public bool SetData(float[] data, int offsetSamples)
        {
            if (data == null || offsetSamples < 0 || offsetSamples * channels + data.Length > _data.Length) return false;
            Array.Copy(data, 0, _data, offsetSamples * channels, data.Length);
            return true;
        }
    }

    // Playing lasts the clip's length divided by the pitch, unless looped; one-shots play alongside.
    public partial class AudioSource : Behaviour
    {
        private float _started = -1f;
        private float _oneShotEnd = -1f;

        public AudioClip clip { get; set; }
        public float volume { get; set; } = 1f;
        public float pitch { get; set; } = 1f;
        public bool loop { get; set; }
        public bool playOnAwake { get; set; } = true;
        public float maxDistance { get; set; } = 500f;

        public bool isPlaying
        {
            get
            {
                if (_oneShotEnd > Time.time) return true;
                if (_started < 0f || clip == null) return false;
                // This stub derives isPlaying from Time.time rather than real playback: after
                // Play, a 2-second clip at pitch 2 counts as playing for 1 second.
                return loop || Time.time - _started < clip.length / Mathf.Max(0.01f, Mathf.Abs(pitch));
            }
        }

        private void OnEnable()
        {
            if (playOnAwake && clip != null) Play();
        }

        private void OnDisable() => Stop();

        public void Play() => _started = Time.time;
        public void Stop() => _started = -1f;

        public void PlayOneShot(AudioClip clip) => PlayOneShot(clip, 1f);
        /// <summary>
        /// volumeScale is ignored in this stub, which only extends the one-shot's end time, whereas
        /// Unity scales the one-shot's volume by it.
        /// </summary>
        public void PlayOneShot(AudioClip clip, float volumeScale)
        {
            if (clip == null) return;
            _oneShotEnd = Mathf.Max(_oneShotEnd, Time.time + clip.length / Mathf.Max(0.01f, Mathf.Abs(pitch)));
        }
    }
}
