using System.Collections.Generic;
using UnityEngine;

namespace VoxelGame.Audio
{
    /// <summary>The recorded takes of each sound, loaded from Resources on demand.</summary>
    public sealed class SoundBank
    {
        private readonly Dictionary<SoundKey, AudioClip[]> _recorded = new();
        private readonly Dictionary<SoundKey, int> _nextTake = new();

        /// <summary>Whether the recordings are loaded.</summary>
        public bool AreRecordingsLoaded { get; private set; }

        /// <summary>Loads the recordings now, if they are not.</summary>
        public void LoadRecordings()
        {
            if (AreRecordingsLoaded) return;
            // Fills the cache for every key in RecordedKeys; other keys still load on first use.
            foreach (var key in SoundCues.RecordedKeys) Recorded(key);
            AreRecordingsLoaded = true;
        }

        /// <summary>Whether the sound has a recording.</summary>
        public bool IsRecorded(SoundKey key) => Recorded(key).Length > 0;

        /// <summary>How many takes the sound has: 0 where it has no recording.</summary>
        public int TakesOf(SoundKey key) => Recorded(key).Length;

        /// <summary>The level the sound's recordings are played at; 0 where it has none.</summary>
        public float LevelOf(SoundKey key)
        {
            return IsRecorded(key) ? SoundCues.Of(key).RecordedLevel : 0f;
        }

        /// <summary>The recording at the given take: wrapped into range in both directions, so any take yields one.</summary>
        public AudioClip? Clip(SoundKey key, int take)
        {
            var takes = Recorded(key);
            return takes.Length != 0 ? takes[Wrap(take, takes.Length)] : null;
        }

        /// <summary>The next recording of the sound, taken in order.</summary>
        public AudioClip? Next(SoundKey key)
        {
            // A sound never asked for starts at take 0. The counter may overflow to a negative
            // number, which Wrap still maps into range.
            _nextTake.TryGetValue(key, out var take);
            _nextTake[key] = take + 1;
            return Clip(key, take);
        }

        /// <summary>
        /// Handles negative takes: Wrap(-1, 3) is 2.
        /// </summary>
        private static int Wrap(int take, int count) => (take % count + count) % count;

        private AudioClip[] Recorded(SoundKey key)
        {
            if (_recorded.TryGetValue(key, out var takes)) return takes;

            var cue = SoundCues.Of(key);
            takes = System.Array.Empty<AudioClip>();
            if (cue.HasRecording)
            {
                var loaded = new AudioClip[cue.RecordedTakes];
                var found = true;
                // Stops at the first take that fails to load. Takes are named by the path followed
                // by 1 up to RecordedTakes.
                for (var i = 0; found && i < loaded.Length; found = loaded[i] != null, i++)
                {
                    loaded[i] = Resources.Load<AudioClip>(cue.RecordingPath + (i + 1));
                }

                // One missing take silences the whole sound. The result is cached, so the warning
                // is logged once per key.
                if (found) takes = loaded;
                else Debug.LogWarning($"[Sounds] A take of {cue.RecordingPath} is missing; {key} is silent.");
            }

            _recorded.Add(key, takes);
            return takes;
        }
    }
}
