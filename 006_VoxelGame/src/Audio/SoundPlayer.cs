/*
 * Plays one-shot sounds through a fixed pool of audio sources built up front as children of a
 * given transform. Play rejects a request once its kind has hit the per-frame count, or when a
 * spatial sound is beyond maxDistance from the listener. It then asks ChooseVoice for an idle or
 * stealable voice and sets that voice up from the bank and the cue. The priority and start time of
 * each voice are kept in parallel arrays so later requests can take over less important voices.
 * EndFrame has to be called once per frame to reset the per-kind counts.
 */
using System;
using UnityEngine;
using UnityEngine.Audio;

namespace VoxelGame.Audio
{
    /// <summary>
    /// A fixed pool of voices that plays one-shot sounds.
    /// </summary>
    public sealed class SoundPlayer
    {
        /// <summary>
        /// This caps the successful plays of one SoundKind between two EndFrame calls.
        /// </summary>
        public const int MaxPerKindPerFrame = 3;

        private readonly SoundBank _bank;
        private readonly Func<Vector3> _listener;
        private readonly float _maxDistance;
        private readonly AudioSource[] _sources;
        private readonly bool[] _playing;
        private readonly int[] _priorities;
        private readonly float[] _startedAt;
        /// <summary>
        /// There is one counter per SoundKind value, indexed by the kind cast to int.
        /// </summary>
        private readonly int[] _playsThisFrame = new int[Enum.GetValues(typeof(SoundKind)).Length];

        public SoundPlayer(Transform parent, SoundBank bank, int voices, float maxDistance,
            float spread, Func<Vector3> listener)
        {
            if (bank == null) throw new ArgumentNullException(nameof(bank));
            if (listener == null) throw new ArgumentNullException(nameof(listener));

            _bank = bank;
            _listener = listener;
            _maxDistance = maxDistance;
            _sources = new AudioSource[voices];
            _playing = new bool[voices];
            _priorities = new int[voices];
            _startedAt = new float[voices];

            for (int i = 0; i < voices; i++)
            {
                GameObject go = new GameObject("Voice " + i);
                go.transform.SetParent(parent, false);
                AudioSource source = go.AddComponent<AudioSource>();
                source.playOnAwake = false;
                // Linear rolloff fades to silence at maxDistance, the same radius Play uses to
                // drop spatial sounds. With zero voices, Play can never find a voice.
                source.rolloffMode = AudioRolloffMode.Linear;
                source.minDistance = 2f;
                source.maxDistance = maxDistance;
                source.dopplerLevel = 0f;
                source.spread = spread;
                _sources[i] = source;
            }
        }

        /// <summary>The mixer groups, indexed by <see cref="SoundGroup" />.</summary>
        public AudioMixerGroup[] Groups { get; set; }

        public event Action<SoundKey, Vector3> Played;

        public int PlayedCount { get; private set; }

        /// <summary>
        /// Plays a sound at a position and says whether it is playing. A false comes from
        /// the distance, the per-frame cap or there being no voice to use.
        /// </summary>
        public bool Play(SoundKey key, Vector3 position, bool spatial)
        {
            if (_playsThisFrame[(int)key.Kind] >= MaxPerKindPerFrame)
            {
                return false;
            }

            // Comparing squared lengths avoids a square root, and non-spatial sounds skip this
            // test.
            if (spatial && (position - _listener()).sqrMagnitude > _maxDistance * _maxDistance)
            {
                return false;
            }

            SoundCue cue = SoundCues.Of(key);

            // The isPlaying flags are refreshed on every call because voices stop on their own
            // when a clip ends.
            for (int i = 0; i < _sources.Length; i++)
            {
                _playing[i] = _sources[i].isPlaying;
            }

            int voice = ChooseVoice(_playing, _priorities, _startedAt, cue.Priority);
            if (voice < 0)
            {
                return false;
            }

            // The count only goes up once a voice is found, so rejected requests do not use up the
            // cap.
            _playsThisFrame[(int)key.Kind]++;

            AudioSource source = _sources[voice];
            source.transform.position = position;
            source.spatialBlend = spatial ? 1f : 0f;
            source.clip = _bank.Next(key);
            // With a level of 0.8 and a WeakestStrength of 0.5, the volume falls between 0.4 and
            // 0.8.
            source.volume = _bank.LevelOf(key) * UnityEngine.Random.Range(cue.WeakestStrength, 1f);
            source.outputAudioMixerGroup = Groups != null && (int)cue.Group < Groups.Length
                ? Groups[(int)cue.Group]
                : null;
            source.Play();

            // These values are recorded so a later ChooseVoice can weigh this voice's priority and
            // age.
            _priorities[voice] = cue.Priority;
            _startedAt[voice] = Time.time;
            PlayedCount++;
            Played?.Invoke(key, position);
            return true;
        }

        public void EndFrame()
        {
            Array.Clear(_playsThisFrame, 0, _playsThisFrame.Length);
        }

        /// <summary>
        /// A free voice if there is one; otherwise the running voice with the lowest priority,
        /// and of those the oldest, whose priority is not above the new sound's. -1 if none.
        /// </summary>
        public static int ChooseVoice(bool[] playing, int[] priorities, float[] startedAt, int priority)
        {
            int best = -1;
            for (int i = 0; i < playing.Length; i++)
            {
                // Any idle voice is returned at once, even ahead of a playing voice already picked
                // as best.
                if (!playing[i]) return i;
                if (priorities[i] > priority) continue;

                // With priorities 5, 2, 2, start times 1, 4, 3 and a new priority of 3, voice 0 is
                // skipped and voice 1 becomes best. Voice 2 then replaces it because it started
                // earlier, while equal start times keep the lower index.
                if (best < 0
                    || priorities[i] < priorities[best]
                    || (priorities[i] == priorities[best] && startedAt[i] < startedAt[best]))
                {
                    best = i;
                }
            }

            return best;
        }
    }
}
