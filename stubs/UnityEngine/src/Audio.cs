// Stands in for the Unity engine: audio sources, clips and the listener. They hold their settings
// and clips' samples; nothing sounds.
namespace UnityEngine
{
    public enum AudioRolloffMode { Logarithmic, Linear, Custom }

    public sealed class AudioClip : Object
    {
        float[] _data = Array.Empty<float>();
        public int samples { get; private set; }
        public int channels { get; private set; } = 1;
        public int frequency { get; private set; } = 44100;
        public float length => frequency > 0 ? (float)samples / frequency : 0f;
        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
            => new() { name = name, samples = lengthSamples, channels = channels, frequency = frequency, _data = new float[lengthSamples * channels] };
        public bool SetData(float[] data, int offsetSamples)
        {
            if (_data.Length < offsetSamples * channels + data.Length) Array.Resize(ref _data, offsetSamples * channels + data.Length);
            Array.Copy(data, 0, _data, offsetSamples * channels, data.Length);
            samples = Math.Max(samples, _data.Length / Math.Max(1, channels));
            return true;
        }
        public bool GetData(float[] data, int offsetSamples)
        {
            Array.Copy(_data, offsetSamples * channels, data, 0, Math.Min(data.Length, Math.Max(0, _data.Length - offsetSamples * channels)));
            return true;
        }
    }

    /// <summary>A one-shot or a clip played counts as playing until its length has passed on the clock.</summary>
    public sealed class AudioSource : Behaviour
    {
        float _endsAt = float.NegativeInfinity;
        public AudioClip clip { get; set; }
        public float volume { get; set; } = 1f;
        public float pitch { get; set; } = 1f;
        public bool loop { get; set; }
        public bool mute { get; set; }
        public bool playOnAwake { get; set; } = true;
        public float spatialBlend { get; set; }
        public float spread { get; set; }
        public float dopplerLevel { get; set; } = 1f;
        public float minDistance { get; set; } = 1f;
        public float maxDistance { get; set; } = 500f;
        public int priority { get; set; } = 128;
        public AudioRolloffMode rolloffMode { get; set; }
        public Audio.AudioMixerGroup outputAudioMixerGroup { get; set; }
        public float time { get; set; }
        public bool isPlaying => loop ? _endsAt == float.PositiveInfinity : Time.time < _endsAt;
        public void Play()
        {
            if (clip is null) return;
            _endsAt = loop ? float.PositiveInfinity : Time.time + clip.length / Mathf.Max(0.01f, Mathf.Abs(pitch));
        }
        public void PlayOneShot(AudioClip c) => PlayOneShot(c, 1f);
        /// <summary>
        /// The volume scale is ignored, and pitch is not applied to the playing time as it is in
        /// Play.
        /// </summary>
        public void PlayOneShot(AudioClip c, float volumeScale) { if (c is not null) _endsAt = Mathf.Max(_endsAt, Time.time + c.length); }
        public void Stop() => _endsAt = float.NegativeInfinity;
        /// <summary>
        /// Pause stops outright and UnPause does nothing, so playback can't resume as it does in
        /// Unity.
        /// </summary>
        public void Pause() => Stop();
        public void UnPause() { }
    }

    public sealed class AudioListener : Behaviour
    {
        public static float volume { get; set; } = 1f;
        public static bool pause { get; set; }
    }
}

namespace UnityEngine.Audio
{
    public class AudioMixerGroup : Object { }
}
