using System.Collections.Generic;

namespace VoxelGame.Audio
{
    /// <summary>
    /// A sound, in one place: what is played, where there is a recording of it (to prefer over synthesizing)
    /// and how much of it must be left to hear.
    /// </summary>
    public sealed class SoundCue
    {
        internal SoundCue(SoundKey key, SoundRecipe recipe, string recordingPath, int recordedTakes, float recordedLevel, float recordedMoment, float weakestStrength, int priority, SoundGroup group)
        {
            Key = key;
            Recipe = recipe;
            RecordingPath = recordingPath;
            RecordedTakes = recordedTakes;
            RecordedLevel = recordedLevel;
            RecordedMoment = recordedMoment;
            WeakestStrength = weakestStrength;
            Priority = priority;
            Group = group;
        }

        public SoundKey Key { get; }
        public SoundRecipe Recipe { get; }

        /// <summary>A Resources path; its takes are this path followed by 1, 2 ... — or null: the sound is made, not given.</summary>
        public string RecordingPath { get; }

        /// <summary>How many takes the recording has (0 where it has none).</summary>
        public int RecordedTakes { get; }

        /// <summary>The level a recording of this sound plays at (1 where it has none).</summary>
        public float RecordedLevel { get; }

        /// <summary>Seconds into a recording of this sound at which its moment (a fall's crash) is heard; 0 where it has none.</summary>
        public float RecordedMoment { get; }

        /// <summary>How weak an overlapping sound must be to leave this one its voice.</summary>
        public float WeakestStrength { get; }

        /// <summary>An overlapping sound of a higher priority leaves this one rather than thinning it into being cut off.</summary>
        public int Priority { get; }

        public SoundGroup Group { get; }

        public bool HasRecording => RecordingPath != null;
    }

    /// <summary>Every sound's cue. Whether and where a sound is heard according to its position is SoundPlayer's to decide.</summary>
    public static class SoundCues
    {
        public const string PickOnStonePath = "Sounds/PickOnStone_";
        public const string StepOnGrassPath = "Sounds/StepOnGrass_";

        private static readonly Dictionary<SoundKey, Recording> Recordings;
        private static readonly Dictionary<SoundKey, SoundCue> Made;

        static SoundCues()
        {
            var recordings = new Dictionary<SoundKey, Recording>();
            recordings[SoundKey.Hit(SoundMaterial.Stone, false)] = new Recording { Path = PickOnStonePath, Takes = 5, Level = 0.65f };
            recordings[SoundKey.Of(SoundKind.Step, SoundMaterial.Dirt)] = new Recording { Path = StepOnGrassPath,   Takes = 6, Level = 0.35f };
            Recordings = recordings;
            Made = new Dictionary<SoundKey, SoundCue>();
        }

        /// <summary>The sounds that have a recording.</summary>
        public static IEnumerable<SoundKey> RecordedKeys => Recordings.Keys;

        /// <summary>
        /// The cue of a sound, made once and shared from then on.
        /// </summary>
        public static SoundCue Of(SoundKey key)
        {
            // The lock keeps the shared cache consistent if cues are asked for from several
            // threads; Recordings is written only in the static constructor.
            lock (Made)
            {
                if (Made.TryGetValue(key, out var cue))
                    return cue;

                var recipe = key.Kind == SoundKind.Hit ? SoundRecipes.Hit(key.Material, key.ByHand ? SoundTool.Hand : SoundTool.Pickaxe) : SoundRecipes.Of(key.Kind, key.Material);
                // A recording is matched by the full key, so a pickaxe-on-stone recording does not
                // serve a hit with another tool.
                var hasRecording = Recordings.TryGetValue(key, out var recording);
                cue = new SoundCue(key, recipe, hasRecording ? recording.Path : null,
                    hasRecording ? recording.Takes : 0, hasRecording ? recording.Level : 1f, hasRecording ? recording.Moment : 0f, WeakestStrengthOf(key.Kind), PriorityOf(key.Kind), SoundGroup.Effects);
                Made.Add(key, cue);
                return cue;
            }
        }

        /// <summary>How weak an overlapping sound must be to leave this one.</summary>
        private static float WeakestStrengthOf(SoundKind kind)
        {
            switch (kind)
            {
                case SoundKind.Step: return 0.85f;
                case SoundKind.Hit: return 0.75f;
                default: return 1f;
            }
        }

        private static int PriorityOf(SoundKind kind)
        {
            switch (kind)
            {
                // What answers the player, and what marks a tool's having worn out: never thinned aside by a blow somewhere else.
                case SoundKind.Pickup:
                case SoundKind.ToolBreak:
                    return 4;
                // What a player does next, a block replacing it.
                case SoundKind.Break:
                case SoundKind.Place:
                    return 3;
                // A blow others are making without the player standing over it.
                case SoundKind.Hit:
                case SoundKind.Land:
                case SoundKind.HardLand:
                    return 2;
                // A footstep: the least needed of what is audible at all.
                default:
                    return 1;
            }
        }

        /// <summary>A recording of a sound: its Resources path, its number of takes, its level and its moment.</summary>
        private struct Recording { public string Path; public int Takes; public float Level; public float Moment; }
    }
}
