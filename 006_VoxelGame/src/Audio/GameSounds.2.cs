using System;
using System.Collections.Generic;
using VoxelGame.Core.Items;
using VoxelGame.Core.Physics;
using VoxelGame.Core.Simulation;
using VoxelGame.Core.World;
using VoxelGame.World;
using VoxelGame.Networking;
using IGameEvent = VoxelGame.Core.Simulation.IGameEvent;
using UnityEngine;

namespace VoxelGame.Audio
{
    /// <summary>
    /// Plays the sounds of the running game: mining, placing, footsteps, landing, breaking a tool.
    /// <para>
    /// Everything here is interpreted from what already arrives — the block a change replaced,
    /// a player's state, a held item and the inventory it came from.
    /// </para>
    /// <para>There is no sound design in this class: what a sound is, is SoundCues.</para>
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class GameSounds : GameConnectionListener
    {
        /// <summary>How long after mining starts its first blow is heard.</summary>
        private const float FirstHitDelay = 0.1225f;

        /// <summary>The time between two blows of mining.</summary>
        private const float HitInterval = 0.35f;

        [SerializeField, Min(4f), Tooltip("Sounds that can play at once.")]
        private int _voices = 24;
        /// <summary>
        /// Read once in Awake and handed to the player; changing it later has no effect.
        /// </summary>
        [SerializeField, Min(4f), Tooltip("Blocks from the listener beyond which a sound is not heard (and not played).")]
        private float _maxDistance = 32f;
        [SerializeField, Range(0f, 90f), Tooltip("Degrees a 3D sound spreads between the ears: 0 puts a blow a little to the right wholly into the right ear, which nobody hears that way.")]
        private float _spread = 70f;
        [SerializeField, Tooltip("Optional. The audio mixer output of each sound group, in SoundGroup's order (Effects); empty, every sound plays straight to the listener.")]
        private UnityEngine.Audio.AudioMixerGroup[] _groups = System.Array.Empty<UnityEngine.Audio.AudioMixerGroup>();
        [SerializeField, Tooltip("The world view: the blocks broken, placed, mined and walked on.")]
        private VoxelWorld _world;

        private readonly Dictionary<int, PlayerSoundTracker> _feet = new Dictionary<int, PlayerSoundTracker>();
        private readonly Dictionary<int, ItemId> _held = new Dictionary<int, ItemId>();
        private readonly Dictionary<int, MiningSound> _mining = new Dictionary<int, MiningSound>();
        private readonly List<int> _miners = new List<int>();
        private ItemStack[] _lastSlots = Array.Empty<ItemStack>();

        private SoundBank _bank;
        private SoundPlayer _player;
        private AudioListener _listener;

        /// <summary>Fires with the kind, material and position of each sound actually played.</summary>
        public event Action<SoundKind, SoundMaterial, Vector3> Played;

        public int PlayedCount => _player == null ? 0 : _player.PlayedCount;
        public float MaxDistance => _maxDistance;

        public VoxelWorld World
        {
            get => _world;
            set
            {
                // Subscribing only while active and enabled leaves the rest to OnEnable/OnDisable,
                // so OnBlockReplaced is never attached twice.
                if (_world == value)
                    return;
                if (_world != null && isActiveAndEnabled)
                    _world.BlockReplaced -= OnBlockReplaced;
                _world = value;
                if (_world != null && isActiveAndEnabled)
                    _world.BlockReplaced += OnBlockReplaced;
            }
        }

        private void Awake()
        {
            SoundVolume.Apply();
            _bank = new SoundBank();
            // Voices, distance, spread and groups are copied here once; later inspector edits do
            // not reach the player.
            _player = new SoundPlayer(transform, _bank, _voices, _maxDistance, _spread, ListenerPosition) { Groups = _groups };
            _player.Played += (key, where) => Played?.Invoke(key.Kind, key.Material, where);
        }

        private void OnEnable()
        {
            if (_world != null)
                _world.BlockReplaced += OnBlockReplaced;
        }

        private void OnDisable()
        {
            if (_world != null)
                _world.BlockReplaced -= OnBlockReplaced;
        }

        protected override void OnDestroy()
        {
            base.OnDestroy();
            _bank?.Dispose();
        }

        protected override void OnGameEvent(IGameEvent gameEvent)
        {
            switch (gameEvent)
            {
                case MiningEvent mining:
                    if (mining.Block.HasValue)
                    {
                        // A player already mining keeps their NextHit, so switching blocks or a
                        // repeated event keeps the beat instead of restarting the 0.1225 s delay.
                        var next = _mining.TryGetValue(mining.PlayerId, out var previous) ? previous.NextHit : Time.time + FirstHitDelay;
                        _mining[mining.PlayerId] = new MiningSound { Block = mining.Block.Value, NextHit = next };
                    }
                    else
                        _mining.Remove(mining.PlayerId);
                    break;

                case PlayerStateEvent state:
                    OnPlayerState(state);
                    break;

                case PlayerJoinedEvent joined:
                    _held[joined.PlayerId] = joined.HeldItem;
                    break;

                case HeldItemEvent held:
                    _held[held.PlayerId] = held.Item;
                    break;

                case PlayerLeftEvent left:
                    // A player who rejoins gets a new tracker, whose first update makes no sound.
                    _feet.Remove(left.PlayerId);
                    _mining.Remove(left.PlayerId);
                    _held.Remove(left.PlayerId);
                    break;

                case ItemRemovedEvent removed:
                    // Pickups are heard only by the player who collected them, and flat, as
                    // feedback rather than a sound in the world.
                    if (IsLocal(removed.CollectorPlayerId)) PlayFlat(SoundKind.Pickup);
                    break;

                case ItemUpdatedEvent updated:
                    if (IsLocal(updated.CollectorPlayerId)) PlayFlat(SoundKind.Pickup);
                    break;

                case InventoryEvent inventory:
                    if (IsLocal(inventory.PlayerId))
                    {
                        // This must run before RememberSlots, which overwrites the slots it
                        // compares against.
                        if (ToolWoreOut(inventory.Slots)) PlayFlat(SoundKind.ToolBreak);
                        RememberSlots(inventory.Slots);
                        // An out-of-range selected slot, such as -1, leaves the last known held
                        // item.
                        if (inventory.SelectedSlot >= 0 && inventory.SelectedSlot < inventory.Slots.Count)
                            _held[inventory.PlayerId] = inventory.Slots[inventory.SelectedSlot].Item;
                    }
                    break;
            }
        }

        /// <summary>
        /// 0 is never local, even before connecting when LocalPlayerId is also 0.
        /// </summary>
        private bool IsLocal(int playerId) => playerId != 0 && Connection != null && playerId == Connection.LocalPlayerId;

        private void Update()
        {
            if (_mining.Count == 0 || _world == null)
                return;

            // Keys are copied first because the loop removes and rewrites entries, which
            // enumerating the dictionary itself does not allow.
            _miners.Clear();
            _miners.AddRange(_mining.Keys);
            var now = Time.time;
            foreach (var player in _miners)
            {
                var mining = _mining[player];
                var block = _world.GetBlock(mining.Block.ToVector3Int());
                // A block that has turned to air stops its blows at once, without waiting for a
                // mining event.
                if (block == BlockId.Air)
                {
                    _mining.Remove(player);
                    continue;
                }
                if (now < mining.NextHit)
                    continue;

                PlayHit(player, block, mining.Block);
                // At most one blow per player per frame; after a stall the schedule snaps to now
                // instead of replaying missed blows: NextHit 10.0 at now 11.0 becomes 11.0, not
                // 10.35.
                mining.NextHit = Mathf.Max(mining.NextHit + HitInterval, now);
                _mining[player] = mining;
            }
        }

        private void LateUpdate()
        {
            // LateUpdate follows every Update, so all of this frame's sounds are in before
            // EndFrame.
            _player?.EndFrame();
        }

        private void OnBlockReplaced(BlockPos position, BlockId before, BlockId after, int playerId)
        {
            if (playerId == 0)
                return; // A block that changed on its own made no hit and was not broken by anyone

            // Air replaced by air plays nothing; any non-air result counts as a placement, even
            // over another block.
            if (after == BlockId.Air)
            {
                if (before != BlockId.Air)
                    PlayBlock(SoundKind.Break, before, position);
            }
            else
                PlayBlock(SoundKind.Place, after, position);
        }

        private void OnPlayerState(PlayerStateEvent state)
        {
            if (!_feet.TryGetValue(state.PlayerId, out var tracker))
            {
                // The hard-landing speed is fixed when a player is first seen; later changes to
                // rules or gravity do not reach existing trackers.
                tracker = new PlayerSoundTracker(PlayerSoundTracker.FallSpeedOf(Connection.RulesOrDefault().SafeFallBlocks, Connection.MovementOrDefault().Gravity));
                _feet.Add(state.PlayerId, tracker);
            }

            // The tracker advances even without a world, so its position and stride stay current.
            var footfall = tracker.Advance(state.State);
            if (footfall == Footfall.None || _world == null)
                return;

            var unity = state.State.Position.ToUnity();
            // Sampling 0.05 below the feet finds the block stood on: feet at y 5.0 sample
            // floor(4.95) = 4, not the air at 5.
            var support = new Vector3Int(Mathf.FloorToInt(unity.x), Mathf.FloorToInt(unity.y - 0.05f), Mathf.FloorToInt(unity.z));
            var block = _world.GetBlock(support);
            // No step over air, but a landing below still plays.
            if (block != BlockId.Air)
                Play(SoundKey.Of(SoundKind.Step, SoundMaterials.Of(_world.Blocks, block)), unity);

            // Landings always use the Stone material, whatever was landed on.
            if (footfall == Footfall.Land)
                Play(SoundKey.Of(SoundKind.Land, SoundMaterial.Stone), unity);
            else if (footfall == Footfall.HardLand)
                Play(SoundKey.Of(SoundKind.HardLand, SoundMaterial.Stone), unity);
        }

        /// <summary>Whether a slot that is going to be replaced held a tool that is worn down to nothing.</summary>
        private bool ToolWoreOut(IReadOnlyList<ItemStack> slots)
        {
            var catalog = Connection.ContentOrDefault().Items;
            // Only slots present both before and now are compared; a grown or shrunk inventory
            // ignores the extra slots.
            var count = Mathf.Min(slots.Count, _lastSlots.Length);
            for (var slot = 0; slot < count; slot++)
            {
                var before = _lastSlots[slot];
                if (before.IsEmpty)
                    continue;
                if (slots[slot].Item == before.Item)
                    continue;
                var tool = catalog.ToolOf(before.Item);
                // A tool counts as worn out only if one more use reaches its durability: wear 99
                // of durability 100 qualifies, wear 98 does not.
                if (tool == null || before.Wear + 1 < tool.Durability)
                    continue;

                // Gone — or handed on whole, worn as it was.
                var kept = false;
                // The same item with the same wear anywhere in the inventory means it was moved,
                // not broken.
                for (var now = 0; now < slots.Count && !kept; now++)
                    kept = slots[now].Item == before.Item && slots[now].Wear == before.Wear;
                if (!kept)
                    return true;
            }
            return false;
        }

        private void RememberSlots(IReadOnlyList<ItemStack> slots)
        {
            // The array is reallocated only when the slot count changes.
            if (_lastSlots.Length != slots.Count)
                _lastSlots = new ItemStack[slots.Count];
            for (var slot = 0; slot < slots.Count; slot++)
                _lastSlots[slot] = slots[slot];
        }

        private void PlayBlock(SoundKind kind, BlockId block, BlockPos position)
            => Play(SoundKey.Of(kind, MaterialOf(block)), CentreOf(position));

        private void PlayHit(int player, BlockId block, BlockPos position)
            => Play(SoundKey.Hit(MaterialOf(block), ToolHeldBy(player)), CentreOf(position));

        /// <summary>What the game takes the player's hand to hold — a pickaxe, an axe, a shovel, or nothing.</summary>
        public SoundTool ToolHeldBy(int player)
        {
            // The default ItemId and an unknown player both count as an empty hand.
            if (!_held.TryGetValue(player, out var item) || item == default(ItemId) || Connection == null)
                return SoundTool.Hand;

            var tool = Connection.ContentOrDefault().Items.ToolOf(item);
            if (tool == null)
                return SoundTool.Hand;
            switch (tool.Kind)
            {
                case ToolKind.Pickaxe: return SoundTool.Pickaxe;
                case ToolKind.Axe: return SoundTool.Axe;
                case ToolKind.Shovel: return SoundTool.Shovel;
                default: return SoundTool.Hand;
            }
        }

        private SoundMaterial MaterialOf(BlockId block)
            => SoundMaterials.Of(_world != null ? _world.Blocks : BlockCatalog.Default, block);

        private static Vector3 CentreOf(BlockPos position)
            => new Vector3(position.X + 0.5f, position.Y + 0.5f, position.Z + 0.5f);

        /// <summary>
        /// Flat sounds play at the listener and non-spatial, so they sound the same wherever the
        /// player stands.
        /// </summary>
        private void PlayFlat(SoundKind kind) => Play(SoundKey.Of(kind, SoundMaterial.Stone), ListenerPosition(), spatial: false);

        private void Play(SoundKey key, Vector3 position, bool spatial = true)
        {
            _player?.Play(key, position, spatial);
        }

        private Vector3 ListenerPosition()
        {
            // The scene is searched again while no listener exists; without one, sounds are placed
            // at this object.
            if (_listener == null)
                _listener = FindAnyObjectByType<AudioListener>();
            return _listener != null ? _listener.transform.position : transform.position;
        }

        private struct MiningSound
        {
            public BlockPos Block;
            public float NextHit;
        }
    }

    /// <summary>One player's footsteps and landings, told apart from what the move flags take a sound to be.</summary>
    public sealed class PlayerSoundTracker
    {
        /// <summary>A stride's length.</summary>
        public const float StrideLength = 1.8f;

        /// <summary>The fall speed from which landing is heard at all — below this it is a hop.</summary>
        public const float LandSpeed = 6.0f;

        /// <summary>A move is taken for a teleport beyond this; it is not a step.</summary>
        public const float TeleportDistance = 4.0f;

        private bool _hasState;
        private System.Numerics.Vector3 _last;
        private float _walked;
        private bool _wasGrounded;
        private float _fallSpeed;

        /// <summary>Faster than this a landing jars; from FallSpeedOf of the game's rules and gravity.</summary>
        public float HardLandSpeed { get; }

        public PlayerSoundTracker(float hardLandSpeed)
        {
            HardLandSpeed = hardLandSpeed;
        }

        /// <summary>The fall speed reached by falling the given number of blocks under gravity.</summary>
        public static float FallSpeedOf(float blocks, float gravity)
            => (float)Math.Sqrt(2.0 * Math.Abs(gravity) * Math.Max(0f, blocks));

        public Footfall Advance(PlayerState state)
        {
            var position = state.Position;
            if (!_hasState)
            {
                Remember(state, position);
                // Arriving is not walking: the first step a player makes is heard sooner, not at once.
                _walked = StrideLength * 0.6f;
                return Footfall.None;
            }

            var moved = position - _last;
            // A move of more than 4 blocks in one update is a teleport; clearing the fall speed
            // stops a teleport mid-fall from landing hard.
            if (moved.Length() > TeleportDistance)
            {
                Remember(state, position);
                _fallSpeed = 0f;
                return Footfall.None;
            }

            // Flying counts as airborne; the fastest fall is kept until the player is grounded again.
            var grounded = state.IsGrounded && !state.IsFlying;
            var footfall = Footfall.None;
            if (!grounded)
            {
                // Velocity.Y is negative while falling, so its negation is the fall speed; flying
                // discards any fall built up.
                _fallSpeed = state.IsFlying ? 0f : Math.Max(_fallSpeed, -state.Velocity.Y);
            }
            else if (!_wasGrounded)
            {
                // Hard landing is checked first, so it wins even if HardLandSpeed were below
                // LandSpeed.
                if (_fallSpeed >= HardLandSpeed) footfall = Footfall.HardLand;
                else if (_fallSpeed >= LandSpeed) footfall = Footfall.Land;
                _fallSpeed = 0f;
                // After a landing a full 1.8-block stride is needed before the next step.
                _walked = 0f;
            }
            else
            {
                var ground = new System.Numerics.Vector2(moved.X, moved.Z).Length();
                if (ground < 0.001f)
                {
                    // Standing still: the next step comes close to straight away.
                    _walked = Math.Max(_walked, StrideLength * 0.6f);
                }
                else
                {
                    _walked += ground;
                    // The remainder carries over: 2.0 blocks in one update gives a step and keeps
                    // 0.2. At most one step per update.
                    if (_walked >= StrideLength)
                    {
                        _walked -= StrideLength;
                        footfall = Footfall.Step;
                    }
                }
            }

            Remember(state, position);
            return footfall;
        }

        private void Remember(PlayerState state, System.Numerics.Vector3 position)
        {
            _hasState = true;
            _last = position;
            _wasGrounded = state.IsGrounded && !state.IsFlying;
        }
    }

    /// <summary>The sounds the game uses, one per key (SoundKey.Of).</summary>
    /// <remarks>
    /// A synthesized sound has five takes, each rendered once on first use with its own seed and pitch.
    /// A sound with a complete recording plays its recorded takes instead.
    /// </remarks>
    public sealed class SoundBank : IDisposable
    {
        public const int Variants = 5;

        /// <summary>
        /// Indexed by take; take 2 renders 6% higher than take 0.
        /// </summary>
        private static readonly float[] VariantPitch = { 1.00f, 0.94f, 1.06f, 0.97f, 1.03f };
        /// <summary>
        /// Both counts enter SeedOf, so adding an enum member changes the seeds, and the sound, of
        /// existing synthesized takes.
        /// </summary>
        private static readonly int KindCount = Enum.GetValues(typeof(SoundKind)).Length;
        private static readonly int ToolCount = Enum.GetValues(typeof(SoundTool)).Length;

        private readonly Dictionary<SoundKey, AudioClip[]> _made = new Dictionary<SoundKey, AudioClip[]>();
        private readonly Dictionary<SoundKey, AudioClip[]> _recorded = new Dictionary<SoundKey, AudioClip[]>();
        private readonly Dictionary<SoundKey, int> _nextTake = new Dictionary<SoundKey, int>();

        /// <summary>Whether the clips of this sound come from a recording. False is a synthesized sound.</summary>
        public bool IsRecorded(SoundKey key)
        {
            return Recorded(key).Length > 0;
        }

        /// <summary>How many distinct takes there are to roll between (>= 1).</summary>
        public int TakesOf(SoundKey key)
        {
            var clip = Recorded(key);
            return clip.Length > 0 ? clip.Length : Variants;
        }

        /// <summary>The level to play the sound at; 1 unless it is a recording with a level of its own.</summary>
        public float LevelOf(SoundKey key)
        {
            if (!IsRecorded(key))
                return 1f;
            return SoundCues.Of(key).RecordedLevel;
        }

        /// <summary>The sound's take at rotation position index (wrapped to TakesOf).</summary>
        public AudioClip Clip(SoundKey key, int take)
        {
            var recorded = Recorded(key);
            if (recorded.Length > 0)
                return recorded[Wrap(take, recorded.Length)];

            // Takes render lazily, one index at a time, on first use.
            if (!_made.TryGetValue(key, out var takes))
            {
                takes = new AudioClip[Variants];
                _made.Add(key, takes);
            }

            var index = Wrap(take, Variants);
            if (takes[index] == null)
            {
                var recipe = SoundCues.Of(key).Recipe;
                var samples = SoundSynth.Render(recipe, SeedOf(key, index), VariantPitch[index]);
                takes[index] = AudioClip.Create($"{key} {index}", samples.Length, 1, 44100, false);
                takes[index].SetData(samples, 0);
            }
            return takes[index];
        }

        /// <summary>Takes in rotation: each sound cycles through its takes in order, so repeats are never back to back.</summary>
        public AudioClip Next(SoundKey key)
        {
            // A new key starts at take 0. The counter only grows; if it ever overflows to
            // negative, Wrap still yields a valid index.
            _nextTake.TryGetValue(key, out var take);
            _nextTake[key] = take + 1;
            return Clip(key, take);
        }

        /// <summary>
        /// Seeds from the sound's place in the enumerations rather than GetHashCode, so a sound renders the same every run.
        /// </summary>
        private static int SeedOf(SoundKey key, int variant)
        {
            // A hit with another tool than the material's natural one seeds from its own stream.
            if (key.Kind == SoundKind.Hit && key.Tool != SoundRecipes.NaturalTool(key.Material))
                return 1_000_003 + (((int)key.Material * ToolCount + (int)key.Tool) * Variants + variant) * 7919;

            return (((int)key.Material * KindCount + (int)key.Kind) * Variants + variant) * 7919 + 17;
        }

        private static int Wrap(int take, int count)
        {
            // Keeps negatives in range: take -1 of 5 gives (-1 % 5 + 5) % 5 = 4.
            return ((take % count) + count) % count;
        }

        private AudioClip[] Recorded(SoundKey key)
        {
            if (_recorded.TryGetValue(key, out var takes))
                return takes;

            var cue = SoundCues.Of(key);
            takes = Array.Empty<AudioClip>();
            if (cue.HasRecording)
            {
                var loaded = new AudioClip[cue.RecordedTakes];
                var complete = true;
                for (var take = 0; take < loaded.Length && complete; take++)
                {
                    // Takes are numbered from 1: the first take of PickOnStonePath is
                    // "Sounds/PickOnStone_1".
                    loaded[take] = Resources.Load<AudioClip>(cue.RecordingPath + (take + 1));
                    complete = loaded[take] != null;
                }
                // One missing take makes the whole sound synthesized, never a mix of recorded and
                // made takes.
                if (complete)
                    takes = loaded;
                else
                    Debug.LogWarning($"[Sounds] A take of {cue.RecordingPath} is missing; {key} is synthesized.");
            }
            // An empty result is cached too, so a missing recording is loaded and warned about
            // only once.
            _recorded.Add(key, takes);
            return takes;
        }

        public void Dispose()
        {
            // Only clips made here are destroyed; clips loaded from Resources are left alone.
            foreach (var takes in _made.Values)
                foreach (var clip in takes)
                {
                    if (clip == null) continue;
                    // Destroy is not allowed outside play mode, so DestroyImmediate is used there.
                    if (Application.isPlaying) UnityEngine.Object.Destroy(clip);
                    else UnityEngine.Object.DestroyImmediate(clip);
                }
            _made.Clear();
        }
    }

    /// <summary>What a sound is, for one material (SoundMaterial.None where the material plays no part) and one tool.</summary>
    public readonly struct SoundKey : IEquatable<SoundKey>
    {
        public SoundKind Kind { get; }
        public SoundMaterial Material { get; }
        public SoundTool Tool { get; }

        private SoundKey(SoundKind kind, SoundMaterial material, SoundTool tool)
        {
            Kind = kind;
            Material = material;
            Tool = tool;
        }

        /// <summary>The sound of a kind, for the material where the kind depends on one; a hit takes the material's natural tool.</summary>
        public static SoundKey Of(SoundKind kind, SoundMaterial material = SoundMaterial.Stone)
        {
            // Break, Place, Pickup and ToolBreak ignore the material given, so every block shares
            // one break and one place sound; non-hits always take Hand.
            return kind == SoundKind.Hit ? Hit(material, SoundRecipes.NaturalTool(material))
                                         : new SoundKey(kind, DependsOnMaterial(kind) ? material : SoundMaterial.None, SoundTool.Hand);
        }

        /// <summary>What hitting a block of a material with a tool sounds like.</summary>
        public static SoundKey Hit(SoundMaterial material, SoundTool tool)
        {
            return new SoundKey(SoundKind.Hit, material, tool);
        }

        public static bool DependsOnMaterial(SoundKind kind)
        {
            return kind == SoundKind.Step || kind == SoundKind.Land || kind == SoundKind.HardLand || kind == SoundKind.Hit;
        }

        public bool Equals(SoundKey other)
        {
            return Kind == other.Kind && Material == other.Material && Tool == other.Tool;
        }

        public override bool Equals(object obj)
        {
            return obj is SoundKey other && Equals(other);
        }

        public override int GetHashCode()
        {
            // Built from the same three fields Equals compares, so equal keys always hash alike.
            return (((int)Kind * 31) + (int)Material) * 31 + (int)Tool;
        }

        public override string ToString()
        {
            // Also names synthesized clips, as in "Hit Stone Pickaxe 2".
            return Kind == SoundKind.Hit ? $"{Kind} {Material} {Tool}" : $"{Kind} {Material}";
        }
    }

    /// <summary>
    /// A sound, in one place: what is played, where there is a recording of it (to prefer over synthesizing)
    /// and how much of it must be left to hear.
    /// </summary>
    public sealed class SoundCue
    {
        internal SoundCue(SoundKey key, SoundRecipe recipe, string recordingPath, int recordedTakes, float recordedLevel, float weakestStrength, int priority, SoundGroup group)
        {
            Key = key;
            Recipe = recipe;
            RecordingPath = recordingPath;
            RecordedTakes = recordedTakes;
            RecordedLevel = recordedLevel;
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
            recordings[SoundKey.Hit(SoundMaterial.Stone, SoundTool.Pickaxe)] = new Recording { Path = PickOnStonePath, Takes = 5, Level = 0.65f };
            recordings[SoundKey.Of(SoundKind.Step, SoundMaterial.Dirt)] = new Recording { Path = StepOnGrassPath,   Takes = 6, Level = 0.35f };
            Recordings = recordings;
            Made = new Dictionary<SoundKey, SoundCue>();
        }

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

                var recipe = key.Kind == SoundKind.Hit ? SoundRecipes.Hit(key.Material, key.Tool) : SoundRecipes.Of(key.Kind, key.Material);
                // A recording is matched by the full key, so a pickaxe-on-stone recording does not
                // serve a hit with another tool.
                var hasRecording = Recordings.TryGetValue(key, out var recording);
                cue = new SoundCue(key, recipe, hasRecording ? recording.Path : null,
                    hasRecording ? recording.Takes : 0, hasRecording ? recording.Level : 1f, WeakestStrengthOf(key.Kind), PriorityOf(key.Kind), SoundGroup.Effects);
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

        /// <summary>A recording of a sound: its Resources path, its number of takes and its level.</summary>
        private struct Recording { public string Path; public int Takes; public float Level; }
    }
}
